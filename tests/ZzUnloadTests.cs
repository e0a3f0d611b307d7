/*
 * Runs after every other collection. It shows one video and one image, checks that the video cache
 * folder has files, then destroys the loader to unload the plugin. After that it expects the
 * Harmony patch to be gone, the sign to use its plain prompt, GifCache to be empty and the video
 * folder to be deleted.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using HostStubs;
using Xunit;

namespace ValheimGifPosters.Tests;

/// <summary>Runs last (see ByName): unloading closes the video cache for the rest of the process.</summary>
public sealed class ZzUnloadTests : WorldTest
{
    [Fact]
    public void UnloadRemovesThePatchesClearsTheCachesAndDeletesVideoFiles()
    {
        Sign video = Place(Web.Serve("last.mp4", Media.Mp4(32, 32)), -1);
        Sign image = Place(Web.Serve("last.png", Media.Png(4, 4)), 1);
        RunUntil(() => Shown(video) != null && Shown(image) != null);
        // Reads the private static cache folder path by reflection.
        string folder = (string)typeof(VideoCache).GetField("DirectoryPath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Assert.NotEmpty(Directory.GetFiles(folder));

        UnityEngine.Object.Destroy(Loader);
        Host.Step(0);
        // GetPatchInfo returns null when nothing patches Interact, so an empty list is used in
        // that case.
        Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Sign), nameof(Sign.Interact)))?.Owners ?? []);
        Assert.True(Host.Use(image));
        Assert.Equal("Prompt: Write on the sign [" + Web.Root + "last.png]", LastShown);
        Host.Type("");
        Assert.Empty((IDictionary)typeof(GifCache).GetField("Entries", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!);
        // The folder may be removed a few frames later, so this waits for it.
        RunUntil(() => !Directory.Exists(folder));
    }
}
