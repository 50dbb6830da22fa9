/*
 * Pads a byte sequence with a fill byte up to a given length; it never truncates, so longer input
 * passes through whole.
 */
using System.Collections.Generic;

namespace AlgoObsariaS32K1
{
    public static class S32K1Extensions
    {
        public static IEnumerable<byte> AppendPadding(this IEnumerable<byte> items, int totalCount, byte paddingItem)
        {
            int count = 0;
            foreach (var item in items)
            {
                yield return item;
                count++;
            }
            for (int i = count; i < totalCount; i++)
            {
                yield return paddingItem;
            }
        }
    }
}
