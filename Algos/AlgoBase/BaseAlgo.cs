/*
 * Provides a serializable base for device algorithms: it holds configurable device metadata,
 * implements the driver interfaces with defaults that derived classes override, and adds shared
 * helpers. The constructor fills every default; Init must then turn the comma-separated adapter
 * and part-name strings into lists before those lists are read. InitDut picks an FPGA API from
 * AlgoVersioning.FpgaId when none is set yet, then passes control to the base class. The helpers
 * walk the four pre/post operation lists in a fixed order to validate them or to forward text
 * commands. Other helpers pack the version numbers into a 64-bit id and build a package file name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using AlgoFoundation;
using ViperExceptions;

namespace AlgoBase
{
    /// <summary>
    /// Combines the FPGA design base with the driver and callback interfaces; properties marked
    /// XmlIgnore are runtime objects or values derived from other properties, so they are left out
    /// of XML persistence.
    /// </summary>
    [Serializable]
    public class BaseAlgo : AlgoPhy.FpgaDesign, DataIO.Viper.DriverInterface.Driver.IDriverV3, DataIO.Viper.DriverInterface.Driver.IDriverCallback
    {
        [System.Xml.Serialization.XmlIgnore]
        public AlgoPhy.IAlgoFpgaMB3 FpgaApiMb3;

        public AlgoPhy.VhdlMB3_V03Api FpgaApiMb3V03;

        #region Public Events

        /// <summary>
        /// Raised only through InvokeProvideChipData, which returns whatever the subscribed handler
        /// produces.
        /// </summary>
        public event DataIO.Viper.DriverInterface.Driver.SentriXCallback SentrixProcessData;

        /// <summary>
        /// Forwards a chip-data request to the subscribed handler and returns its bytes, or null
        /// when nobody is subscribed.
        /// </summary>
        public byte[] InvokeProvideChipData(int dutId, string pluginId, string operation, byte[] input)
        {
            byte[] returnValue = null;
            // Copying the event into a local means a handler that unsubscribes between the null
            // check and the call cannot turn the call into a null dereference.
            var context = SentrixProcessData;

            if (context != null)
            {
                // With several handlers attached, a multicast delegate returns only the value of
                // the last handler invoked.
                returnValue = context(dutId, pluginId, operation, input);
            }
            else
            {
                // The caller still receives null here, so callers must handle a null result.
                Console.WriteLine(" ----> No Call Back method found  <------- ");
            }

            return returnValue;
        }

        /// <summary>
        /// True only when the underlying integer of JobProcessEnum is 2 to 5; with the default
        /// JobProgVerifyProcess values (0 or 1) this is false, so a derived class must assign a
        /// different enum to enable it.
        /// </summary>
        public virtual bool IsSecurityProgrammingEnabled()
        {
            // Convert.ToInt32 on a null object yields 0, so an unset JobProcessEnum counts as not
            // enabled.
            var opId = Convert.ToInt32(JobProcessEnum);
            return opId == 2 ||
                   opId == 3 ||
                   opId == 4 ||
                   opId == 5;
        }
        #endregion

        #region IDriverV3 Implementation

        #region [Configurable Properties]

        string _name;
        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Name ", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "A name for this support - standard or project specific")]
        public string Name
        {
            // Null is reported as an empty string, so readers never see null even when XML
            // deserialization leaves the field unset.
            get { return _name ?? string.Empty; }
            set => _name = value;
        }

        string _keywords;
        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Key words for this support ", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "Add all keyword tags here for easier searching")]
        public string Keywords
        {
            get { return _keywords ?? string.Empty; }
            set => _keywords = value;
        }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Device Foot Notes", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "Support Information")]
        public string FootNotes { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Northwind Devices DID ", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "Unique Northwind Devices device ID from SEMI or Agiloft")]
        public uint DeviceId { get; set; }

          /// <summary>
          /// Set once by the constructor through CalculateDriverId; changing DeviceId, Version,
          /// AlgoTypeVersion or AlgoFlavor afterwards does not update it unless it is recomputed.
          /// </summary>
          [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Unique ID for this Algo", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Development, "ID based on DeviceID and Algo Version ")]
        public ulong DriverId { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Adapter ID:", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ProductionAfterProtection, "Initial Adapter ID - Set to zero will enforce the customer to pick an adapter")]
        public uint AdapterId { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Adapter List String:", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "Create a comma separated string with all the available adapters")]
        public string AdapterListString { get; set; }

        /// <summary>
        /// Stays null until Init runs, because the constructor does not assign it.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]  // the adapter IDs are derived from AdapterListString - this property must not be used in persistency
        public List<uint> AdapterIds { get; set; }

        /// <summary>
        /// Occupies the field starting at bit 20 of DriverId and appears as the first digit after
        /// "V" in the package file name.
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ProductionAfterProtection)]    
        public uint AlgoTypeVersion { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Version - Minor Algo Version", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ProductionAfterProtection, "This is the middle version number")]
        public uint Version { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Algo Version - Flavor Version", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Technique, "Use this version for custom configuration of an existing generic support")]
        public uint AlgoFlavor { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Algorithm Release Status", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Development, "Algorithm Release status")]
        public DataIO.Viper.DriverInterface.Driver.DriverReleaseStatus ReleaseStatus { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Family Flag", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ProductionAfterProtection, "LumenX Family Flag")]
        public DataIO.Viper.DriverInterface.Driver.DriverFamilyFlag FamilyFlag { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Device Manufacturer:", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "Semiconductor Vendor", DataIO.Viper.DriverInterface.Driver.ConfigurationPresentation.StringFromIReadOnlyList)]
        public DataIO.Viper.DriverInterface.Driver.DeviceManufacturer Manufacturer { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering)]        
        public string DeviceMenuName { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Part Names String:", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "Create a comma separated string with all the available part names")]
        public string PartNamesString { get; set; }

        /// <summary>
        /// Also null until Init fills it from PartNamesString.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]  // the part names are derived from PartNamesString - this property must not be used in persistency
        public List<string> PartNames { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering)]  
        public string DevicePackage { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering)]
        public string MemorySize { get; set; }   

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ProductionAfterProtection)]
        public string DriverFeature { get; set; } 

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Device Chip ID - Byte Array ", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "Defined by Algo in HEX", DataIO.Viper.DriverInterface.Driver.ConfigurationPresentation.HexEditor)]
        public byte[] ChipId { get; set; }

        [System.Xml.Serialization.XmlIgnore]   // do not persist
        public bool IsInitialized { get; set; }
        
        /// <summary>
        /// Size of a Page in bytes.
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Page Size", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "Size of a Page in bytes.")]
        public long PageSize { get; set; }

        /// <summary>
        /// Number of Pages that can be programmed.
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute("Number of Pages", DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.Engineering, "Number of Pages that can be programmed.")]
        public long NumUserPages { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ProductionBeforeProtection)]   
        public long InitTimeoutMs { get; set; }

        
        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ProductionBeforeProtection)]   
        public uint BusyTimeoutMs { get; set; }
        
        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ProductionBeforeProtection)]
        public AlgoPhy.VoltageLevels IoVoltageLevels { get; set; }

        [DataIO.Viper.DriverInterface.Driver.ConfigurableAttribute(DataIO.Viper.DriverInterface.Driver.ConfigurationAccess.ProductionBeforeProtection)]
        public AlgoPhy.VoltageLevels CoreVoltageLevels { get; set; }

       [System.Xml.Serialization.XmlIgnore]
        public DataIO.Viper.DriverInterface.Driver.IDriverVersioning AlgoVersioning { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public DataIO.Viper.DriverInterface.Driver.IDriverPerformance AlgoPerformance { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public DataIO.Viper.DriverInterface.Driver.IRun PowerUp { get; set; }

        /// <summary>
        /// The four pre/post lists are created empty in the constructor; ValidateOperations and
        /// HandDownStringCommand read Count on each without a null check, so none of them may be
        /// set to null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.IList<DataIO.Viper.DriverInterface.Driver.IRun> PreRegionOperations { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.IList<DataIO.Viper.DriverInterface.Driver.IRun> PreRegionOperationsSet2 { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public DataIO.Viper.DriverInterface.Driver.IRun EraseOperation { get; set; }

        /// <summary>
        /// Created empty by the constructor, whereas MemoryRanges below is left null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.IList<DataIO.Viper.DriverInterface.Driver.IMemoryRegion> MemoryRegions { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.IList<DataIO.Viper.DriverInterface.Driver.MemoryRange> MemoryRanges { get; set; }
        
        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.IList<DataIO.Viper.DriverInterface.Driver.IRun> PostRegionOperations { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public System.Collections.Generic.IList<DataIO.Viper.DriverInterface.Driver.IRun> PostRegionOperationsSet2 { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public DataIO.Viper.DriverInterface.Driver.IRun PowerDown { get; set; }


        /// <summary>
        /// Typed as System.Enum so a derived class can store a value of any of the job enums, not
        /// only the one named in the attribute.
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.ProcessAttributes("BlankCheck/Erase Selection:", "It will enable or disable the BlankCheck or Erase operation", typeof(JobBceProcess))]
        public System.Enum JobBceProcessEnum { get; set; }

        public System.Enum JobSecureProcessEnum { get; set; }

        /// <summary>
        /// Read by IsSecurityProgrammingEnabled through its underlying integer value.
        /// </summary>
        [DataIO.Viper.DriverInterface.Driver.ProcessAttributes("Job Process Selection:", "It will define the job type", typeof(JobProgVerifyProcess))]
        public System.Enum JobProcessEnum { get; set; }

        #endregion

        #region [Configurable Properties - Identification of Data of HSM-Offline-Scripts]

        public string[] FileNameList { get; set;}

        public DataIO.Viper.DriverBase.Driver.MemoryRegionV3 User { get; set; }

        #endregion [PropertyName "Data" and "FileList"]

        #region [Configurable Properties - HSM-Client]

        /// <summary>
        /// Receives this algo instance in the constructor, so the HSM client is tied to this
        /// instance.
        /// </summary>
        public AlgoHsmCall HsmCall { get; set; }

        #endregion

        [System.Xml.Serialization.XmlIgnore]
        public AlgoFoundation.AlgoUseCaseMechanisms AlgoUseCaseMech { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public AlgoFoundation.AlgoUseCaseTemplates AlgoUseCaseAttr { get; set; }

        /// <summary>
        /// Fills every configurable default; assignment order matters where a value is derived from
        /// earlier ones, as with DriverId.
        /// </summary>
        public BaseAlgo()
        {
            FamilyFlag = DataIO.Viper.DriverInterface.Driver.DriverFamilyFlag.Microcontroller;
            ReleaseStatus = DataIO.Viper.DriverInterface.Driver.DriverReleaseStatus.Development;
            PreRegionOperations = new List<DataIO.Viper.DriverInterface.Driver.IRun>();
            PreRegionOperationsSet2 = new List<DataIO.Viper.DriverInterface.Driver.IRun>();
            PostRegionOperations = new List<DataIO.Viper.DriverInterface.Driver.IRun>();
            PostRegionOperationsSet2 = new List<DataIO.Viper.DriverInterface.Driver.IRun>();
            MemoryRegions = new List<DataIO.Viper.DriverInterface.Driver.IMemoryRegion>();
            Name = "Standard MCU support";
            Keywords = " ";
            AlgoTypeVersion = 0;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 31615;
            MemorySize = "64-kbit";
            Manufacturer = new DataIO.Viper.DriverInterface.Driver.DeviceManufacturer("Northwind Devices", "NWD", 112);
            // Overrides the Keywords value set a few lines above; this later string is the one
            // kept.
            Keywords = "Dummy Micro Algo - Algo Version 3";
            DeviceMenuName = "Base Micro Blaze Algo";
            DevicePackage = "LQFP100";
            AdapterListString = "140101";
            NumUserPages = 1;
            ChipId = new byte[1];
            IoVoltageLevels = AlgoPhy.VoltageLevels.None;
            PartNamesString = "Basic I2C";
            // Must come after the four version inputs are set. With DeviceId 31615 (0x7B7F),
            // Version 1, AlgoTypeVersion 0 and AlgoFlavor 0, the result is 0x7B7F0100000000.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "Basic 25-July-2018 V 0.1.0 ";
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            // Overrides the earlier None assignment, so after construction IoVoltageLevels is
            // V3_3.
            IoVoltageLevels = AlgoPhy.VoltageLevels.V3_3;
            // Assigns the pin filter inherited from the FPGA design base.
            PinResourceFilter = new string[] { "EX1", "EX2", "EX3", "EX4", "EX7", "EX8", "EX9", "EX10", "EX11", "EX18&SKIP" };
            JobProcessEnum = JobProgVerifyProcess.ProgrammingVerify;
            JobBceProcessEnum = JobBceProcess.None;
            JobSecureProcessEnum = JobSecureProcess.None;
            // InitDut reads FpgaId from this object to choose the FPGA API, so a derived class
            // that neither sets FpgaApi nor supplies a matching FpgaId makes InitDut throw.
            AlgoVersioning = new AlgoFoundation.AlgoVersioning("null");
            AlgoPerformance = new AlgoFoundation.AlgoPerformance();
            HsmCall = new AlgoHsmCall(this);
            AlgoUseCaseMech = new AlgoFoundation.AlgoUseCaseMechanisms();
            AlgoUseCaseAttr = new AlgoFoundation.AlgoUseCaseTemplates();
            // Left null; code that reads FileNameList must handle null.
            FileNameList = null;
        }

        /// <summary>
        /// This method provides entry garanty that all fpga variants required
        /// by a couple of standard algo-source-code (IFC-SDK) will be delivered.
        /// Remark: The algo-constructor itself is (in summer 2022) the programmer
        /// responsability, but to support a couple of standard, see the switch case,
        /// below is available. 
        /// </summary>
        /// <param name="dutHardware"></param>
        /// <param name="control"></param>
        /// <param name="dut"></param>
        /// <param name="dutData"></param>
        public override void InitDut(DataIO.Viper.DriverInterface.Driver.IHardware dutHardware,
                                     DataIO.Viper.DriverInterface.Driver.IHardwareControl control,
                                     DataIO.Viper.DriverInterface.Driver.IDut dut,
                                     DataIO.Viper.DriverInterface.Driver.IDutData dutData)
        {
            //
            // if FpgaApi property already has been set by the derived class, don't set the
            // version already defined by AlgoVersioning
            //
            if (FpgaApi == null)
            {
                // Ordinal string comparison against four known ids; the check is skipped entirely
                // when a derived class has already set FpgaApi.
                if (AlgoVersioning.FpgaId == "MB_2_V01")
                {
                    FpgaApi = new AlgoPhy.VhdlI2CApi(dutHardware, control, dut, dutData);
                }
                else if (AlgoVersioning.FpgaId == "MB_3_V01")
                {
                    // MB_3_V01 gets the same I2C API class as MB_2_V01.
                    FpgaApi = new AlgoPhy.VhdlI2CApi(dutHardware, control, dut, dutData);
                }
                else if (AlgoVersioning.FpgaId == "MB_3_V02")
                {
                    FpgaApi = new AlgoPhy.VhdlMB3Api(dutHardware, control, dut, dutData);
                }
                else if (AlgoVersioning.FpgaId == "MB_3_V03")
                {
                    // Unlike the other branches, this constructor takes a fifth boolean argument.
                    FpgaApi = new AlgoPhy.VhdlMB3_V03Api(dutHardware, control, dut, dutData, false);
                }
                else
                {
                    // Any other id, including null, ends initialization with an adapter-mismatch
                    // error before base.InitDut runs.
                    throw new ViperException(ErrorCodes.AdaptorNotMatching, "unknown value for AlgoVersioning.FpgaId");
                }
            }

            // Runs after FpgaApi is chosen, so the base initialization sees the selected API.
            base.InitDut(dutHardware, control, dut, dutData);
        }

        /// <summary>
        /// Derives AdapterIds and PartNames from their persisted string forms; call it after the
        /// strings are set or loaded, and again whenever they change.
        /// </summary>
        public virtual void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

        }

        /// <summary>
        /// The base returns false without adding any error; derived algos override it to do real
        /// checks.
        /// </summary>
        public virtual bool Validate(ref Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(ref Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Calling this on an algo that does not override it throws NotImplementedException; the
        /// same holds for PutData, Get and CollectDeviceInfo.
        /// </summary>
        public virtual byte[] GetData(byte[] dat)
        {
            throw new NotImplementedException();
        }

        public virtual byte[] PutData(byte[] dat)
        {
            throw new NotImplementedException();
        }

        public virtual string Get(string msg)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Logs the command and answers "unknown command", the same neutral reply that
        /// HandDownStringCommand starts from.
        /// </summary>
        public virtual string Put(string cmd)
        {
            // DutId and Logger are inherited from the FPGA design base.
            Logger.Info("Dut {0}: BasicAlgo --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            return "unknown command";
        }

        public virtual string CollectDeviceInfo()
        {
            throw new NotImplementedException();
        }




        /// <summary>
        /// This method returns the name of the algorithm package (used by engineering tool ADD_ALGO_PACKAGE)
        /// </summary>
        /// <returns></returns>
        public string GetAlgorithmPackageFileName()
        {
            // With the constructor defaults, this gives "L31615_V010_" followed by the
            // manufacturer identifier, then "_Base_Micro_Blaze_Algo_LQFP100.algpkg". The three
            // version numbers are joined without separators, and hyphens, spaces and slashes all
            // become underscores.
            return string.Format("L{0}_V{1}{2}{3}_{4}_{5}_{6}.algpkg",
                DeviceId, AlgoTypeVersion, Version, AlgoFlavor, Manufacturer.ManufacturerIdentifier, DeviceMenuName, DevicePackage)
                .Replace("-", "_").Replace(" ", "_").Replace("/", "_");
        }

        /// <summary>
        /// Converts a string of comma separated uint's into a List of uint's
        /// </summary>
        /// <param name="adapterListString">the original string derived from the Configurable Properties property " AdapterListString"</param>
        /// <returns>The list of adapter ids</returns>
        public List<uint> CreateAdapterListFromAdapterString(string adapterListString)
        {
            // A null or empty input leaves this empty array, so the method returns an empty list
            // and does not throw.
            string[] adapterIdStrings = new string[0];
            if (!string.IsNullOrEmpty(adapterListString))
            {
                adapterIdStrings = adapterListString.Split(',');
            }

            List<uint> adapterIds = new List<uint>();
            for (int i = 0, n = adapterIdStrings.Length; i < n; i++)
            {
                // Keeps only tokens of exactly six digits and silently drops all others. Tokens
                // are not trimmed, so in "140101, 140102" the second token " 140102" has seven
                // characters and is skipped.
                if (adapterIdStrings[i].Length == 6 && adapterIdStrings[i].All(char.IsDigit))
                {
                    // Six decimal digits are at most 999999, which always fits in a uint.
                    uint id = Convert.ToUInt32(adapterIdStrings[i], 10);
                    adapterIds.Add(id);
                }
            }

            return adapterIds;
        }

        /// <summary>
        /// Converts a string of comman seperated strings into a list of strings
        /// </summary>
        /// <param name="partNamesString">the original string derived from the Configurable Properties property "PartNamesString"</param>
        /// <returns>the list of part names</returns>
        public List<string> CreatePartNamesListFromPartNamesString(string partNamesString)
        {
            // Null or empty input yields an empty list.
            string[] partNamesStrings = new string[0];
            if (!string.IsNullOrEmpty(partNamesString))
            {
                // Tokens keep their surrounding spaces, and empty tokens survive; for example,
                // "A,,B" gives "A", "", "B". The default "Basic I2C" gives one entry.
                partNamesStrings = partNamesString.Split(',');
            }

            List<string> partNames = new List<string>();
            for (int i = 0, n = partNamesStrings.Length; i < n; i++)
            {
                partNames.Add(partNamesStrings[i]);
            }

            return partNames;
        }

        #endregion
        #region [Helper Methods]

        /// <summary>
        /// This function performs the validation of the operations of all four lists
        /// </summary>
        /// <param name="errors"></param>
        /// <param name="pre"></param>
        /// <param name="preSet2"></param>
        /// <param name="post"></param>
        /// <param name="postSet2"></param>
        /// <returns>true when any operation reported a validation error</returns>
        public bool ValidateOperations(ref Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors,
                                                IList<DataIO.Viper.DriverInterface.Driver.IRun> pre,
                                                IList<DataIO.Viper.DriverInterface.Driver.IRun> preSet2,
                                                IList<DataIO.Viper.DriverInterface.Driver.IRun> post,
                                                IList<DataIO.Viper.DriverInterface.Driver.IRun> postSet2)
        {
            // Every operation in all four lists is validated with no early exit, so errors
            // collects messages from all of them. The result is true if any Validate call returned
            // true.
            bool errorFound = false;

            int n = pre.Count;
            for (int i = 0; i < n; i++)
            {
                // Each Validate call appends to the shared errors collection.
                if (pre[i].Validate(errors)) errorFound = true;
            }

            n = preSet2.Count;
            for (int i = 0; i < n; i++)
            {
                if (preSet2[i].Validate(errors)) errorFound = true;
            }

            n = post.Count;
            for (int i = 0; i < n; i++)
            {
                if (post[i].Validate(errors)) errorFound = true;
            }

            n = postSet2.Count;
            for (int i = 0; i < n; i++)
            {
                if (postSet2[i].Validate(errors))
                    errorFound = true;
            }

            return errorFound;
        }

        /// <summary>
        /// This function implements a horizontal additive pass/fail check, based on the return code of the IOperation.Put() function
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="pre"></param>
        /// <param name="preSet2"></param>
        /// <param name="post"></param>
        /// <param name="postSet2"></param>
        /// <returns></returns>
        public string HandDownStringCommand(string cmd,
                                              IList<DataIO.Viper.DriverInterface.Driver.IRun> pre,
                                              IList<DataIO.Viper.DriverInterface.Driver.IRun> preSet2,
                                              IList<DataIO.Viper.DriverInterface.Driver.IRun> post,
                                              IList<DataIO.Viper.DriverInterface.Driver.IRun> postSet2)
        {
            // Aggregates replies across the lists in the order pre, preSet2, post, postSet2. Any
            // "ok" lifts the result from "unknown command" to "ok". The first "fail" wins, and any
            // other reply leaves the result unchanged.
            string result = "unknown command";

            int m = pre.Count();
            // The loop condition stops at the first "fail". For example, if pre replies "unknown
            // command" and then "ok", and the first post item replies "fail", the result is "fail"
            // and no later operation receives the command.
            for (int i = 0; (i < m) && (result != "fail"); i++)
            {
                string localResult = pre[i].Put(cmd);
                switch (localResult)
                {
                    case "ok":
                        // An "ok" never overwrites "fail", because the loop has already stopped
                        // once "fail" is set.
                        if (result == "unknown command") result = "ok";
                        break;
                    case "fail":
                        result = "fail";
                        break;
                }
            }

            // Each later loop also tests the result first, so a "fail" from an earlier list skips
            // all remaining lists.
            m = preSet2.Count();
            for (int i = 0; (i < m) && (result != "fail"); i++)
            {
                string localResult = preSet2[i].Put(cmd);
                switch (localResult)
                {
                    case "ok":
                        if (result == "unknown command") result = "ok";
                        break;
                    case "fail":
                        result = "fail";
                        break;
                }
            }

            m = post.Count();
            for (int i = 0; (i < m) && (result != "fail"); i++)
            {
                string localResult = post[i].Put(cmd);
                switch (localResult)
                {
                    case "ok":
                        if (result == "unknown command") result = "ok";
                        break;
                    case "fail":
                        result = "fail";
                        break;
                }
            }

            m = postSet2.Count();
            for (int i = 0; (i < m) && (result != "fail"); i++)
            {
                string localResult = postSet2[i].Put(cmd);
                switch (localResult)
                {
                    case "ok":
                        if (result == "unknown command") result = "ok";
                        break;
                    case "fail":
                        result = "fail";
                        break;
                }
            }

            // Returns one of "unknown command", "ok" or "fail"; the third appears only when some
            // operation replied "fail".
            return result;
        }

        /// <summary>
        /// This function creates a driverId incl. different parts of information of the algorithm version
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="version"></param>
        /// <param name="algoTversion"></param>
        /// <param name="algoFlavour"></param>
        /// <returns></returns>
        public ulong CalculateDriverId(uint deviceId, uint version, uint algoTversion, uint algoFlavour)
        {
            // Places deviceId at bit 40, version at bit 32, algoTversion at bit 20 and algoFlavour
            // at bit 8, using ulong arithmetic so no 32-bit overflow occurs. The fields stay
            // separate only while algoTversion and algoFlavour are below 4096 and version is below
            // 256.
            return deviceId * 0x10000000000UL + version * 0x100000000UL + algoTversion * 0x100000UL + algoFlavour * 0x100UL;
        }

        #endregion
    }
}
