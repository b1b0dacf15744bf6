/*
 * Reports whether verification passed and lists the invalid blocks as strings; the list may be
 * null.
 */
using System.Collections.Generic;

namespace BRIBERIX.Core.Models;

public class BlockchainVerificationResult
{
    public bool isValid { get; set; }
    public List<string>? invalidBlocks { get; set; }
}
