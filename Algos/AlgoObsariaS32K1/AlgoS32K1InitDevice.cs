/*
 * Prepares an S32K1 device by writing three registers over SWD: the watchdog control word to
 * disable the watchdog, then the two MSCM OCMDR registers to disable caching of program and data
 * flash. A true return from any SWD_WriteMem call is treated as failure and throws SwdWriteError
 * naming that step, so the writes after it are skipped.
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
    public class AlgoS32K1InitDevice : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaApi _fpgaApi;
        private S32K1Params _params;
        private bool _enabled = true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        public bool Optional => false;

        public string Name => "Initialize device registers";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public AlgoS32K1InitDevice(IAlgoFpgaApi fpgaApi, S32K1Params parameter)
        {
            _fpgaApi = fpgaApi;
            _params = parameter;
        }

        public void Run()
        {
            if (_params.AlgoSwdDesignS32K1.SWD_WriteMem(S32K1Registers.WDOG_CS_ADDR, S32K1RegisterValues.WDOG_CS_WDDIS))
                throw new ViperException(ErrorCodes.SwdWriteError, $"DUT {_params.DutId} Operation <Disable watchdog> failed.");
            // The same OCMDR_OCM1_11 value goes to OCMDR0 and OCMDR1; only the register address
            // and the error text differ.
            if (_params.AlgoSwdDesignS32K1.SWD_WriteMem(S32K1Registers.MSCM_OCMDR0_ADDR, S32K1RegisterValues.MSCM_OCMDR_OCM1_11))
                throw new ViperException(ErrorCodes.SwdWriteError, $"DUT {_params.DutId} Operation <Disable cache of PFlash> failed.");
            if (_params.AlgoSwdDesignS32K1.SWD_WriteMem(S32K1Registers.MSCM_OCMDR1_ADDR, S32K1RegisterValues.MSCM_OCMDR_OCM1_11))
                throw new ViperException(ErrorCodes.SwdWriteError, $"DUT {_params.DutId} Operation <Disable cache of DFlash> failed.");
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
