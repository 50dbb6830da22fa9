using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    /// <summary>
    /// Names the FPGA design an algorithm runs on.
    /// </summary>
    public class AlgoVersioning : IDriverVersioning
    {
        /// <summary>
        /// The id is stored as given; null or empty is not rejected.
        /// </summary>
        public AlgoVersioning(string fpgaId)
        {
            FpgaId = fpgaId;
        }

        public string FpgaId { get; }
    }
}
