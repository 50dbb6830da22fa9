/*
 * Holds the timing values a driver reports through IDriverPerformance, one read-write configurable
 * double per operation. The constructor sets each value to 0.1, so an instance that was never
 * configured still reports nonzero times.
 */
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    public class AlgoPerformance : IDriverPerformance
    {
        public AlgoPerformance()
        {
            // Default all times to 0.1 seconds:
            this.EraseTime = 0.1;
            this.BlankCheckTime = 0.1;
            this.ProgrammingTime = 0.1;
            this.VerifyTime = 0.1;
            this.OverheadTime = 0.1;
        }

        /// <summary>
        /// ReadWrite access lets configuration both read and overwrite the 0.1 default; each of the
        /// five times carries the same attribute.
        /// </summary>
        [Configurable(ConfigurationAccess.ReadWrite)]
        public double EraseTime { get; set; }

        [Configurable(ConfigurationAccess.ReadWrite)]
        public double BlankCheckTime { get; set; }

        [Configurable(ConfigurationAccess.ReadWrite)]
        public double ProgrammingTime { get; set; }

        [Configurable(ConfigurationAccess.ReadWrite)]
        public double VerifyTime { get; set; }

        [Configurable(ConfigurationAccess.ReadWrite)]
        public double OverheadTime { get; set; }
    }
}
