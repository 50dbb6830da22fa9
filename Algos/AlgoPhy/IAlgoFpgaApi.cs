namespace AlgoPhy
{
    /// <summary>
    /// The FPGA API the algorithms use to reach the Microblaze, the pins and the DUT power.
    /// </summary>
    public interface IAlgoFpgaApi
    {
        void MBControl(MBControlE control, bool enable);

        uint MBReadMemory(uint address, bool bDebugLog = false);

        void MBWriteMemory(uint value, uint address, bool bDebugLog = false);

        void MBWriteMemory(byte[] buffer, uint startAddress, bool bDebugLog = false);

        /// <summary>
        /// In VhdlI2CApi this writes the buffer, then zero-fills the rest of areaSize in 4-byte
        /// words.
        /// </summary>
        void MBWriteMemory(byte[] buffer, uint startAddress, uint areaSize);

        void StartReadDmaTransfer(byte[] data, int length);

        void SetPin(string pinName, bool pinValue);

        void VccPowerUp(float vccVoltage);

        void VioPowerUp(float vioVoltage);

        void VccPowerDown();

        void VioPowerDown();
    }

    /// <summary>
    /// The VHDL Main Board 3 design.
    /// </summary>
    public interface IAlgoFpgaMB3
    {
    }

    /// <summary>
    /// The VHDL Main Board 3 design, version 03, with a DRAM for the Microblaze code.
    /// </summary>
    public interface IAlgoFpgaMB3_V03 : IAlgoFpgaMB3
    {
        void MBWriteDRAM(byte[] buffer, uint startAddress);
    }

    #region Enumerations

    /// <summary>
    /// Microblaze controls.
    /// </summary>
    public enum MBControlE
    {
        Reset,
    }

    /// <summary>
    /// DUT voltage levels.
    /// </summary>
    public enum VoltageLevels
    {
        None,
        V3_3,
        /// <summary>
        /// _3V has the same value as V3_3, so the two compare equal and ToString may give either
        /// name.
        /// </summary>
        _3V = V3_3,
        PowerMeasurementDisabled,
    }

    /// <summary>
    /// Results of an SWD transfer.
    /// </summary>
    public enum SWD_ERROR_CODE
    {
        SWD_OK,
        SWD_TIMEOUT,
        SWD_ACK_WAIT,
        SWD_ACK_FAULT,
        SWD_ACK_NONE,
        SWD_PARITY,
        SWD_ACK_OTHER,
    }

    /// <summary>
    /// Functions a DUT pin can be routed to.
    /// </summary>
    public enum Pin_Function
    {
        /// <summary>
        /// Values are numbered in declaration order from MANUAL = 0, so inserting a member shifts
        /// every later value.
        /// </summary>
        MANUAL = 0,
        SWDIO,
        SWDCLK,
        UartTxd,
        UartRxd,
        I2C_SCL,
        I2C_SDA,
        SPI_CS,
        SPI_CLK,
        SPI_DATA0,
        SPI_DATAX,
        SeqClk,
        SeqCtrlin,
        SeqDataIn,
        SeqDataOut,
        PULSEGEN,
        SWIM,
        UNUSED0,
    }

    /// <summary>
    /// Fields of a sequence frame.
    /// </summary>
    public enum Seq_FrameFields
    {
        DataIn,
        CtrlIn,
        CompData,
        CompMask,
    }

    #endregion
}
