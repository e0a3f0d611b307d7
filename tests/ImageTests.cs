using HostStubs;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimGifPosters.Tests;

/// <summary>Still images and GIFs loaded from the loopback server onto placed posters.</summary>
public sealed class ImageTests : WorldTest
{
    private static byte[] Pixels(Sign poster) => Host.ShownPixels((Texture2D)Shown(poster));

    [Fact]
    public void PngAndJpegShowAtTheirOwnSize()
    {
        Sign png = Place(Web.Serve("still.png", Media.Png(40, 20)), -2);
        Sign jpeg = Place(Web.Serve("still.jpg", Media.Jpeg(24, 32)), 2);
        RunUntil(() => Shown(png) != null && Shown(jpeg) != null);
        Assert.Equal((40, 20), (Shown(png).width, Shown(png).height));
        Assert.Equal((24, 32), (Shown(jpeg).width, Shown(jpeg).height));
        Assert.Equal(2f, Surface(png).GetComponent<AspectRatioFitter>().aspectRatio);
        Assert.All(png.GetComponentsInChildren<RawImage>(true).Where(i => i != Surface(png)), i => Assert.False(i.enabled));
    }

    [Fact]
    public void AnimatedGifLoopsAtItsFrameDelays()
    {
        byte[] gif = Media.Gif(2, 2, new Media.Frame([0, 0, 0, 0], DelayCs: 200), new Media.Frame([2, 2, 2, 2], DelayCs: 200));
        Sign poster = Place(Web.Serve("loop.gif", gif));
        RunUntil(() => Shown(poster) != null);
        Assert.Equal(255, Pixels(poster)[0]);
        float redSince = Time.time;
        RunUntil(() => Pixels(poster)[2] == 255);
        Assert.InRange(Time.time - redSince, 1.3f, 2.6f);
        RunUntil(() => Pixels(poster)[0] == 255);
        Assert.InRange(Time.time - redSince, 3.3f, 4.6f);

        string still = Web.Serve("still.gif", Media.Gif(2, 2, new Media.Frame([1, 1, 1, 1])));
        Sign single = Place(still, 2);
        RunUntil(() => Shown(single) != null);
        GifCache.Entry entry = GifCache.Acquire(still);
        GifCache.Release(entry);
        RunUntil(() => entry.PendingFrame == null);
        Run(1);
        Assert.Equal(1, entry.Decoder.FramesRead);
    }

    [Fact]
    public void PostersShareOneDownloadAndLetGoBeyondViewDistance()
    {
        string url = Web.Serve("shared.png", Media.Png(8, 8));
        Sign left = Place(url, -1), right = Place(url, 1);
        RunUntil(() => Shown(left) != null && Shown(right) != null);
        Assert.Same(Shown(left), Shown(right));
        Assert.Equal(1, Web.Hits("shared.png"));
        GifCache.Entry entry = GifCache.Acquire(url);
        GifCache.Release(entry);
        Assert.Equal(2, entry.RefCount);
        Player.transform.position = new Vector3(0, 0, 40);
        Run(0.6f);
        Assert.Equal(0, entry.RefCount);
        Assert.Null(Shown(left));
    }

    [Fact]
    public void LoadFailuresShowAsStatusAndADroppedFailureRetries()
    {
        byte[] huge = Media.Png(1, 1);
        huge[18] = 0x13; huge[19] = 0x88;
        Sign text = Place(Web.Serve("note.png", "not an image"u8.ToArray(), "text/plain"), -2);
        Sign missing = Place(Web.Root + "gone.png");
        Sign big = Place(Web.Serve("huge.png", huge), 2);
        RunUntil(() => new[] { text, missing, big }.All(Settled));
        Assert.Equal("URL must point directly to a GIF, PNG, or JPEG (max 16 MiB).", Status(text));
        Assert.Equal("Could not download the image.", Status(missing));
        Assert.Equal("Image dimensions are invalid or exceed 4096 x 4096.", Status(big));
        Player.transform.position = new Vector3(0, 0, 40);
        Run(0.6f);
        Player.transform.position = Vector3.zero;
        RunUntil(() => Web.Hits("gone.png") == 2);
    }
}
