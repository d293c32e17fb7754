/*
 * Byte counts for one transfer: the amount moved so far and the total.
 */
namespace S3Lite.Core.Models;

public class TransferProgress
{
    public long TransferredBytes { get; set; }
    public long TotalBytes { get; set; }
}
