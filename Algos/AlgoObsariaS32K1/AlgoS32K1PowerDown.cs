using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoObsariaS32K1
{
    /// <summary>
    /// S32K1 9v, Algo Power Down, hook implementation.
    /// </summary>
    [Serializable]
    public class AlgoS32K1PowerDown : IRun
    {
        /// <summary>
        /// Every power step goes through this FPGA API instance; the hook holds no other state.
        /// </summary>
        private IAlgoFpgaApi _fpgaApi;

        #region Public properties

        public bool Enabled { get => _enabled; set => _enabled = value; }
        /// <summary>
        /// Not optional, unlike the region operations.
        /// </summary>
        public bool Optional => false;
        public string Name => "Power Down";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        #endregion

        #region Public methods

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="fpgaApi">Specific FPGA API instance to be used from this hook.</param>
        public AlgoS32K1PowerDown(IAlgoFpgaApi fpgaApi)
        {
            _fpgaApi = fpgaApi;
        }

        /// <summary>
        /// S32K1 9v, Power Down, implementation.
        /// </summary>
        public void Run()
        {
            // Order matters here. EX18 goes low first and is held for at least 1 ms before reset
            // is driven and the supplies are removed. Thread.Sleep(1) can last longer than 1 ms
            // depending on the timer resolution.
            _fpgaApi.SetPin("EX18", false);
            Thread.Sleep(1);
            _fpgaApi.MBControl(MBControlE.Reset, true);
            // Vcc is turned off before Vio, the same order in which power-up turns them on.
            _fpgaApi.VccPowerDown();
            _fpgaApi.VioPowerDown();
            // Run returns only 5 ms after both supplies are switched off, so the next step cannot
            // start sooner.
            Thread.Sleep(5);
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

        /// <summary>
        /// Starts true, so the hook runs unless a caller disables it.
        /// </summary>
        private bool _enabled = true;

        #endregion
    }
}
