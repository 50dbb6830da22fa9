using AlgoFoundation;
using DataIO.Logger;
using System;
namespace AlgoBase
{
    /// <summary>
    /// Static helpers that put MicroBlaze byte code into FPGA memory and confirm that the code is
    /// running.
    /// </summary>
    public class MicroBlazeHandler
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public static void LoadByteCode(IMicroBlaze microBlaze, AlgoPhy.IAlgoFpgaApi api)
        {
            byte[] mbAppBytes = microBlaze.GetByteCode();
            byte[] exec_info = new byte[64];
            // The image must hold at least 112 bytes (offset 48 plus 64). Otherwise Array.Copy
            // throws before reset is touched.
            Array.Copy(mbAppBytes, 48, exec_info, 0, 64);

            // Reset stays asserted while memory is written and is released only after a write
            // succeeds. An unknown start code throws with reset still asserted.
            api.MBControl(AlgoPhy.MBControlE.Reset, true);
            // The first four bytes, read in machine byte order, choose the target memory. Only the
            // two start codes below are accepted.
            UInt32 startCode = BitConverter.ToUInt32(mbAppBytes, 0);
            if (startCode == 0xB0000000)
            {
                // NonVolatile: internal BRAM.
                api.MBWriteMemory(mbAppBytes, 0, true);
            }
            else if (startCode == 0xB0003E00)
            {
                // Volatile: DRAM
                if (!(api is AlgoPhy.IAlgoFpgaMB3_V03))
                {
                    throw new ArgumentException("LoadByteCode: api IAlgoFpgaMB3_V03 required");
                }
                ((AlgoPhy.IAlgoFpgaMB3_V03)api).MBWriteDRAM(mbAppBytes, 0);
            }

            else
            {
                throw new ViperExceptions.ViperException(ErrorCodes.AdaptorNotMatching, "unknown Microblaze-App Start-code");
            }

            api.MBControl(AlgoPhy.MBControlE.Reset, false);
            System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Use this method, if required, to
        ///   a) checks the execution of the Microblaze (or loads and starts it) 
        ///   b) loads the default constants
        /// </summary>
        /// <param name="addressData"></param>
        /// <param name="addressStatus"></param>
        /// <param name="addressCommand"></param>
        /// <param name="api"></param>
        public static void HandshakeWithMbCodeAtStartup(uint addressData, uint addressStatus, uint addressCommand, AlgoPhy.IAlgoFpgaApi api)
        {
            // The handshake has three stages: wait for the ready status, write 15 and expect the
            // acknowledge status, then write 0 and expect status 0. Each stage polls at most 10
            // times with no delay between reads. Any stage that misses throws AdaptorNotMatching.
            uint mbStatus = api.MBReadMemory(addressData, false);           // dummy MB read, needed for MB initialization
            // This is a read count, not a time, so the total wait depends only on read latency.
            uint accessInterval = 10;        // number of MB-read attempts until MB-execution has to be initialized

            // search for correct status for the next x-times
            for (int i = 0; i < accessInterval; i++)
            {
                mbStatus = api.MBReadMemory(addressStatus, false);
                if (mbStatus == 0x120055AAu)
                {
                    break;
                }
            }

            // check code
            if (mbStatus != 0x120055AAu)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.AdaptorNotMatching, " MB - ByteCode did not start up. ");
            }

            // search for changed status for the next x-times
            api.MBWriteMemory(15u, addressCommand, false);
            for (int i = 0; i < accessInterval; i++)
            {
                mbStatus = api.MBReadMemory(addressStatus, false);
                if (mbStatus == 0x6700AA55u)
                {
                    break;
                }
            }

            // check for changed status
            if (mbStatus != 0x6700AA55u)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.AdaptorNotMatching, " MB - ByteCode did not react to first initial handshake. ");
            }

            // search for back-changed status for the next x-times
            api.MBWriteMemory(0u, addressCommand, false);
            for (int i = 0; i < accessInterval; i++)
            {
                mbStatus = api.MBReadMemory(addressStatus, false);
                if (mbStatus == 0u)
                {
                    break;
                }
            }

            // check for second (back-)changed status
            if (mbStatus != 0u)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.AdaptorNotMatching, " MB - ByteCode did not react to second initial handshake. ");
            }
        }
    }
}
