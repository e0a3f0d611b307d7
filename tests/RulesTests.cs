using Xunit;

namespace ValheimGifPosters.Tests;

/// <summary>The rules the jobs rest on: URL checks, scale and volume input, image formats, GIF decoding.</summary>
public sealed class RulesTests
{
    [Fact]
    public void UrlValidationCoversEmptyWhitespaceLengthAndSchemes()
    {
        Assert.True(GifUrl.TryValidate("", false, out _));
        Assert.False(GifUrl.TryValidate(" https://a.test/x.png", false, out string error));
        Assert.Equal("Invalid image or video URL.", error);
        Assert.False(GifUrl.TryValidate("https://a.test/" + new string('x', 1010), false, out _));
        Assert.False(GifUrl.TryValidate("ftp://a.test/x.png", true, out error));
        Assert.Equal("URL must start with HTTP or HTTPS.", error);
        Assert.True(GifUrl.TryValidate("http://a.test/x.webm#VIDEO", true, out _));
    }

    [Fact]
    public void VideoUrlsAndDownloadRewrites()
    {
        Assert.True(GifUrl.IsVideo("https://a.test/clip.MOV?x=1"));
        Assert.True(GifUrl.IsVideo("https://a.test/stream#video"));
        Assert.False(GifUrl.IsVideo("https://a.test/clip.gif"));
        Assert.Equal("https://a.test/stream?a=1", GifUrl.VideoDownloadUrl("https://a.test/stream?a=1#video"));
        Assert.Equal("https://media.discordapp.net/a/b.gif?ex=1&format=png&width=9",
            GifUrl.ForDownload("https://media.discordapp.net/a/b.gif?ex=1&format=webp&width=9"));
        Assert.Equal("https://media.discordapp.net/b.gif?format=png", GifUrl.ForDownload("https://media.discordapp.net/b.gif?format=AVIF"));
        Assert.Equal("https://cdn.test/b.gif?format=webp", GifUrl.ForDownload("https://cdn.test/b.gif?format=webp"));
    }

    [Fact]
    public void ScaleAndVolumeInputs()
    {
        Assert.True(PosterScale.TryParse(" 1,5 ", out int percent));
        Assert.Equal(150, percent);
        Assert.True(PosterScale.TryParse("0.25", out percent) && percent == 25);
        Assert.True(PosterScale.TryParse("10", out percent) && percent == 1000);
        Assert.All(new[] { "", "abc", "1.255", "0.24", "10.01", "-1" }, text => Assert.False(PosterScale.TryParse(text, out _)));
        Assert.Equal((200, 400, 100), (PosterScale.FromLegacySize(1), PosterScale.FromLegacySize(2), PosterScale.FromLegacySize(3)));
        Assert.Equal("2.5", PosterScale.Format(250));
        Assert.True(PosterVolume.TryParse(" 0 ", out int volume) && volume == 0);
        Assert.True(PosterVolume.TryParse("100", out volume) && volume == 100);
        Assert.All(new[] { null, "101", "+5", "5.0", "-0" }, text => Assert.False(PosterVolume.TryParse(text, out _)));
    }

    [Fact]
    public void ImageFileDetectsKindsAndWalksToTheSize()
    {
        byte[] png = Media.Png(30, 20), jpeg = Media.Jpeg(12, 34);
        // A comment segment and fill bytes before the frame header make the walk step over them.
        jpeg = [.. jpeg[..2], 0xFF, 0xFF, 0xFE, 0, 5, 1, 2, 3, .. jpeg[2..]];
        Assert.Equal(ImageKind.Gif, ImageFile.Detect(Media.Gif(1, 1)));
        Assert.Equal(ImageKind.Png, ImageFile.Detect(png));
        Assert.Equal(ImageKind.Jpeg, ImageFile.Detect(jpeg));
        Assert.Equal(ImageKind.Unknown, ImageFile.Detect("GIF88a <html>"u8.ToArray()));
        Assert.True(ImageFile.TryGetStaticSize(png, ImageKind.Png, out int width, out int height));
        Assert.Equal((30, 20), (width, height));
        Assert.True(ImageFile.TryGetStaticSize(jpeg, ImageKind.Jpeg, out width, out height));
        Assert.Equal((12, 34), (width, height));
        png[18] = 0x10; png[19] = 0x01;
        Assert.False(ImageFile.TryGetStaticSize(png, ImageKind.Png, out _, out _));
        Assert.False(ImageFile.TryGetStaticSize([0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0, 5, 0x13, 0x88, 1, 0, 0, 0], ImageKind.Jpeg, out _, out _));
    }

    /// <summary>Pixel (x, y) counted from the top, in a frame whose rows are stored bottom first.</summary>
    private static byte[] Pixel(GifFrame frame, int x, int y, int width = 2, int height = 4) =>
        frame.Rgba.AsSpan(((height - 1 - y) * width + x) * 4, 4).ToArray();

    [Fact]
    public void DecoderComposesFramesAsTheirControlBlocksSay()
    {
        GifDecoder decoder = new(Media.Gif(2, 4,
            new Media.Frame([0, 0, 0, 0, 0, 0, 0, 0], DelayCs: 0, Disposal: 2),
            new Media.Frame([2], DelayCs: 7, Disposal: 3, Left: 1, Top: 1, Width: 1, Height: 1),
            new Media.Frame([3, 1, 3, 3, 3, 3, 3, 3], Transparent: 3, Local: true),
            new Media.Frame([0, 0, 1, 1, 2, 2, 3, 3], Interlaced: true)));
        GifFrame first = decoder.ReadNextFrame();
        Assert.Equal(50, first.DelayMs);
        Assert.Equal([255, 0, 0, 255], Pixel(first, 0, 0));
        GifFrame second = decoder.ReadNextFrame();
        Assert.Equal(70, second.DelayMs);
        Assert.Equal([0, 0, 0, 0], Pixel(second, 0, 0));
        Assert.Equal([0, 0, 255, 255], Pixel(second, 1, 1));
        GifFrame third = decoder.ReadNextFrame();
        Assert.Equal([0, 255, 255, 255], Pixel(third, 1, 0));
        Assert.Equal([0, 0, 0, 0], Pixel(third, 1, 1));
        Assert.Equal([0, 0, 0, 0], Pixel(third, 0, 0));
        GifFrame fourth = decoder.ReadNextFrame();
        Assert.Equal([[255, 0, 0, 255], [0, 255, 0, 255], [0, 0, 255, 255], [255, 255, 255, 255]],
            Enumerable.Range(0, 4).Select(y => Pixel(fourth, 1, y)));
        Assert.Null(decoder.ReadNextFrame());
        decoder.Rewind();
        Assert.Equal(first.Rgba, decoder.ReadNextFrame().Rgba);
    }

    [Fact]
    public void DecoderRefusesBrokenFiles()
    {
        byte[] good = Media.Gif(2, 2, new Media.Frame([0, 1, 2, 3]));
        Assert.Equal("Not a GIF file.", Assert.Throws<InvalidDataException>(() => new GifDecoder(Media.Png(2, 2))).Message);
        Assert.Equal("GIF dimensions exceed 512 x 512.", Assert.Throws<InvalidDataException>(() => new GifDecoder(Media.Gif(513, 2))).Message);
        Assert.Throws<InvalidDataException>(() => new GifDecoder(good[..^4]).ReadNextFrame());
        Assert.Equal("Invalid GIF LZW dictionary code.",
            Assert.Throws<InvalidDataException>(() => new GifDecoder(Media.Gif(2, 2, new Media.Frame([7, 0, 0, 0]))).ReadNextFrame()).Message);
    }
}
