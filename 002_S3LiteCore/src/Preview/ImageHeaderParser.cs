namespace S3Lite.Core.Preview;

/// <summary>
/// 解析 PNG/JPEG/GIF 头部获取原始宽高。
/// </summary>
public static class ImageHeaderParser
{
    /// <summary>
    /// 从字节数据中解析图片的宽度和高度，无法识别时返回 (null, null)。
    /// </summary>
    public static (int? Width, int? Height) ParseSize(string extension, byte[] data)
    {
        // Below 24 bytes the PNG height field at offsets 20-23 would be out of range, so every
        // format needs at least this much.
        if (data == null || data.Length < 24)
            return (null, null);

        // Malformed headers can still index past the buffer, for example a JPEG with a marker near
        // the end, and any such failure falls through to the (null, null) result.
        try
        {
            // PNG: signature 8 bytes + IHDR length(4)+type(4), width at 16, height at 20 (big-endian)
            if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                int w = ReadInt(data, 16);
                int h = ReadInt(data, 20);
                return (w, h);
            }

            // GIF: signature 6 bytes ("GIF8x"), width at 6, height at 8 (little-endian)
            if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46)
            {
                int w = data[6] | (data[7] << 8);
                int h = data[8] | (data[9] << 8);
                return (w, h);
            }

            // JPEG: signature FF D8, scan markers for SOF0-SOF15 (FF C0-FF CF except FF C4/FF C8/FF CC)
            if (data[0] == 0xFF && data[1] == 0xD8)
            {
                return ParseJpegSize(data);
            }
        }
        catch { }

        return (null, null);
    }

    private static int ReadInt(byte[] data, int offset)
    {
        // Reads 4 bytes big-endian. A value with the top bit set comes back negative, because the
        // result is a signed int.
        return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    private static (int? Width, int? Height) ParseJpegSize(byte[] data)
    {
        // Starts after the FF D8 start-of-image marker.
        int i = 2;
        // The SOF read touches data[i + 8], so the loop stops while 9 bytes past i are still
        // available.
        while (i + 9 < data.Length)
        {
            if (data[i] != 0xFF)
            {
                // Skips fill or stray bytes until the next 0xFF marker prefix.
                i++;
                continue;
            }

            byte marker = data[i + 1];
            if (marker >= 0xC0 && marker <= 0xCF
                && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                // SOF layout after the marker is length(2), precision(1), height(2), width(2), all
                // big-endian.
                int height = (data[i + 5] << 8) | data[i + 6];
                int width = (data[i + 7] << 8) | data[i + 8];
                return (width, height);
            }

            // The segment length counts its own two bytes, so the next marker is at i + 2 +
            // segLen. A value below 2 would stop the loop from advancing.
            int segLen = (data[i + 2] << 8) | data[i + 3];
            if (segLen < 2) return (null, null);
            i += 2 + segLen;
        }
        return (null, null);
    }
}
