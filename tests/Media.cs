using StbImageWriteSharp;

namespace ValheimGifPosters.Tests;

/// <summary>Small PNG, JPEG, GIF and MP4 files made for the tests.</summary>
internal static class Media
{
    /// <summary>Red, green, blue, white; the local table is yellow, cyan, magenta, black.</summary>
    internal static readonly byte[] Palette = [255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255];
    internal static readonly byte[] LocalPalette = [255, 255, 0, 0, 255, 255, 255, 0, 255, 0, 0, 0];

    internal static byte[] Png(int width, int height) => Write(width, height, (writer, pixels, s) => writer.WritePng(pixels, width, height, ColorComponents.RedGreenBlueAlpha, s));

    internal static byte[] Jpeg(int width, int height) => Write(width, height, (writer, pixels, s) => writer.WriteJpg(pixels, width, height, ColorComponents.RedGreenBlueAlpha, s, 90));

    private static byte[] Write(int width, int height, Action<ImageWriter, byte[], Stream> write)
    {
        byte[] pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i % 4 == 3 ? 255 : i * 7);
        using MemoryStream file = new();
        write(new ImageWriter(), pixels, file);
        return file.ToArray();
    }

    /// <summary>An MP4 holding only what a player needs for the size: moov, trak and tkhd.</summary>
    internal static byte[] Mp4(uint width, uint height)
    {
        byte[] tkhd = [.. Box("tkhd", 92), .. new byte[76], .. BigEndian(width << 16), .. BigEndian(height << 16)];
        byte[] trak = [.. Box("trak", 8 + tkhd.Length), .. tkhd];
        return [.. Box("ftyp", 16), .. "isom"u8, 0, 0, 0, 0, .. Box("moov", 8 + trak.Length), .. trak];
    }

    private static byte[] Box(string type, int size) => [.. BigEndian((uint)size), .. System.Text.Encoding.ASCII.GetBytes(type)];
    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    internal sealed record Frame(byte[] Indices, int DelayCs = 10, int Disposal = 0, int Transparent = -1, bool Interlaced = false, bool Local = false, int Left = 0, int Top = 0, int Width = 0, int Height = 0);

    /// <summary>A GIF with a four-colour global table; each frame covers the canvas unless sized.</summary>
    internal static byte[] Gif(int width, int height, params Frame[] frames)
    {
        List<byte> gif = [.. "GIF89a"u8, (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0x81, 0, 0, .. Palette];
        foreach (Frame f in frames)
        {
            int w = f.Width == 0 ? width : f.Width, h = f.Height == 0 ? height : f.Height;
            gif.AddRange([0x21, 0xF9, 4, (byte)(f.Disposal << 2 | (f.Transparent >= 0 ? 1 : 0)), (byte)f.DelayCs, (byte)(f.DelayCs >> 8), (byte)Math.Max(0, f.Transparent), 0]);
            gif.AddRange([0x2C, (byte)f.Left, 0, (byte)f.Top, 0, (byte)w, 0, (byte)h, 0, (byte)((f.Interlaced ? 0x40 : 0) | (f.Local ? 0x81 : 0))]);
            if (f.Local) gif.AddRange(LocalPalette);
            IEnumerable<int> rows = f.Interlaced ? new[] { (0, 8), (4, 8), (2, 4), (1, 2) }.SelectMany(p => Enumerable.Range(0, h).Where(y => y >= p.Item1 && (y - p.Item1) % p.Item2 == 0)) : Enumerable.Range(0, h);
            gif.Add(2);
            gif.AddRange(SubBlocks(Lzw(rows.SelectMany(y => f.Indices.Skip(y * w).Take(w)).ToArray())));
        }
        gif.Add(0x3B);
        return gif.ToArray();
    }

    /// <summary>Three-bit codes: a clear code before every two pixels keeps the code width fixed.</summary>
    internal static byte[] Lzw(byte[] indices)
    {
        List<int> codes = [];
        for (int i = 0; i < indices.Length; i += 2) codes.AddRange([4, .. indices.Skip(i).Take(2).Select(b => (int)b)]);
        codes.Add(5);
        List<byte> packed = [];
        int bits = 0, count = 0;
        foreach (int code in codes)
        {
            bits |= code << count;
            for (count += 3; count >= 8; count -= 8, bits >>= 8) packed.Add((byte)bits);
        }
        if (count > 0) packed.Add((byte)bits);
        return packed.ToArray();
    }

    internal static byte[] SubBlocks(byte[] data) =>
        [.. data.Chunk(255).SelectMany(chunk => (byte[])[(byte)chunk.Length, .. chunk]), 0];
}
