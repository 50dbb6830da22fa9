using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;

namespace AlgoObsariaS32K1
{
    /// <summary>
    /// S32K1 9v, Algo Power Up, hook implementation.
    /// </summary>
    [Serializable]
    public class AlgoS32K1PowerUp : IRun
    {
        /// <summary>
        /// Each instance keeps only its FPGA API and the two voltages below.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaApi _fpgaApi;

        #region Public properties

        public bool Enabled { get => _enabled; set => _enabled = value; }
        /// <summary>
        /// Not optional, unlike the region operations.
        /// </summary>
        public bool Optional => false;
        public string Name => "Power Up";
        public bool ModifiesDevice => false;
        public bool RunSerial => false;

        /// <summary>
        /// Voltage to use for VCC
        /// </summary>
        public float VccVoltage { get; set; }

        /// <summary>
        /// Voltage to use for VIO
        /// </summary>
        public float VioVoltage { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="fpgaApi">Specific FPGA API instance to be used from this hook.</param>
        public AlgoS32K1PowerUp(IAlgoFpgaApi fpgaApi)
        {
            _fpgaApi = fpgaApi;
            // Both supplies default to 3.3 V. Set VccVoltage or VioVoltage before Run to use other
            // values.
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;
        }

        /// <summary>
        /// S32K1 9v, Power Up, implementation.
        /// </summary>
        public void Run()
        {
            // Reset is driven and EX9, EX17 and EX18 are set low before any supply comes on, so
            // these lines are already at a fixed level when power is applied.
            _fpgaApi.MBControl(MBControlE.Reset, true);
            _fpgaApi.SetPin("EX9", false);
            _fpgaApi.SetPin("EX17", false);
            _fpgaApi.SetPin("EX18", false);
            // Vcc comes up before Vio. Run adds no wait afterwards, so any settling time is left
            // to the step that follows.
            _fpgaApi.VccPowerUp(VccVoltage);
            _fpgaApi.VioPowerUp(VioVoltage);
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
