/*
 * Erases all S32K1 flash blocks with a single flash command over SWD, unless the debug-entry step
 * already mass-erased the device. Run checks DeviceErased on the shared AlgoS32K1Data first. It
 * then sends EraseAllBlock with zero arguments, and a true return from SWD_ExecuteFlashCommand is
 * raised as SwdWriteError.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverInterface.Signal;
using ViperExceptions;

namespace AlgoObsariaS32K1
{
    [Serializable]
    public class AlgoS32K1Erase : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaApi _fpgaApi;
        private S32K1Params _params;
        private AlgoS32K1Data _s32KData;
        private bool _enabled = true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        /// <summary>
        /// Marked optional and device-modifying, unlike the ID check and debug-entry steps.
        /// </summary>
        public bool Optional => true;

        public string Name => "Erase";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public AlgoS32K1Erase(IAlgoFpgaApi api, S32K1Params parameters, AlgoS32K1Data s32KData)
        {
            _params = parameters;
            _s32KData = s32KData;
        }

        public void Run()
        {
            // DeviceErased is set only by AlgoS32K1EnterDebugMode with mass erase enabled on the
            // same data object, so that step must run first for this skip to apply.
            if (_s32KData.DeviceErased) // Device was erased due to "Mass Erase" so no further Erase needed
                return;

            Logger.Info($"   DUT {_params.DutId} - Erase Flash   ");

            if (_params.AlgoSwdDesignS32K1.SWD_ExecuteFlashCommand((byte)FlashCommand.EraseAllBlock, 0, 0, 0))
                throw new ViperException(ErrorCodes.SwdWriteError, $"DUT {_params.DutId} Erase All Blocks command failed.");
        }

        /// <summary>
        /// Inert IOperation members: validation and test report false, and the data and string
        /// exchanges return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
