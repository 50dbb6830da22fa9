/*
 * Packages an ID-check step as an operation that AlgoSwd queues ahead of region operations,
 * keeping the FPGA API and the SwdParameters instance it was built with. Run writes two info log
 * lines. The step reports itself as required, run serially and not modifying the device, and it
 * starts enabled.
 */
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;

namespace AlgoSwd
{
    [Serializable]
    public class AlgoSwdIdCheck : IRun, IOperation
    {
        /// <summary>
        /// Static, so every instance logs through the one logger for this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly IAlgoFpgaApi _api;
        private SwdParameters _params;
        private bool _enabled = true;

        public AlgoSwdIdCheck(IAlgoFpgaApi api, SwdParameters parameter)
        {
            _api = api;
            _params = parameter;
        }

        public void Run()
        {
            Logger.Info(" SWD ID CHECK ");
            Logger.Info(" SWD ID CHECK - Init ByteCode ");
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "ID Check";

        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        /// <summary>
        /// Virtual, so a subclass can override it; here it returns false and adds nothing to
        /// errors.
        /// </summary>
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
