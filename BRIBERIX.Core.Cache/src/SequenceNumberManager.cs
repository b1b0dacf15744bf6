using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace BRIBERIX.Core.Cache
{
    /// <summary>
    /// Manages sequence numbers by obtaining a block of numbers from the server and handling their assignment.
    /// </summary>
    public class SequenceNumberManager
    {
        /// <summary>
        /// Next number to hand out; after the last number of a block is issued it is one past
        /// _maxSeqNum, which is how an exhausted block is detected.
        /// </summary>
        private int _currentSeqNum;
        /// <summary>
        /// Inclusive upper bound of the current block.
        /// </summary>
        private int _maxSeqNum;
        private readonly ISqlTicketRepository _ticketRepository;
        private readonly string _agentIdHash;
        private readonly FileCacheService _cache;
        private const string SequenceKey = "_sequence_block";
        private const string CurrentSeqKey = "_current_sequence";

        /// <summary>
        /// Initializes a new instance of the <see cref="SequenceNumberManager"/> class.
        /// </summary>
        /// <param name="ticketRepository">The ticket repository to request sequence numbers from the server.</param>
        /// <param name="agentIdHash">The agent identifier hash.</param>
        public SequenceNumberManager(ISqlTicketRepository ticketRepository, string agentIdHash)
        {
            _cache = new FileCacheService(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIBERIX.Core.Cache"), null, true);
            _ticketRepository = ticketRepository;
            _agentIdHash = agentIdHash;
            LoadCurrentSequence();
        }

        /// <summary>
        /// Resumes from the cached block and position so a restart does not reuse numbers already
        /// issued; only when no block is cached is a new one requested from the server.
        /// </summary>
        private void LoadCurrentSequence()
        {
            var seqNumBlock = _cache.Get<SequenceNumberBlock>(_agentIdHash + SequenceKey);
            var currentSeqNum = _cache.Get<int?>(_agentIdHash + CurrentSeqKey);

            if (seqNumBlock != null)
            {
                // With no saved position, the block is taken as untouched and numbering starts at
                // its first value.
                _currentSeqNum = currentSeqNum ?? seqNumBlock.Start;
                _maxSeqNum = seqNumBlock.End;
            }
            else
            {
                RequestSequenceRangeFromServer();
            }
        }

        /// <summary>
        /// Retrieves the sequence number block.
        /// </summary>
        /// <returns>The sequence number block containing the start and end of the block.</returns>
        public SequenceBlock GetBlock()
        {
            return new SequenceBlock
            {
                Start = _currentSeqNum,
                End = _maxSeqNum
            };
        }

        /// <summary>
        /// Requests a new range of sequence numbers from the server.
        /// </summary>
        private void RequestSequenceRangeFromServer()
        {
            try
            {
                var seqNumBlock = _ticketRepository.RequestSequenceBlock(_agentIdHash);
                if (seqNumBlock != null)
                {
                    _currentSeqNum = seqNumBlock.Start;
                    _maxSeqNum = seqNumBlock.End;
                    // Both entries get the same three-hour lifetime; once they lapse, the next
                    // start asks the server for a block instead of resuming.
                    _cache.Set(_agentIdHash + SequenceKey, seqNumBlock, TimeSpan.FromHours(3));
                    _cache.Set(_agentIdHash + CurrentSeqKey, _currentSeqNum, TimeSpan.FromHours(3));
                }
                else
                {
                    throw new Exception("Unable to request sequence number block from the server.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the null case above, reaches callers wrapped in this
                // exception.
                throw new Exception("Error requesting sequence number block from the server.", ex);
            }
        }

        /// <summary>
        /// Retrieves the next sequence number from the current block, requesting a new block if necessary.
        /// </summary>
        /// <returns>The next sequence number.</returns>
        public int GetNextSequenceNumber()
        {
            // The block is inclusive, so for 101..200 the value 200 is still issued and only 201
            // triggers a new request.
            if (_currentSeqNum > _maxSeqNum)
            {
                RequestSequenceRangeFromServer();
                if (_currentSeqNum > _maxSeqNum)
                {
                    throw new Exception("Failed to retrieve a valid sequence number block from the server.");
                }
            }

            // Post-increment returns the current value and advances; the advanced value is saved
            // so the next start resumes after the number just returned.
            var nextSeqNum = _currentSeqNum++;
            _cache.Set(_agentIdHash + CurrentSeqKey, _currentSeqNum, TimeSpan.FromHours(3));
            return nextSeqNum;
        }

        /// <summary>
        /// Gives away the next sequence number.
        /// </summary>
        /// <returns>The sequence number that was given away.</returns>
        public int GiveAwayASequenceNumber()
        {
            // Consumes a number exactly like GetNextSequenceNumber, so the number is not handed
            // out again.
            return GetNextSequenceNumber();
        }

        /// <summary>
        /// Represents a block of sequence numbers.
        /// </summary>
        public class SequenceBlock
        {
            public int Start { get; set; }
            public int End { get; set; }
        }
    }
}
