/*
 * Supplies the raw application image that MicroBlazeHandler.LoadByteCode reads and writes.
 */
namespace AlgoBase
{
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }
}
