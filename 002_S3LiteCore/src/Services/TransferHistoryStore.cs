/*
 * Filters for the transfer list and kinds of transfer change events.
 */
namespace S3Lite.Core.Services;

public enum TransferFilterKind
{
    All, Active, Completed, Failed
}

public enum TransferChangeKind
{
    Added, Started, Progress, Completed, Cancelled, Failed, Retried, Cleared, Removed
}
