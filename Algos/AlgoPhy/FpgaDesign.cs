using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using DataIO.Logger;
using DataIO.Viper.DriverInterface;
using System.IO.Compression;
using Mono.Unix;

namespace AlgoPhy
{
    public class Seq_FrameData
    {
        public uint DataIn;
        public uint CtrlIn;

        // Compare Data
        public uint CompData;

        // Compare Mask
        public uint CompMask;

        // Shift Length
        public uint ShiftLength;

        // Bi-directional Signal Configuration
        public bool bTristateClk;
        public bool bTristateDataIn;
        public bool bTristateCtrlIn;

        // Disable Clock
        public bool bDisableClk;

        // GPIO Expander Operation Type
        public uint OperationType;     //  0-GPIO_ANALOG_TEST, 1-GPIO_SDET_TEST,   2-GPIO_OPC_TEST,    3-GPIO_POWER_UP,    4-GPIO_POWER_DOWN,  
                                            //  5-GPIO_GENERAL,     6-GPIO_ASYNC_RESET ,7-GPIO_SMBUS_TEST,  8-GPIO_SMBUS_DET    9-GPIO_SMBUS_OPC
    }

    public class MbApiResponseData
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; }
        public byte[] ResponseData { get; set; }
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; }
    }

	/// <summary>
	/// As a MarshalByRefObject, it is used by reference across application domain boundaries rather
	/// than copied.
	/// </summary>
	public class FpgaDesign : MarshalByRefObject, IDutFpga, IDutDeviceInSocketTests
	{
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private List<IPinResource> _interposerPinResources;
        public int DutId { get; set; }
        protected IHardwareControl Control;
        protected IDut Dut;

        public Stream FpgaBitStream
        {
            get
            {
                return null;
            }
        }

        public List<IPinResource> InterposerPinResources
        {
            get
            {
                // Created on first access, so the getter never returns null.
                return _interposerPinResources ?? (_interposerPinResources = new List<IPinResource>());
            }
        }

        public string[] PinResourceFilter { get; protected set; }

        public IAlgoFpgaApi FpgaApi { get; protected set; }

        /// <summary>
        /// No dedicated control hardware is constructed for this design.
        /// </summary>
        /// <param name="controlHardware">This is the standard control harwdare for the system.</param>
        public IHardwareControl ConstructHardwareControl(IHardware controlHardware)
        {
            return null;
        }

        /// <summary>
        /// This is called to initialize the DUT and communication channel.
        /// </summary>
        /// <param name="dutHardware">This is the standard hardware object which gives access to the FPGA registers.</param>
        /// <param name="control"> The standard control object for how to control the DUT.  It has methods to power up, power supplies, read and write pins.</param>
        /// <param name="dut">This is the methods that can be accessed with a supporting Dut object</param>
        /// <param name="dutData">This is the methods to read and write data with a DUT.</param>
        public virtual void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData)
        {
            // Keeps an API already assigned, for example by a derived class, and creates
            // VhdlI2CApi only when none exists. That constructor runs the register and BRAM
            // self-tests.
            if (FpgaApi == null)
            {
                FpgaApi = new VhdlI2CApi(dutHardware, control, dut, dutData);
            }

            Dut = dut;
            Control = control;
            DutId = dut.Id;
        }

	    public virtual string GetRealPinName(string inPin)
        {
            return inPin;
        }

        public virtual bool DoContinuityTest()
        {
            List<IPinResource> PinsToContinuityTest;

            // A null or empty filter tests every pin resource of the control object.
            if (PinResourceFilter == null || PinResourceFilter.Length == 0)
            {
                PinsToContinuityTest = Control.PinResources;
            }
            else
            {
                PinsToContinuityTest = new List<IPinResource>();
                foreach (var pin in PinResourceFilter)
                {
                    // pin could be in format eg "DRIVE_OUT&16G"
                    string[] split = pin.Split('&');
                    // An entry containing '&' must have SKIP in its second part or the test
                    // aborts, and such entries are never tested. Names not found among the pin
                    // resources are left out without notice.
                    if (split.Length > 1)
                    {
                        if (!split[1].Contains("SKIP"))
                            throw new ViperExceptions.ViperException(ErrorCodes.PinResourceIndexOutOfRange, $"Pin '{pin}' not found");
                    }
                    else if (Control.PinResources.Any(x => x.PinName == split[0]))
                    {
                        PinsToContinuityTest.Add(Control.PinResources.Find(x => (x.PinName == split[0])));
                    }
                }
            }


            // perform continuity test with the pin resources in the list.
            List<IPinResource> pinsFailed = Control.DutContinuityCheck(Dut, PinsToContinuityTest);
            // Returns true on failure. Any failing pin sets the DUT display to InsertionFailed and
            // is logged under its real name.
            if (pinsFailed.Count > 0)
            {
                StringBuilder strBld = new StringBuilder();
                Control.SetDutDisplay(Dut, DutState.InsertionFailed);
                strBld.AppendLine(string.Format("DUT {0} Continuity FAIL, on following pins:", Dut.Id));
                foreach (IPinResource pin in pinsFailed)
                {
                    strBld.AppendLine(string.Format("    DUT {0}:{1}", Dut.Id, GetRealPinName(pin.PinName)));
                }
                Logger.Info(strBld.ToString());
                return true;
            }
            return false;
        }

        public virtual bool DoEmptySocketTest()
        {
            return Control.IsDutEmpty(Dut);
        }
    }
}
