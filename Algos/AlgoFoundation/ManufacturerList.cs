using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    /// <summary>
    /// The device manufacturers the algorithms support.
    /// </summary>
    public static class ManufacturerList
    {
        /// <summary>
        /// Created once, so every read returns the same instance.
        /// </summary>
        public static DeviceManufacturer Obsaria { get; } = new DeviceManufacturer("Obsaria", "OBS", 301);

        public static DeviceManufacturer Stm { get; } = new DeviceManufacturer("STMicroelectronics", "STM", 302);
    }
}
