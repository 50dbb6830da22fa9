// Stand-in for the programmer's DUT socket pins (DataIO.Viper.DriverInterface.Signal).
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverInterface.Signal
{
    /// <summary>
    /// A socket pin that stores the level driven on it and can be marked open for the continuity test.
    /// </summary>
    public class SimulatedPin : IPinResource
    {
        public SimulatedPin(string pinName)
        {
            PinName = pinName;
        }

        public string PinName { get; }

        public bool Level { get; private set; }

        public bool Open { get; set; }

        public void SetPin(IDut dut, IHardwareControl control, bool value)
        {
            Level = value;
        }

        public bool ReadPin(IDut dut, IHardwareControl control)
        {
            return Level;
        }
    }
}
