using System;
using System.Text;
using DataIO.Logger;
using ViperExceptions;
using AlgoPhy;
using AlgoFoundation;


namespace AlgoObsariaS32K1
{
    public class S32K1Helper
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Debug line output (no-op).
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void WriteDebugLine(string format, params object[] args)
        {
            
        }

        /// <summary>
        /// Debug text and buffer output (no-op).
        /// </summary>
        /// <param name="format"></param>
        /// <param name="buffer"></param>
        /// <param name="args"></param>
        public static void WriteDebugTextAndBuffer(String format, byte[] buffer, params object[] args)
        {
        }

        /// <summary>
        /// Writes up to 128 bytes of the buffer into the log (debug)
        /// </summary>
        /// <param name="startText"></param>
        /// <param name="buffer"></param>
        /// <param name="headerFirst"></param>
        public static void WriteBufferToLogFile(string startText, byte[] buffer, bool headerFirst = false)
        {
            // With headerFirst, the first 4 bytes get their own line and the counter restarts.
            // Later lines hold 32 bytes each, so at most 132 bytes are logged; without it the
            // limit is 128.
            int i = 0;
            var sb = new StringBuilder();
            sb.Append(startText);
            if (buffer != null)
            {
                foreach (byte b in buffer)
                {
                    sb.Append(b.ToString("X2") + " ");
                    ++i;
                    if ((headerFirst) && (i == 4))
                    {
                        Logger.Info(sb.ToString());
                        sb = new StringBuilder();
                        headerFirst = false;
                        i = 0;
                    }
                    else if ((i % 32) == 0)
                    {
                        Logger.Info(sb.ToString());
                        sb = new StringBuilder();
                    }
                        
                    // Tested after the flush, so at 128 the last full 32-byte line is already
                    // logged.
                    if (i >= 128)
                        break;
                }
            }
            // Flushes a partial last line. With a null or empty buffer only startText is logged.
            if (sb.Length > 0) Logger.Info(sb.ToString());
        }

        /// <summary>
        /// Convert byte array to string.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public static string ConvertByteArrayToString(byte[] buffer, string prefix = "")
        {
            // A null buffer throws. For example, {0x0A, 0xFF} with prefix "0x" gives "0x0A0xFF".
            StringBuilder sb = new StringBuilder();
            foreach (byte b in buffer)
            {
                sb.Append($"{prefix}{b:X2}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Write a uint value (little endian) into a byte array
        /// </summary>
        /// <param name="uintValue"></param>
        /// <param name="byteArray"></param>
        /// <param name="offset"></param>
        public static byte[] ByteArrayFromUint(uint uintValue, ref byte[] byteArray, uint offset = 0)
        {
            // Throws before any byte is written. For example, 0x11223344 at offset 0 stores 44 33
            // 22 11, and the same array is returned.
            if (byteArray.Length < (offset + 4))
            {
                throw new ViperException(ErrorCodes.InsufficientMemoryAllocation,
                    "Result byte array too short for uint value.");
            }
            byteArray[offset] = (byte)(uintValue & 0xFF);
            byteArray[offset + 1] = (byte)((uintValue >> 8) & 0xFF);
            byteArray[offset + 2] = (byte)((uintValue >> 16) & 0xFF);
            byteArray[offset + 3] = (byte)((uintValue >> 24) & 0xFF);
            return byteArray;
        }
        /// <summary>
        /// Extract 4 bytes (little endian) from a byte array to an uint
        /// </summary>
        /// <param name="array"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static uint UintFromByteArray(byte[] array, uint offset)
        {
            // Inverse of ByteArrayFromUint. An offset closer than 4 bytes to the end throws
            // IndexOutOfRangeException.
            return array[offset] + ((uint)array[offset + 1] << 8) + ((uint)array[offset + 2] << 16) + ((uint)array[offset + 3] << 24);
        }

        /// <summary>
        /// Gets the subseries based on the SDID.
        /// </summary>
        /// <param name="sdId"></param>
        /// <returns>Found S32K1Subseries object.</returns>
        public static S32K1Subseries GetS32K1Subseries(uint sdId)
        {
            // Nibble values not declared in S32K1Subseries, such as 2, still cast without error.
            return ((S32K1Subseries)((sdId & S32K1Const.SDID_SUBSERIES_MASK) >> S32K1Const.SDID_SUBSERIES_SHIFT));
        }

        /// <summary>
        /// Gets the SDID revision.
        /// </summary>
        /// <param name="sdId"></param>
        /// <returns>Found revision value.</returns>
        public static byte GetS32K1Revision(uint sdId)
        {
            return ((byte)((sdId & S32K1Const.SDID_REVISION_MASK) >> S32K1Const.SDID_REVISION_SHIFT));
        }

        /// <summary>
        /// Gets the SDID feature status.
        /// </summary>
        /// <param name="sdId"></param>
        /// <param name="feature"></param>
        /// <returns>True or False</returns>
        public static bool GetS32K1FeatureStatus(uint sdId, S32K1Features feature)
        {
            // For example, SDID 0x04000080 with Security returns true.
            return ((sdId & (byte)feature) != 0);
        }

        /// <summary>
        /// Gets the EEE memory size.
        /// </summary>
        /// <param name="flashConfig1"></param>
        /// <returns>System initialization - EEE Memory Size.</returns>
        public static byte GetS32K1EeeSize(uint flashConfig1)
        {
            return ((byte)((flashConfig1 & S32K1Const.FCFG1_EEERAMSIZE_MASK) >> S32K1Const.FCFG1_EEERAMSIZE_SHIFT));
        }

        /// <summary>
        /// Gets the DE part size.
        /// </summary>
        /// <param name="flashConfig1"></param>
        /// <returns>System initialization - Data Flash Size.</returns>
        public static byte GetS32K1DePart(uint flashConfig1)
        {
            return ((byte)((flashConfig1 & S32K1Const.FCFG1_DEPART_MASK) >> S32K1Const.FCFG1_DEPART_SHIFT));
        }

        /// <summary>
        /// Gets the data from Flash.
        /// </summary>
        /// <param name="s32KPrm"></param>
        /// <param name="s32KData"></param>
        public static void GetFlexMemoryInfo(S32K1Params s32KPrm, AlgoS32K1Data s32KData)
        {
            uint flashConfig1 = 0;
            uint flashStatusReg = 0;

            // SWD_ReadMem returning true is handled as a failed read here.
            if (s32KPrm.AlgoSwdDesignS32K1.SWD_ReadMem(ref flashConfig1, S32K1Registers.SIM_FCFG1R_ADDR))
            {
                throw new ViperException(ErrorCodes.FileImportError,
                    $"DUT {s32KPrm.DutId} FCFG1 read failed.");
            }
            if (s32KPrm.AlgoSwdDesignS32K1.SWD_ReadMem(ref flashStatusReg, S32K1Registers.FTFC_FSTAT_ADDRESS))
            {
                throw new ViperException(ErrorCodes.FileImportError,
                    $"DUT {s32KPrm.DutId} FSTAT read failed.");
            }
            byte dePart = S32K1Helper.GetS32K1DePart(flashConfig1);
            uint dataFlashPartitionSize;

            // DePartSettings is null after construction and must be assigned before this call. A
            // DEPART code it does not list counts as the whole data flash area.
            if (!s32KPrm.DePartSettings.TryGetValue(dePart, out dataFlashPartitionSize))
            {
                dataFlashPartitionSize = s32KPrm.DataFlashArea.Size;
            }
            // Only a smaller partition sets EeePartitionSize; otherwise the value already in
            // s32KData is kept.
            if (dataFlashPartitionSize < s32KPrm.DataFlashArea.Size) {
                /* If data flash partition is smaller than the data flash area, the rest is used for EEE */
                s32KData.EeePartitionSize = s32KPrm.FlexRamSize;
            }
            s32KData.Fcfg1Value = flashConfig1;
            s32KData.DePart = dePart;
            s32KData.DataFlashPartitionSize = dataFlashPartitionSize;
            // For example, FSTAT 0x300 gives EeeReady and RamReady both true, while 0x100 gives
            // only EeeReady.
            s32KData.EeeReady = ((flashStatusReg >> S32K1Const.FSTAT32_EEERDY_SHIFT) & 1) == 1;
            s32KData.RamReady = ((flashStatusReg >> S32K1Const.FSTAT32_RAMRDY_SHIFT) & 1) == 1;
        }

    }


}
