/*
 * Declares one call that returns a SequenceNumberBlock for the given agentHash string.
 */
namespace BRIBERIX.Core.Cache
{
    public interface ISqlTicketRepository
    {
        SequenceNumberBlock RequestSequenceBlock(string agentHash);
    }
}
