/*
 * Holds one decoded frame: bottom-up RGBA canvas bytes and its display delay in milliseconds.
 */
namespace ValheimGifPosters
{
    internal sealed class GifFrame
    {
        internal readonly byte[] Rgba;
        internal readonly int DelayMs;
        internal GifFrame(byte[] rgba, int delayMs) { Rgba = rgba; DelayMs = delayMs; }
    }
}
