using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    /// <summary>
    /// Names the FPGA design an algorithm runs on.
    /// </summary>
    public class AlgoVersioning : IDriverVersioning
    {
        public AlgoVersioning(string fpgaId)
        {
            FpgaId = fpgaId;
        }

        public string FpgaId { get; }
    }

    /// <summary>
    /// Use case templates of an algorithm.
    /// </summary>
    public class AlgoUseCaseTemplates
    {
    }

    /// <summary>
    /// The device manufacturers the algorithms support.
    /// </summary>
    public static class ManufacturerList
    {
        public static DeviceManufacturer Obsaria { get; } = new DeviceManufacturer("Obsaria", "OBS", 301);

        public static DeviceManufacturer Stm { get; } = new DeviceManufacturer("STMicroelectronics", "STM", 302);
    }
}
