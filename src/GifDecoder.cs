/*
 * Parses a GIF87a or GIF89a byte array held in memory and yields full-canvas RGBA frames one at a
 * time. The constructor reads the header, logical screen size and global palette, and records
 * where the blocks begin so Rewind can restart from there. ReadNextFrame walks the blocks,
 * applying graphic control settings to the next image, LZW-decoding its indices and drawing them
 * onto a persistent canvas. It applies the previous frame's disposal just before drawing the next
 * one. Calls on one instance share mutable state, so they must run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValheimGifPosters
{
    internal sealed class GifDecoder
    {
        /// <summary>
        /// Also bounds the canvas at 512 * 512 * 4 = 1,048,576 bytes.
        /// </summary>
        private const int MaxSide = 512;
        private readonly Reader _reader;
        private readonly Rgb[] _globalPalette;
        private readonly byte[] _canvas;
        private readonly int _firstBlockOffset;
        private int _delay = 100;
        /// <summary>
        /// -1 means no transparent index, because palette indices are always 0 to 255.
        /// </summary>
        private int _transparent = -1;
        /// <summary>
        /// Disposal from the latest graphic control block, for the frame about to be drawn. The
        /// _previous fields hold the disposal and rectangle of the frame already returned.
        /// </summary>
        private int _disposal;
        private int _previousDisposal;
        private int _previousX, _previousY, _previousW, _previousH;
        /// <summary>
        /// Copy of the canvas taken before a disposal-3 frame is drawn, used to restore it.
        /// </summary>
        private byte[] _previousSnapshot;
        /// <summary>
        /// Set at the trailer. ReadNextFrame then returns null until Rewind.
        /// </summary>
        private bool _ended;
        private int _framesRead;

        internal int Width { get; }
        internal int Height { get; }
        internal long EstimatedBytes { get; }
        internal int FramesRead => _framesRead;

        internal GifDecoder(byte[] bytes)
        {
            _reader = new Reader(bytes);
            string header = _reader.ReadAscii(6);
            if (header != "GIF87a" && header != "GIF89a")
                throw new InvalidDataException("Not a GIF file.");

            Width = _reader.ReadU16();
            Height = _reader.ReadU16();
            if (Width < 1 || Height < 1 || Width > MaxSide || Height > MaxSide)
                throw new InvalidDataException("GIF dimensions exceed 512 x 512.");

            int packed = _reader.ReadByte();
            _reader.ReadByte(); // Background color index is unused.
            _reader.ReadByte(); // Pixel aspect ratio is ignored.
            // Bit 7 flags a global table, whose size is 2^(low three bits + 1); low bits 7 give
            // 256 entries.
            _globalPalette = (packed & 0x80) != 0 ? ReadPalette(_reader, 1 << ((packed & 7) + 1)) : null;
            _canvas = new byte[checked(Width * Height * 4)];
            // First byte after the global palette; Rewind jumps back here.
            _firstBlockOffset = _reader.Position;
            // File size, plus five canvas-sized buffers, plus one byte per pixel. For 200 x 100
            // with a 50,000-byte file: 50,000 + 400,000 + 20,000 = 470,000.
            EstimatedBytes = bytes.Length + _canvas.Length * 5L + Width * Height;
        }

        internal GifFrame ReadNextFrame()
        {
            if (_ended)
                return null;
            while (true)
            {
                // 0x3B is the trailer, 0x21 an extension and 0x2C an image descriptor.
                int introducer = _reader.ReadByte();
                if (introducer == 0x3B)
                {
                    _ended = true;
                    // A trailer before any image is an error rather than an empty animation.
                    if (_framesRead == 0)
                        throw new InvalidDataException("GIF contains no frames.");
                    return null;
                }
                if (introducer == 0x21)
                {
                    int label = _reader.ReadByte();
                    if (label == 0xF9)
                    {
                        if (_reader.ReadByte() != 4)
                            throw new InvalidDataException("Malformed GIF graphic control extension.");
                        int flags = _reader.ReadByte();
                        _disposal = (flags >> 2) & 7;
                        // The delay is stored in hundredths of a second and has a 50 ms floor; 2
                        // gives 50 ms and 7 gives 70 ms.
                        _delay = Math.Max(50, _reader.ReadU16() * 10);
                        int transparent = _reader.ReadByte();
                        // The transparent index applies only when flag bit 0 is set.
                        _transparent = (flags & 1) != 0 ? transparent : -1;
                        if (_reader.ReadByte() != 0)
                            throw new InvalidDataException("Malformed GIF graphic control terminator.");
                    }
                    else
                    {
                        // Other extensions are skipped one sub-block at a time.
                        _reader.SkipSubBlocks();
                    }
                    continue;
                }
                if (introducer != 0x2C)
                    throw new InvalidDataException("Unexpected GIF block.");

                // Disposal is deferred to this point, so the frame returned last time still showed
                // its full content.
                ApplyDisposal(_canvas, Width, _previousDisposal, _previousX, _previousY, _previousW, _previousH, _previousSnapshot);
                int left = _reader.ReadU16();
                int top = _reader.ReadU16();
                int width = _reader.ReadU16();
                int height = _reader.ReadU16();
                // A frame must fit inside the canvas; otherwise it is rejected.
                if (width < 1 || height < 1 || left + width > Width || top + height > Height)
                    throw new InvalidDataException("GIF frame is outside the canvas.");
                int packed = _reader.ReadByte();
                // A local table (bit 7) replaces the global one for this frame only.
                Rgb[] palette = (packed & 0x80) != 0 ? ReadPalette(_reader, 1 << ((packed & 7) + 1)) : _globalPalette;
                if (palette == null)
                    throw new InvalidDataException("GIF has no color table.");
                int minimumCodeSize = _reader.ReadByte();
                // DecodeLzw throws unless it produces exactly width * height indices.
                byte[] indices = DecodeLzw(_reader.ReadSubBlocks(), minimumCodeSize, checked(width * height));
                // Taken before drawing, so the canvas can be restored after this frame has been
                // shown.
                byte[] snapshot = _disposal == 3 ? (byte[])_canvas.Clone() : null;
                int source = 0;
                // With interlacing (bit 6), indices are still read in order, while target rows
                // follow InterlacedRows.
                if ((packed & 0x40) != 0)
                {
                    foreach (int y in InterlacedRows(height))
                        DrawRow(_canvas, Width, left, top + y, width, indices, ref source, palette, _transparent);
                }
                else
                {
                    for (int y = 0; y < height; y++)
                        DrawRow(_canvas, Width, left, top + y, width, indices, ref source, palette, _transparent);
                }

                // A fresh array per frame, so the returned frame does not change as the canvas is
                // drawn on later.
                var rgba = new byte[_canvas.Length];
                int rowSize = Width * 4;
                for (int y = 0; y < Height; y++)
                    Buffer.BlockCopy(_canvas, y * rowSize, rgba, (Height - 1 - y) * rowSize, rowSize);
                int frameDelay = _delay;
                _previousDisposal = _disposal;
                _previousX = left;
                _previousY = top;
                _previousW = width;
                _previousH = height;
                _previousSnapshot = snapshot;
                // Resets the graphic control state, so a frame without its own block gets 100 ms,
                // no transparency and no disposal.
                _disposal = 0;
                _delay = 100;
                _transparent = -1;
                _framesRead++;
                return new GifFrame(rgba, frameDelay);
            }
        }

        /// <summary>
        /// Returns to the state just after the constructor, with a canvas of zeros, so the next
        /// read yields frame one again.
        /// </summary>
        internal void Rewind()
        {
            _reader.Position = _firstBlockOffset;
            Array.Clear(_canvas, 0, _canvas.Length);
            _previousDisposal = _previousX = _previousY = _previousW = _previousH = 0;
            _previousSnapshot = null;
            _disposal = 0;
            _delay = 100;
            _transparent = -1;
            _ended = false;
            _framesRead = 0;
        }

        /// <summary>
        /// Reads width indices from source, moving it forward for the next row. Transparent pixels
        /// leave the canvas as it was; drawn pixels are fully opaque.
        /// </summary>
        private static void DrawRow(byte[] canvas, int canvasWidth, int x, int y, int width, byte[] indices, ref int source, Rgb[] palette, int transparent)
        {
            for (int xOffset = 0; xOffset < width; xOffset++)
            {
                int index = indices[source++];
                if (index == transparent)
                    continue;
                if (index >= palette.Length)
                    throw new InvalidDataException("GIF color index exceeds the palette.");
                int dest = (y * canvasWidth + x + xOffset) * 4;
                canvas[dest] = palette[index].R;
                canvas[dest + 1] = palette[index].G;
                canvas[dest + 2] = palette[index].B;
                canvas[dest + 3] = 255;
            }
        }

        /// <summary>
        /// Four interlace passes: every 8th row from 0, every 8th from 4, every 4th from 2, then
        /// every 2nd from 1. For height 5 this gives 0, 4, 2, 1, 3.
        /// </summary>
        private static IEnumerable<int> InterlacedRows(int height)
        {
            foreach ((int start, int step) in new[] { (0, 8), (4, 8), (2, 4), (1, 2) })
            {
                for (int y = start; y < height; y += step)
                    yield return y;
            }
        }

        /// <summary>
        /// Disposal 3 restores the whole canvas; disposal 2 clears the rectangle to transparent
        /// zeros. Other values leave the canvas unchanged, and the first frame sees 0.
        /// </summary>
        private static void ApplyDisposal(byte[] canvas, int width, int disposal, int x, int y, int w, int h, byte[] snapshot)
        {
            if (disposal == 3 && snapshot != null)
            {
                Buffer.BlockCopy(snapshot, 0, canvas, 0, canvas.Length);
                return;
            }
            if (disposal == 2)
            {
                for (int row = y; row < y + h; row++)
                    Array.Clear(canvas, (row * width + x) * 4, w * 4);
            }
        }

        private static Rgb[] ReadPalette(Reader reader, int count)
        {
            var palette = new Rgb[count];
            for (int i = 0; i < count; i++)
                palette[i] = new Rgb((byte)reader.ReadByte(), (byte)reader.ReadByte(), (byte)reader.ReadByte());
            return palette;
        }

        /// <summary>
        /// GIF variant of LZW. Codes are packed least-significant bit first, starting at
        /// minCodeSize + 1 bits and growing to 12. Each code expands by walking its prefix chain
        /// onto a stack, which is emptied in reverse into the output.
        /// </summary>
        private static byte[] DecodeLzw(byte[] compressed, int minCodeSize, int expected)
        {
            if (minCodeSize < 2 || minCodeSize > 8)
                throw new InvalidDataException("Unsupported GIF LZW code size.");
            // With a minimum of 8: clear is 256, end is 257, the first free code is 258 and the
            // width starts at 9.
            int clear = 1 << minCodeSize;
            int end = clear + 1;
            int next = end + 1;
            int bits = minCodeSize + 1;
            int previous = -1;
            int first = 0;
            var prefix = new short[4096];
            var suffix = new byte[4096];
            var stack = new byte[4096];
            var output = new byte[expected];
            int bitOffset = 0;
            int written = 0;
            bool finished = false;
            // The loop stops at the end code or when fewer than the current width of bits remain;
            // a missing end code fails below.
            while (bitOffset + bits <= compressed.Length * 8)
            {
                int value = 0;
                for (int i = 0; i < bits; i++)
                    value |= ((compressed[(bitOffset + i) >> 3] >> ((bitOffset + i) & 7)) & 1) << i;
                bitOffset += bits;
                if (value == clear)
                {
                    next = end + 1;
                    bits = minCodeSize + 1;
                    previous = -1;
                    continue;
                }
                if (value == end)
                {
                    finished = true;
                    break;
                }
                // A code equal to next is only valid after an earlier code, because it expands to
                // that code's string plus its own first byte.
                if (value > next || value == next && previous < 0)
                    throw new InvalidDataException("Invalid GIF LZW dictionary code.");
                int code = value;
                int count = 0;
                // The first byte is pushed before the chain because the stack is read in reverse.
                if (value == next)
                {
                    stack[count++] = (byte)first;
                    code = previous;
                }
                // Codes below clear are literals, so the walk ends at one; the checks inside stop
                // runaway or out-of-range chains.
                while (code >= clear)
                {
                    if (code >= next || count >= stack.Length)
                        throw new InvalidDataException("Invalid GIF LZW prefix chain.");
                    stack[count++] = suffix[code];
                    code = prefix[code];
                }
                first = code;
                stack[count++] = (byte)first;
                while (count > 0)
                {
                    if (written >= expected)
                        throw new InvalidDataException("GIF frame contains too many pixels.");
                    output[written++] = stack[--count];
                }
                // Adds previous's string plus the current first byte. Growth stops at 4096 until a
                // clear code. The width rises when next reaches 2^bits; at 9 bits, next 512 moves
                // it to 10.
                if (previous >= 0 && next < 4096)
                {
                    prefix[next] = (short)previous;
                    suffix[next] = (byte)first;
                    next++;
                    if (next == 1 << bits && bits < 12)
                        bits++;
                }
                previous = value;
            }
            // Both the end code and the exact pixel count are required.
            if (!finished || written != expected)
                throw new InvalidDataException("GIF frame has incomplete pixel data.");
            return output;
        }

        private readonly struct Rgb
        {
            internal readonly byte R;
            internal readonly byte G;
            internal readonly byte B;
            internal Rgb(byte r, byte g, byte b) { R = r; G = g; B = b; }
        }

        private sealed class Reader
        {
            private readonly byte[] _bytes;
            private int _position;
            internal int Position { get => _position; set => _position = value; }
            internal Reader(byte[] bytes) { _bytes = bytes; }
            internal int ReadByte()
            {
                if (_position >= _bytes.Length)
                    throw new InvalidDataException("Truncated GIF file.");
                return _bytes[_position++];
            }
            /// <summary>
            /// Little-endian: low byte first.
            /// </summary>
            internal int ReadU16() => ReadByte() | (ReadByte() << 8);
            internal string ReadAscii(int count)
            {
                if (_position + count > _bytes.Length)
                    throw new InvalidDataException("Truncated GIF header.");
                string text = Encoding.ASCII.GetString(_bytes, _position, count);
                _position += count;
                return text;
            }
            internal void SkipSubBlocks()
            {
                while (true)
                {
                    int size = ReadByte();
                    if (size == 0)
                        return;
                    if (_position + size > _bytes.Length)
                        throw new InvalidDataException("Truncated GIF extension.");
                    _position += size;
                }
            }
            /// <summary>
            /// Joins the data sub-blocks until the zero-length terminator.
            /// </summary>
            internal byte[] ReadSubBlocks()
            {
                using (var output = new MemoryStream())
                {
                    while (true)
                    {
                        int size = ReadByte();
                        if (size == 0)
                            return output.ToArray();
                        if (_position + size > _bytes.Length)
                            throw new InvalidDataException("Truncated GIF image data.");
                        output.Write(_bytes, _position, size);
                        _position += size;
                    }
                }
            }
        }
    }
}
