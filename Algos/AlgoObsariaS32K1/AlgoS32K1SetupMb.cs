using DataIO.Logger;
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoSwdDesignObsariaS32K1;
using AlgoBase;

namespace AlgoObsariaS32K1
{
    /// <summary>
    /// S32K1. SWD, Initialize MicroBlaze Support, hook implementation.
    /// </summary>
    [Serializable]
    public class AlgoS32K1SetupMb : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaApi _fpgaApi;
        private S32K1Params _params;

        #region Public properties

        public bool Enabled { get => _enabled; set { } }
        /// <summary>
        /// The hook's flags are fixed: it is never optional, does not modify the device and is not
        /// forced to run serially.
        /// </summary>
        public bool Optional => false;
        public string Name => "Setup MicroBlaze support";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        #endregion

        #region Public methods

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="fpgaApi">Specific FPGA API instance to be used from this hook.</param>
        /// <param name="parameter">Driver parameters.</param>
        public AlgoS32K1SetupMb(IAlgoFpgaApi fpgaApi, S32K1Params parameter)
        {
            _fpgaApi = fpgaApi;
            _params = parameter;
        }

        /// <summary>
        /// Load S32K1-SWD MB ByteCode.
        /// </summary>
        public void Run()
        {
            /* Load SWD MB ByteCode */
            MicroBlazeHandler.LoadByteCode(_params.AlgoSwdDesignS32K1, _fpgaApi);

            // The bytecode has to be loaded first. The handshake below polls status words that
            // only the running bytecode answers.
            HandshakeWithMbCodeAtStartup();
        }

        /// <summary>
        /// Handshake with MB code at startup and notify MBC of needed parameters.
        /// </summary>
        private void HandshakeWithMbCodeAtStartup()
        {
            /* IMPORTANT: Notify MB of params needed for programming initialization (SCK Frequency). */
            _fpgaApi.MBWriteMemory(_params.McuSckFrequencyInMhz, AlgoSwdDesignS32K1.MbRegister.MB_SPEED_PARAM, false);

            UInt32 result = _fpgaApi.MBReadMemory(AlgoSwdDesignS32K1.MbRegister.MB_DATA, false);
            // Polls the status word at most 20 times with no delay between reads, and stops as
            // soon as HS_CODE1 appears.
            for (int timeout = 0; timeout < 20; ++timeout)
            {
                result = _fpgaApi.MBReadMemory(AlgoSwdDesignS32K1.MbRegister.MB_STATUS_WORD, false);
                if (result == AlgoSwdDesignS32K1.MbRegister.HS_CODE1)
                    break;
            }
            // Rechecked after the loop because the loop ends the same way whether it succeeded or
            // ran out of tries.
            if (result != AlgoSwdDesignS32K1.MbRegister.HS_CODE1)
            {
                throw new ViperException(ErrorCodes.CommunicationFail,
                    $"DUT {_params.DutId}: S32K1-SWD MB - ByteCode did not start up. ");
            }

            //Handshake 1: send the startup request.
            _fpgaApi.MBWriteMemory(0xF, AlgoSwdDesignS32K1.MbRegister.MB_COMMAND_WORD, false);
            //Wait until repsonse to request is received
            for (int timeout = 0; timeout < 10; ++timeout)
            {
                // Up to 10 polls for HS_CODE2, the answer to command 0xF written just above.
                result = _fpgaApi.MBReadMemory(AlgoSwdDesignS32K1.MbRegister.MB_STATUS_WORD, false);
                if (result == AlgoSwdDesignS32K1.MbRegister.HS_CODE2)
                    break;
            }
            // The command word is cleared only after HS_CODE2 is seen. On failure the request
            // stays written and a communication failure is thrown.
            if (result != AlgoSwdDesignS32K1.MbRegister.HS_CODE2)
            {
                throw new ViperException(ErrorCodes.CommunicationFail,
                    $"Dut {_params.DutId}: S32K1-SWD MB - ByteCode did not react to first initial handshake. ");
            }
            //De-assert the handshake request.
            _fpgaApi.MBWriteMemory(0, AlgoSwdDesignS32K1.MbRegister.MB_COMMAND_WORD, false);
            //Read back the response after the de-assert.
            result = _fpgaApi.MBReadMemory(AlgoSwdDesignS32K1.MbRegister.MB_STATUS_WORD, false);
        }

        /// <summary>
        /// Noop.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Noop.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Noop for data IO pipeline compatibility.
        /// </summary>
        /// <param name="dat"></param>
        /// <returns>Always null.</returns>
        public byte[] GetData(byte[] dat) => null;

        /// <summary>
        /// Noop for data IO pipeline compatibility.
        /// </summary>
        /// <param name="dat"></param>
        /// <returns>Always null.</returns>
        public byte[] PutData(byte[] dat) => null;

        /// <summary>
        /// Noop for data IO pipeline compatibility.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>Always null.</returns>
        public string Get(string msg) => null;

        /// <summary>
        /// Noop for data IO pipeline compatibility.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns>Always null.</returns>
        public string Put(string cmd) => null;

        #endregion

        #region Private methods and variable

        private bool _enabled = true;

        #endregion
    }
}
