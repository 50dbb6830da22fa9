// Stand-in for the programmer host's SDK: DataIO.Viper.DriverInterface and DataIO.Viper.DriverInterface.Driver.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface
{
    /// <summary>
    /// Display states of a DUT socket.
    /// </summary>
    public enum DutState
    {
        InsertionFailed,
    }

    /// <summary>
    /// The FPGA design an algorithm brings for its DUT.
    /// </summary>
    public interface IDutFpga
    {
    }

    /// <summary>
    /// The socket tests an algorithm offers before a job.
    /// </summary>
    public interface IDutDeviceInSocketTests
    {
        bool DoContinuityTest();

        bool DoEmptySocketTest();
    }
}

namespace DataIO.Viper.DriverInterface.Driver
{
    #region Hardware access

    public interface IHardware
    {
        DataIO.Viper.Fpga.IRegister GetRegister(int index);
    }

    public interface IHardwareControl
    {
        List<IPinResource> PinResources { get; }

        List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins);

        void SetDutDisplay(IDut dut, DutState state);

        bool IsDutEmpty(IDut dut);

        void VccPowerUp(IDut dut, float voltage);

        void VioPowerUp(IDut dut, float voltage);

        void VppPowerUp(IDut dut, float voltage);

        void VccPowerDown(IDut dut);

        void VioPowerDown(IDut dut);

        void VppPowerDown(IDut dut);
    }

    public interface IDut
    {
        int Id { get; }
    }

    public interface IDutData
    {
        void ReadFromDut(int dutId, byte[] data, int length);

        void ReadFromDut(int dutId, byte[] data);
    }

    public interface IPinResource
    {
        string PinName { get; }

        void SetPin(IDut dut, IHardwareControl control, bool value);

        bool ReadPin(IDut dut, IHardwareControl control);
    }

    #endregion

    #region Attributes and enums

    public enum ConfigurationAccess
    {
        Engineering,
        Development,
        ProductionAfterProtection,
        ProductionBeforeProtection,
        Technique,
        ReadOnly,
        Hidden,
        Show,
        WriteOnly,
        ReadWrite,
    }

    public enum ConfigurationPresentation
    {
        Deafult,
        StringFromIReadOnlyList,
        HexEditor,
        IntegerTextField,
        HexTextField,
        CheckBox,
        Select,
    }

    public enum Condition
    {
        Target,
        Isequal,
    }

    public enum DriverReleaseStatus
    {
        Development,
        PreRelease,
        Released,
    }

    public enum DriverFamilyFlag
    {
        Microcontroller,
        Dcf,
        Swd,
    }

    public enum DriverOperationType
    {
        Operation,
        Erase,
        MemoryRegionErase,
        MemoryRegionProgram,
        MemoryRegionVerify,
    }

    public enum ExecutionFlowType
    {
        StandardFlow,
        VerifyOnlyFlow,
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(ConfigurationAccess access)
        {
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string description,
            ConfigurationPresentation presentationDataType = ConfigurationPresentation.Deafult)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string dependsOnName, Condition condition, bool value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string name, string description, Type enumType)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string group)
        {
        }
    }

    #endregion

    #region Data types

    public delegate byte[] SentriXCallback(int dutId, string pluginId, string operation, byte[] input);

    public class DeviceManufacturer
    {
        public DeviceManufacturer(string name, string identifier, int id)
        {
            ManufacturerIdentifier = identifier;
        }

        public string ManufacturerIdentifier { get; }
    }

    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }
    }

    /// <summary>
    /// A range of the data file within one memory region; StartByteOffset is the absolute address.
    /// </summary>
    public class MemoryRange
    {
        public int MemoryRegionIndex { get; set; }
        public long StartByteOffset { get; set; }
        public long ByteLength { get; set; }
    }

    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }
    }

    #endregion

    #region Driver interfaces

    public interface IDriverV3
    {
    }

    public interface IDriverCallback
    {
    }

    public interface IDriverPerformance
    {
    }

    public interface IDriverVersioning
    {
        string FpgaId { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long NumberOfSlices { get; }
        long SliceSizeBytes { get; }
        byte BlankValue { get; }
        long SubRangeMinSize { get; }
        long MemoryMapOffset { get; }
        IList<IOperation> Operations { get; }
    }

    public interface IMultiSlice
    {
        long Length { get; }
        long NumberOfSlices { get; }
        long SliceOffset { get; }
        byte[] Data { get; }
    }

    public interface IOperation
    {
        bool Enabled { get; set; }
        bool Optional { get; }
        string Name { get; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
        string Get(string msg);
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        bool RunSerial { get; }
        void Run();
        byte[] GetData(byte[] dat);
        byte[] PutData(byte[] dat);
    }

    public interface IConsumeDataV3 : IOperation
    {
        bool RunSerial { get; }
        long SliceSize { get; set; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrcs);
        void EndRange();
    }

    public interface IProduceDataV3 : IOperation
    {
        long SliceSize { get; set; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange(int[] rangeCrcs);
        void EndRange();
        byte[] GetData(byte[] dat);
        byte[] PutData(byte[] dat);
    }

    #endregion
}
