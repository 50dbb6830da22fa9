/*
 * Holds per-device state for the S32K1 algorithm: values read from the chip, partition sizes and
 * readiness flags. Init stores the owning AlgoS32K1 in Ref, clears the device values through Reset
 * and then sets IsInitialized. Reset can be called again later; it leaves Ref and IsInitialized
 * untouched.
 */
namespace AlgoObsariaS32K1
{
    public class AlgoS32K1Data
    {
        public bool IsInitialized { get; set; }
        public bool DeviceErased { get; set; }
        public byte[] UniqueDeviceId { get; set; }
        public uint SystemDeviceId { get; set; }
        public uint Fcfg1Value { get; set; }
        public byte EeeSize { get; set; }
        public byte DePart { get; set; }
        public uint EeePartitionSize { get; set; }
        public uint DataFlashPartitionSize { get; set; }

        public bool RamReady { get; set; }
        public bool EeeReady { get; set; }
        
        public AlgoS32K1 Ref;

        public AlgoS32K1Data()
        {
            IsInitialized = false;
            Ref = null;
        }

        public void Init(AlgoS32K1 classRef)
        {
            Ref = classRef;
            Reset();

            IsInitialized = true;
        }

        public void Reset()
        {
            DeviceErased = false;
            UniqueDeviceId = null;
            SystemDeviceId = 0;
            Fcfg1Value = 0;
            EeeSize = 0;
            DePart = 0;
            EeePartitionSize = 0;
            DataFlashPartitionSize = 0;
            RamReady = true; //True, because function returns nothing if failed
            EeeReady = false; //Because EEE is disabled by default. 
        }
    }
}
