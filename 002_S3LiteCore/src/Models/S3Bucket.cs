/*
 * Holds a bucket name and an optional creation date, shown in local time or as "--".
 */
namespace S3Lite.Core.Models;

public class S3Bucket
{
    public string Name { get; set; } = string.Empty;
    public DateTime? CreationDate { get; set; }

    public string FormattedCreationDate => CreationDate?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "--";
}
