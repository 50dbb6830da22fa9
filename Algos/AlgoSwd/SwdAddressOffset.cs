/*
 * Register offsets from a base address; with AlgoSwd's NVIC base 0xE000E000, CPUID sits at
 * 0xE000ED00 and DHCSR at 0xE000EDF0.
 */
namespace AlgoSwd
{
    public class SwdAddressOffset
    {
        public static uint CPUID_ADDR_OFFSET => 0xD00;
        public static uint AIRCR_ADDR_OFFSET => 0xD0C;
        public static uint DHCSR_ADDR_OFFSET => 0xDF0;
        public static uint DCRSR_ADDR_OFFSET => 0xDF4;
        public static uint DCRDR_ADDR_OFFSET => 0xDF8;
        public static uint DEMCR_ADDR_OFFSET => 0xDFC;
    }
}
