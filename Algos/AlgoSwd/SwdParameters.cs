/*
 * Serializable set of per-device SWD settings that AlgoSwd.Init fills and hands to its operations
 * as one shared object.
 */
using AlgoPhy;
using System;

namespace AlgoSwd
{
    [Serializable]
    public class SwdParameters
    {
        /// <summary>
        /// Each value set here equals its C# default, so object initializers need only set the
        /// values that differ.
        /// </summary>
        public SwdParameters()
        {
            IsDebug = false;
            DutId = 0;
            JobProcess = 0;
            IWDGon = false;
        }

        public bool IsDebug { get; set; }
        public int DutId { get; set; }
        public int JobProcess { get; set; }
        public bool IWDGon { get; set; }
        public uint ApSelectInitVal { get; set; }
        public uint ApCswInitValue { get; set; }
        public uint NvicBaseAddress { get; set; }
        public uint DwtBaseAddress { get; set; }

        /// <summary>
        /// FlashStartAddress, McuSckFrequencyInMhz, IoVoltage, AP_ID and DP_ID are not set by
        /// AlgoSwd.Init, so they keep their defaults there.
        /// </summary>
        public uint FlashStartAddress { get; set; }
        public uint McuId { get; set; }
        public uint McuFlashSize { get; set; }
        public uint McuSckFrequencyInMhz { get; set; }
        public VoltageLevels IoVoltage { get; set; }
        public uint AP_ID { get; set; }
        public uint DP_ID { get; set; }
    }
}
