/*
 * Describes one STM32 part driven over SWD. The constructor fills catalogue fields from fixed
 * values. Init, which runs afterwards, turns the string fields into adapter and part-name lists,
 * builds the SwdParameters and queues an ID check to run before region operations. The check
 * receives the same Parameters object, so both work from one set of settings.
 */
using System;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSwd
{
    public class AlgoSwd : BaseAlgo
    {
        public AlgoSwd()
        {
            FamilyFlag = DriverFamilyFlag.Swd;
            ReleaseStatus = DriverReleaseStatus.PreRelease;
            Name = "STM32F0xx support";
            DriverFeature = "Basic 25-July-2018 V 0.1.0 ";
            Keywords = "STM32L0xx Algo";
            AlgoTypeVersion = 0;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 32093;

            MemorySize = "64kByte";
            Manufacturer = ManufacturerList.Stm;
            DeviceMenuName = "STM32F051C8T";
            DevicePackage = "LQFP48";
            AdapterListString = "110000"; //enable SWDIO and SWCLK
            NumUserPages = 128;
            ChipId = new byte[] { 0 };
            IoVoltageLevels = VoltageLevels._3V;
            PartNamesString = "STM32F051C8T";

            // Derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so those must be
            // assigned above first; changing any of them changes the ID.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // Lists the same five pins that GetRealPinName labels, so keep the two in step when a
            // pin is added.
            PinResourceFilter = new[]
            {
                "EX1&SKIP",
                "EX5",
                "EX6&SKIP",
                "EX9&SKIP",
                "EX17&SKIP"
            };
            AlgoVersioning = new AlgoVersioning("MB_3_V02");
        }

        /// <summary>
        /// Maps a pin name to a label that shows its role; any name outside the five cases, null
        /// included, comes back unchanged.
        /// </summary>
        public override string GetRealPinName(string inPin)
        {
            var tempPin = inPin;
            switch (inPin)
            {
                case "EX1":
                    tempPin = "EX1 - balance pin";
                    break;
                case "EX5":
                    tempPin = "EX5 - Reset";
                    break;
                case "EX6":
                    tempPin = "EX6 - Boot1";
                    break;
                case "EX9":
                    tempPin = "EX9 - SWDIO";
                    break;
                case "EX17":
                    tempPin = "EX17 - SWCLK";
                    break;
            }
            return tempPin;
        }

        public SwdParameters Parameters { get; set; }

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // ApCswInitValue has bit 0x40 set, which is SwdRegisterBits.SWD_AP_CSW_DEVENABLE;
            // McuFlashSize 64 matches MemorySize "64kByte".
            Parameters = new SwdParameters
            {
                DutId = DutId,
                ApSelectInitVal = 0x00000000,
                ApCswInitValue = 0x03000040,
                NvicBaseAddress = 0xE000E000,
                DwtBaseAddress = 0xE0001000,
                McuId = 0x448,
                McuFlashSize = 64
            };
            PreRegionOperations.Add(new AlgoSwdIdCheck(FpgaApi, Parameters));
        }
    }
}
