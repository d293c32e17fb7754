using System.Globalization;

namespace S3Lite.Core.Update;

/// <summary>三段式版本号（主.次.修订，如 "1.3.2"），按主、次、修订依次比较。</summary>
public readonly record struct VersionTriple(int Major, int Minor, int Patch) : IComparable<VersionTriple>
{
    /// <summary>只接受三段非负整数，如 "1.3.2"；其他形式返回 false。</summary>
    public static bool TryParse(string? text, out VersionTriple version)
    {
        version = default;
        var parts = text?.Trim().Split('.');
        if (parts is not { Length: 3 }) return false;

        var numbers = new int[3];
        for (var i = 0; i < 3; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
        }

        version = new VersionTriple(numbers[0], numbers[1], numbers[2]);
        return true;
    }

    public static VersionTriple Parse(string text)
        => TryParse(text, out var version) ? version : throw new FormatException($"无效的版本号: {text}");

    public string ToDisplay() => $"{Major}.{Minor}.{Patch}";

    public int CompareTo(VersionTriple other)
    {
        var c = Major.CompareTo(other.Major);
        if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);
        return c != 0 ? c : Patch.CompareTo(other.Patch);
    }

    public static bool operator >(VersionTriple a, VersionTriple b) => a.CompareTo(b) > 0;
    public static bool operator <(VersionTriple a, VersionTriple b) => a.CompareTo(b) < 0;
    public static bool operator >=(VersionTriple a, VersionTriple b) => a.CompareTo(b) >= 0;
    public static bool operator <=(VersionTriple a, VersionTriple b) => a.CompareTo(b) <= 0;
}
