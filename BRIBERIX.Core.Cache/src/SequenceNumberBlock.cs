/*
 * Carries a block of sequence numbers as a Start and End pair.
 */
namespace BRIBERIX.Core.Cache
{
    public class SequenceNumberBlock
    {
        public int Start { get; set; }
        public int End { get; set; }
    }
}
