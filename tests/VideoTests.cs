/*
 * Checks video posters end to end. Each test places signs that point at files served by the
 * loopback server, steps frames until a poster shows a texture or a status message, and then
 * inspects the VideoPlayer, the AudioSource, the status text and the VideoCache. The last two
 * tests call VideoFiles.PrepareAsync and VideoCache.Acquire and Release directly, without a
 * poster, to check redirects, leftover files and how cache entries are shared and dropped.
 */
using HostStubs;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace ValheimGifPosters.Tests;

/// <summary>Videos downloaded from the loopback server and played on placed posters.</summary>
public sealed class VideoTests : WorldTest
{
    [Fact]
    public void AVideoPlaysLoopingWithSpatialAudioAtThePosterVolume()
    {
        // Place types the URL into the sign. Using it again with LeftShift opens a second prompt
        // on the same poster, and typing "80" there shows up later as an audio volume of 0.8.
        Sign poster = Place(Web.Serve("clip.mp4", Media.Mp4(320, 240), "video/mp4"));
        Host.Use(poster, KeyCode.LeftShift);
        Host.Type("80");
        // RunUntil fails the test if no texture appears within 15 seconds of wall-clock time.
        RunUntil(() => Shown(poster) != null);
        Assert.Equal((320, 240), (Shown(poster).width, Shown(poster).height));
        // 320 / 240 gives about 1.333, compared to 3 decimal places, so the surface keeps the
        // video's shape.
        Assert.Equal(320f / 240, Surface(poster).GetComponent<AspectRatioFitter>().aspectRatio, 3);
        // An empty status means no error or progress text is left once playback has started.
        Assert.Equal("", Status(poster));
        VideoPlayer player = poster.GetComponentsInChildren<VideoPlayer>().Single();
        Assert.True(player.isPlaying && player.isLooping);
        AudioSource audio = poster.GetComponentsInChildren<AudioSource>().Single();
        Assert.True(audio.isPlaying);
        // A spatialBlend of 1 makes the source fully 3D in Unity, so it fades with distance.
        Assert.Equal((1f, 0.8f), (audio.spatialBlend, audio.volume));
    }

    [Fact]
    public void WalkingAwayStopsAndReleasesTheVideo()
    {
        string url = Web.Serve("walk.mp4", Media.Mp4(64, 48));
        Sign poster = Place(url);
        RunUntil(() => Shown(poster) != null);
        VideoPlayer player = poster.GetComponentsInChildren<VideoPlayer>().Single();
        // Posters sit at z = 4, so this puts the player 36 units away before 0.6 s of frames run.
        Player.transform.position = new Vector3(0, 0, 40);
        Run(0.6f);
        Assert.False(player.isPlaying);
        // Inactive children are included, so this proves the VideoPlayer component was removed,
        // not just disabled.
        Assert.Empty(poster.GetComponentsInChildren<VideoPlayer>(true));
        Assert.Null(Shown(poster));
        // Acquire adds one reference. A count of 1 here shows the poster gave up its own reference
        // while the entry stayed cached. The Release after it undoes the test's reference.
        VideoCache.Entry entry = VideoCache.Acquire(url);
        Assert.Equal(1, entry.References);
        VideoCache.Release(entry);
    }

    [Fact]
    public void SizeUnreadableFilesAndTooManyVideosShowTheirMessages()
    {
        // 2000 × 1000 is wider than 1920 and is rejected. 1080 × 1920 fits the portrait bound and
        // plays. The x offsets are 2 apart so the posters do not overlap.
        Sign wide = Place(Web.Serve("wide.mp4", Media.Mp4(2000, 1000)), -4);
        Sign tall = Place(Web.Serve("tall.mp4", Media.Mp4(1080, 1920)), -2);
        Sign broken = Place(Web.Serve("broken.mp4", "not a video"u8.ToArray()), 0);
        // The wait matches message prefixes, so frames keep running while the posters still show
        // progress text.
        RunUntil(() => Shown(tall) != null && Status(wide).StartsWith("Video dim") && Status(broken).StartsWith("Could not"));
        Assert.Equal("Video dimensions must fit within 1920 × 1080 (landscape) or 1080 × 1920 (portrait).", Status(wide));
        Assert.Equal("Could not play the video. Try an MP4 with H.264 video and AAC audio.", Status(broken));

        // With tall already playing, only three of these four start, which makes 4 videos in all.
        // The rejected wide and broken posters are not counted toward that limit.
        Sign[] more = Enumerable.Range(0, 4).Select(i => Place(Web.Serve($"more{i}.mp4", Media.Mp4(32, 32)), 2 + i)).ToArray();
        RunUntil(() => more.Count(p => Shown(p) != null) == 3);
        // Single also asserts that exactly one of the four posters is left blank.
        Assert.Equal("Too many videos nearby (maximum 4). Move away and return to retry.", Status(more.Single(p => Shown(p) == null)));
    }

    [Fact]
    public void DownloadFailuresShowAsThePosterStatus()
    {
        // These paths have no .mp4 name, so #video is appended to the URL. The expected messages
        // are the video-download ones.
        Sign page = Place(Web.Serve("page", "<html></html>"u8.ToArray(), "text/html") + "#video", -3);
        Sign json = Place(Web.Serve("api", "{}"u8.ToArray(), "application/json") + "#video", -1);
        Sign empty = Place(Web.Serve("empty.mp4", []), 1);
        // gone.mp4 is never registered, so the server answers 404.
        Sign missing = Place(Web.Root + "gone.mp4", 3);
        // Settled waits for a non-empty status that no longer ends in "...".
        RunUntil(() => new[] { page, json, empty, missing }.All(Settled));
        Assert.Equal("Use a direct video file URL, not a web page.", Status(page));
        Assert.Equal("Use a direct video file URL, not a web page.", Status(json));
        Assert.Equal("The video file is empty.", Status(empty));
        Assert.Equal("Could not download the video. Check the direct URL and your connection.", Status(missing));
    }

    [Fact]
    public async Task DownloadFollowsFiveCheckedRedirectsAndLeavesNoPartialFile()
    {
        byte[] clip = Media.Mp4(16, 16);
        Web.Serve("hop0.mp4", clip);
        // Each hopN redirects to hop(N-1). Starting at hop5 takes five redirects to reach hop0;
        // starting at hop6 takes six, which is one too many.
        for (int i = 1; i <= 6; i++) Web.Serve($"hop{i}.mp4", [], status: 302, location: Web.Root + $"hop{i - 1}.mp4");
        // This redirect points to a file: URL, which must be refused.
        Web.Serve("away.mp4", [], status: 302, location: "file:///etc/hostname");
        // A fresh directory name per run keeps earlier runs from affecting the file count checked
        // below.
        string directory = Path.Combine(Path.GetTempPath(), "poster-tests", Guid.NewGuid().ToString("N"));
        string file = await VideoFiles.PrepareAsync(Web.Root + "hop5.mp4", directory, true, _ => { }, default);
        Assert.Equal(clip, File.ReadAllBytes(file));
        Assert.Equal("Too many video redirects.", (await Assert.ThrowsAsync<InvalidDataException>(
            () => VideoFiles.PrepareAsync(Web.Root + "hop6.mp4", directory, true, _ => { }, default))).Message);
        Assert.Equal("Video redirect requires an allowed HTTP(S) URL.", (await Assert.ThrowsAsync<InvalidDataException>(
            () => VideoFiles.PrepareAsync(Web.Root + "away.mp4", directory, true, _ => { }, default))).Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => VideoFiles.PrepareAsync(Web.Serve("none.mp4", []), directory, true, _ => { }, default));
        // After the successful download and three failures, only the one finished file is left.
        Assert.Equal([file], Directory.GetFiles(directory));
        Directory.Delete(directory, true);
    }

    [Fact]
    public async Task CacheSharesADownloadKeepsFinishedFilesAndDropsOthers()
    {
        string url = Web.Serve("kept.mp4", Media.Mp4(16, 16));
        // Two acquires of the same URL must share a single entry and a single download.
        VideoCache.Entry first = VideoCache.Acquire(url), second = VideoCache.Acquire(url);
        Assert.Same(first, second);
        // Waiting for completion first makes this an entry with a finished file.
        RunUntil(() => first.File.IsCompleted);
        VideoCache.Release(first);
        VideoCache.Release(second);
        // A finished entry outlives its last release, so acquiring again returns the same object.
        Assert.Same(first, VideoCache.Acquire(url));
        VideoCache.Release(first);
        // One hit proves the server was asked only once, despite three acquires.
        Assert.Equal(1, Web.Hits("kept.mp4"));
        Assert.True(File.Exists(await first.File));

        // lost.mp4 is unregistered, so this download fails with a 404.
        VideoCache.Entry failed = VideoCache.Acquire(Web.Root + "lost.mp4");
        RunUntil(() => failed.File.IsCompleted);
        VideoCache.Release(failed);
        // This is released at once, so its download may still be running.
        VideoCache.Entry running = VideoCache.Acquire(Web.Serve("slow.mp4", Media.Mp4(16, 16)));
        VideoCache.Release(running);
        // Failed and unfinished entries are dropped on their last release, so a new acquire builds
        // a fresh entry.
        Assert.NotSame(failed, VideoCache.Acquire(Web.Root + "lost.mp4"));
        Assert.NotSame(running, VideoCache.Acquire(Web.Root + "slow.mp4"));
    }
}
