/*
 * Represents one listing entry, either a file or a folder, and derives display text from it. It
 * gives the size through FileSizeFormatter, the last-modified time in local time, a lowercase
 * extension, and an icon category chosen from that extension. Folders short-circuit each of these
 * to "--" or "folder".
 */
using S3Lite.Core.Utils;

namespace S3Lite.Core.Models;

public class S3ObjectItem
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsFolder { get; set; }
    public long Size { get; set; }
    public DateTime? LastModified { get; set; }
    public string? ETag { get; set; }

    public string FormattedSize => IsFolder ? "--" : FileSizeFormatter.Format(Size);
    public string FormattedLastModified => LastModified?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "--";

    public string FileExtension
    {
        get
        {
            if (IsFolder) return "folder";
            var dotIndex = Name.LastIndexOf('.');
            // Only the text after the last dot counts. For example, "backup.TAR.GZ" gives "gz",
            // and a name with no dot such as "README" gives "file".
            return dotIndex < 0 ? "file" : Name[(dotIndex + 1)..].ToLowerInvariant();
        }
    }

    public string IconKind => GetIconKind();

    private string GetIconKind()
    {
        if (IsFolder) return "folder";
        // The extension arrives already lowercased, so "Photo.JPG" matches "jpg" and yields
        // "image". Anything not listed, including the "file" placeholder, falls back to "file".
        return FileExtension switch
        {
            "png" or "jpg" or "gif" or "bmp" or "svg" or "ico" or "jpeg" or "webp" => "image",
            "mp4" or "wmv" or "avi" or "mkv" or "mov" or "flv" or "webm" => "video",
            "mp3" or "wav" or "aac" or "ogg" or "m4a" or "flac" => "audio",
            "cpp" or "xml" or "yml" or "php" or "sql" or "css" or "java" or "json" or "yaml" or "html"
                or "cs" or "py" or "js" or "ts" or "go" or "rs" or "rb" or "sh" or "c" => "code",
            "doc" or "txt" or "pdf" or "odt" or "rtf" or "docx" or "md" => "document",
            "zip" or "rar" or "tar" or "bz2" or "gz" or "7z" or "xz" => "archive",
            _ => "file"
        };
    }
}
