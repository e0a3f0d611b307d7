/*
 * Recognises image formats from their leading bytes and reads PNG and JPEG pixel sizes from
 * headers without decoding, rejecting either side above 4096.
 */
namespace ValheimGifPosters;

internal static class ImageFile
{
    internal const int MaxSide = 4096;

    internal static ImageKind Detect(byte[] data)
    {
        // GIF87a or GIF89a, then the PNG signature followed by a 13-byte IHDR chunk, then the
        // three-byte JPEG start; anything shorter or different is Unknown.
        if (data.Length >= 6 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F' && data[3] == '8' && (data[4] == '7' || data[4] == '9') && data[5] == 'a') return ImageKind.Gif;
        if (data.Length >= 24 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4e && data[3] == 0x47 && data[4] == 0x0d && data[5] == 0x0a && data[6] == 0x1a && data[7] == 0x0a && data[8] == 0 && data[9] == 0 && data[10] == 0 && data[11] == 13 && data[12] == 'I' && data[13] == 'H' && data[14] == 'D' && data[15] == 'R') return ImageKind.Png;
        if (data.Length >= 4 && data[0] == 0xff && data[1] == 0xd8 && data[2] == 0xff) return ImageKind.Jpeg;
        return ImageKind.Unknown;
    }

    /// <summary>
    /// PNG width and height are big-endian at bytes 16 and 20. JPEG is walked segment by segment
    /// from just after its start marker until a frame header; GIF and Unknown leave both zero, so
    /// they return false, as do sizes of zero or above 4096.
    /// </summary>
    internal static bool TryGetStaticSize(byte[] data, ImageKind kind, out int width, out int height)
    {
        width = height = 0;
        if (kind == ImageKind.Png)
        {
            if (data.Length < 24) return false;
            uint pngWidth = ReadU32(data, 16), pngHeight = ReadU32(data, 20);
            if (pngWidth > MaxSide || pngHeight > MaxSide) return false;
            width = (int)pngWidth;
            height = (int)pngHeight;
        }
        else if (kind == ImageKind.Jpeg)
        {
            int offset = 2;
            while (offset + 3 < data.Length)
            {
                // Every marker starts with 0xFF and may be padded with more 0xFF bytes; reaching
                // end of image or start of scan before a frame header means no size.
                if (data[offset++] != 0xff) return false;
                while (offset < data.Length && data[offset] == 0xff) offset++;
                if (offset >= data.Length) return false;
                int marker = data[offset++];
                if (marker == 0xd9 || marker == 0xda) return false;
                // These markers stand alone with no length field.
                if (marker == 0x01 || marker >= 0xd0 && marker <= 0xd7) continue;
                if (offset + 2 > data.Length) return false;
                // The big-endian length counts its own two bytes, so adding it to offset lands on
                // the next marker.
                int length = data[offset] << 8 | data[offset + 1];
                if (length < 2 || length > data.Length - offset) return false;
                // Frame headers, excluding C4, C8 and CC, which sit in this range but are not
                // frames; height and width follow a one-byte precision field.
                if (marker >= 0xc0 && marker <= 0xcf && marker != 0xc4 && marker != 0xc8 && marker != 0xcc)
                {
                    if (length < 7) return false;
                    height = data[offset + 3] << 8 | data[offset + 4];
                    width = data[offset + 5] << 8 | data[offset + 6];
                    break;
                }
                offset += length;
            }
        }
        return width > 0 && height > 0 && width <= MaxSide && height <= MaxSide;
    }

    private static uint ReadU32(byte[] data, int offset) => (uint)data[offset] << 24 | (uint)data[offset + 1] << 16 | (uint)data[offset + 2] << 8 | data[offset + 3];
}
