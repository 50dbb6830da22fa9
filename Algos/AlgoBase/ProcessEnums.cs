namespace AlgoBase
{
    #region [public enums defining available types of processes]

    /// <summary>
    /// Definition of Blank-Check/Erase on Device Setup settings available for standard devices
    /// </summary>
    public enum JobBceProcess
    {
        [System.ComponentModel.Description("Disabled")]
        None = 0,
        [System.ComponentModel.Description("Erase only")]
        Erase = 1,
        [System.ComponentModel.Description("Blank Check only")]
        BlankCheck = 2,
        [System.ComponentModel.Description("Erase and Blank Check")]
        BlankCheckErase = Erase|BlankCheck,
        [System.ComponentModel.Description("Smart Erase")]
        SmartErase = 4,
    }

    /// <summary>
    /// Definition of Blank-Check/Erase on Device Setup settings available for standard devices
    /// </summary>
    public enum JobBceProcessEraseBlankCheck
    {
        [System.ComponentModel.Description("Disabled")]
        None = 0,
        [System.ComponentModel.Description("Erase only")]
        Erase = 1,
        [System.ComponentModel.Description("Blank Check only")]
        BlankCheck = 2,
        [System.ComponentModel.Description("Erase and Blank Check")]
        EraseBlankCheck = Erase | BlankCheck,
    }

    /// <summary>
    /// Definition of Blank-Check/Erase on Device Setup settings available for standard devices
    /// </summary>
    public enum JobBceProcessErase
    {
        [System.ComponentModel.Description("Disabled")]
        None = 0,
        [System.ComponentModel.Description("Erase only")]
        Erase = 1,
    }


    /// <summary>
    /// Definition of  JobProgVerifyProcess  settings available for standard devices
    /// </summary>
    public enum JobProgVerifyProcess
    {
        [System.ComponentModel.Description("Program and Verify")]
        ProgrammingVerify = 0,
        [System.ComponentModel.Description("Verify Only")]
        VerifyOnly = 1,
    }

    /// <summary>
    /// Definition of Erase/ProgVeriy on Device Setup settings available for standard devices
    /// </summary>
    public enum JobEraseProgVerifyProcess
    {
        [System.ComponentModel.Description("Erase, Program and Verify")]
        EraseProgramVerify = 0,
        [System.ComponentModel.Description("Verify Only")]
        VerifyOnly = 1,
    }

    /// <summary>
    /// Definition of  secure programming/verify settings available for standard devices
    /// </summary>
    public enum JobSecureProcess
    {
        [System.ComponentModel.Description("No Secure Verify for this device")]
        None = 0,
    }

    #endregion
}
