/*
 * Turns Valheim signs that carry a GifPoster component into media posters through Harmony prefixes
 * on interaction, text entry and hover text, while other signs fall through to the game's own
 * code. Plain use asks for a URL, which the SetText prefix validates before the sign stores it,
 * and Shift or Alt opens volume or scale input instead. Video URLs go through VideoCache, which
 * shares one download per URL among posters by reference count, allows at most 8 entries and about
 * 512 MiB of finished files, and evicts idle entries oldest first. VideoFiles runs at most two
 * downloads at once, follows redirects by hand, enforces size limits and deletes partial files.
 * After Clear, Acquire returns null.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ValheimGifPosters;

internal static class PosterVolume
{
    internal const int DefaultPercent = 50;

    /// <summary>
    /// Both ends are inclusive, so 0 and 100 are accepted.
    /// </summary>
    internal static bool IsValid(int value) => value >= 0 && value <= 100;

    /// <summary>
    /// Null gives false, and Trim strips surrounding whitespace. NumberStyles.None rejects signs,
    /// separators and decimals, so " 75 " gives 75 while "-5" fails to parse. "150" parses but
    /// fails IsValid, so the method returns false with value set to 150.
    /// </summary>
    internal static bool TryParse(string? text, out int value) =>
        int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) && IsValid(value);
}

[HarmonyPatch(typeof(Sign), nameof(Sign.Interact))]
internal static class PosterInteractPatch
{
    /// <summary>
    /// Returning false skips Sign.Interact, and __result reports whether an interaction happened.
    /// </summary>
    private static bool Prefix(Sign __instance, bool hold, ref bool __result)
    {
        GifPoster poster = __instance.GetComponent<GifPoster>();
        if (poster == null) return true;
        __result = false;
        // A held key or denied private-area access ends here with the result already false.
        if (hold || !PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false)) return false;
        if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift))
        {
            __result = poster.RequestVolumeInput();
            return false;
        }
        if (ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt))
        {
            __result = poster.RequestScaleInput();
            return false;
        }
        if (TextInput.instance == null) return false;
        // The sign is the text receiver, so the entered URL comes back through Sign.SetText, where
        // PosterSetTextPatch checks it.
        TextInput.instance.RequestText(__instance, "Paste a direct image or video URL", GifUrl.MaxLength);
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Sign), nameof(Sign.SetText))]
internal static class PosterSetTextPatch
{
    private static bool Prefix(Sign __instance, string text)
    {
        if (__instance.GetComponent<GifPoster>() == null) return true;
        // A valid URL continues to the original SetText. An invalid one shows the validator's
        // message and is never stored.
        if (GifUrl.TryValidate(text, Plugin.AllowHttp.Value, out string message)) return true;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, false);
        return false;
    }
}

[HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
internal static class PosterHoverPatch
{
    private static bool Prefix(Sign __instance, ref string __result)
    {
        GifPoster poster = __instance.GetComponent<GifPoster>();
        if (poster == null) return true;
        // Without access the poster shows no hover text at all.
        if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
        {
            __result = "";
            return false;
        }
        __result = Localization.instance.Localize("Media poster (" + poster.ScaleLabel + ", volume " + poster.VolumeLabel + ")" +
            "\n[<color=yellow><b>$KEY_Use</b></color>] Paste image or video URL" +
            "\n[<color=yellow><b>Alt + $KEY_Use</b></color>] Set poster scale" +
            "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Set volume");
        // Status is appended only when non-empty.
        if (!string.IsNullOrEmpty(poster.Status)) __result += "\n" + poster.Status;
        return false;
    }
}

internal static class VideoCache
{
    /// <summary>
    /// Each process gets its own GUID-named folder, so separate game instances never share cached
    /// files.
    /// </summary>
    private static readonly string DirectoryPath = Path.Combine(Path.GetTempPath(), "ValheimGifPosters", Guid.NewGuid().ToString("N"));
    private static readonly Dictionary<string, Entry> Entries = new();
    private const long DiskBudget = 512L * 1024 * 1024;
    private static bool _closed;

    /// <summary>
    /// Shared by every poster showing the same URL. Status is volatile because the download task
    /// writes it while the main thread reads it.
    /// </summary>
    internal sealed class Entry
    {
        internal readonly string Key;
        internal readonly CancellationTokenSource Cancellation = new();
        internal Task<string> File = null!;
        internal volatile string Status = "Waiting for video...";
        internal int References;
        internal float LastUsed;
        internal Entry(string key) => Key = key;
    }

    internal static Entry? Acquire(string url)
    {
        if (_closed) return null;
        if (!Entries.TryGetValue(url, out Entry entry))
        {
            // Pruning runs only when a new URL needs a slot. If all 8 entries are still
            // referenced, no slot is freed and the caller gets null.
            Prune(true);
            if (Entries.Count >= 8) return null;
            entry = new Entry(url);
            Entries.Add(url, entry);
            // The config value is read here and captured, so the task uses the setting as it was
            // at acquisition time.
            bool allowHttp = Plugin.AllowHttp.Value;
            entry.File = Task.Run(() => VideoFiles.PrepareAsync(url, DirectoryPath, allowHttp, value => entry.Status = value, entry.Cancellation.Token));
            // Observes any exception so a failed download is not reported as unobserved. The
            // failure stays visible through the task's status.
            entry.File.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
        entry.References++;
        entry.LastUsed = Time.realtimeSinceStartup;
        return entry;
    }

    internal static void Release(Entry entry)
    {
        entry.References = Math.Max(0, entry.References - 1);
        entry.LastUsed = Time.realtimeSinceStartup;
        // Idle entries whose download is still running or has failed are dropped at once.
        // Completed files stay cached until pruned.
        if (entry.References == 0 && (!entry.File.IsCompleted || entry.File.IsFaulted || entry.File.IsCanceled)) Evict(entry);
        Prune(false);
    }

    private static void Prune(bool makeSlot)
    {
        // Only completed files still on disk are counted, so in-progress downloads do not count
        // toward the budget.
        long size = Entries.Values.Where(e => e.File.Status == TaskStatus.RanToCompletion).Sum(e => File.Exists(e.File.Result) ? new FileInfo(e.File.Result).Length : 0);
        foreach (Entry candidate in Entries.Values.Where(e => e.References == 0).OrderBy(e => e.LastUsed).ToArray())
        {
            // Example: 8 entries, 300 MiB used and makeSlot true evicts the oldest idle entry,
            // leaving 7, and the loop stops.
            if (size <= DiskBudget && (!makeSlot || Entries.Count < 8)) break;
            if (candidate.File.Status == TaskStatus.RanToCompletion && File.Exists(candidate.File.Result)) size -= new FileInfo(candidate.File.Result).Length;
            Evict(candidate);
        }
    }

    private static Task Evict(Entry entry)
    {
        // Ignores an entry that has already been removed or replaced under the same key.
        if (!Entries.TryGetValue(entry.Key, out Entry current) || entry != current) return Task.CompletedTask;
        Entries.Remove(entry.Key);
        entry.Cancellation.Cancel();
        // The file is deleted only after the task ends, since cancellation may still be in flight.
        return entry.File.ContinueWith(t =>
        {
            if (t.Status == TaskStatus.RanToCompletion) VideoFiles.Delete(t.Result);
            entry.Cancellation.Dispose();
        });
    }

    internal static void Clear()
    {
        _closed = true;
        Task.WhenAll(Entries.Values.ToArray().Select(Evict).ToArray()).ContinueWith(t =>
        {
            _ = t.Exception;
            // The non-recursive delete fails quietly if any file remains.
            try { Directory.Delete(DirectoryPath, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        });
    }
}

internal static class VideoFiles
{
    internal const long MaxBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Allows at most two concurrent downloads.
    /// </summary>
    private static readonly SemaphoreSlim Workers = new(2);

    internal static async Task<string> PrepareAsync(string url, string directory, bool allowHttp, Action<string> status, CancellationToken token)
    {
        // The wait happens before the try, so a cancelled wait never releases a slot it did not
        // take.
        await Workers.WaitAsync(token).ConfigureAwait(false);
        // Video URLs keep their path extension, and other URLs use ".video".
        string input = Path.Combine(directory, Guid.NewGuid().ToString("N") + (GifUrl.IsVideo(url) ? Path.GetExtension(new Uri(url).AbsolutePath) : ".video"));
        bool success = false;
        try
        {
            Directory.CreateDirectory(directory);
            status("Downloading video...");
            await DownloadAsync(GifUrl.VideoDownloadUrl(url), input, allowHttp, token).ConfigureAwait(false);
            success = true;
            return input;
        }
        finally
        {
            // Removes any partial file after a failure or cancellation.
            if (!success) Delete(input);
            Workers.Release();
        }
    }

    internal static async Task DownloadAsync(string url, string path, bool allowHttp, CancellationToken token)
    {
        using HttpClientHandler handler = new() { AllowAutoRedirect = false };
        using HttpClient client = new(handler) { Timeout = TimeSpan.FromMinutes(3) };
        // Allows up to six requests, the original plus five redirects.
        for (int redirects = 0; redirects <= 5; redirects++)
        {
            // Every hop is revalidated, so a redirect cannot move to a disallowed scheme.
            if (!GifUrl.TryValidate(url, allowHttp, out string _)) throw new InvalidDataException("Video redirect requires an allowed HTTP(S) URL.");
            using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            int code = (int)response.StatusCode;
            if ((code >= 301 && code <= 303) || code == 307 || code == 308)
            {
                if (response.Headers.Location == null) throw new InvalidDataException("Video redirect has no destination.");
                // A relative Location is resolved against the current URL.
                url = new Uri(new Uri(url), response.Headers.Location).AbsoluteUri;
                continue;
            }
            response.EnsureSuccessStatusCode();
            // When ContentLength is missing it is null and the comparison is false, so the limit
            // then rests on the streaming count.
            if (response.Content.Headers.ContentLength > MaxBytes) throw new InvalidDataException("Video exceeds the 256 MiB download limit.");
            string? mediaType = response.Content.Headers.ContentType?.MediaType;
            if (mediaType == "text/html" || mediaType == "application/json") throw new InvalidDataException("Use a direct video file URL, not a web page.");
            using Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using FileStream destination = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
            byte[] buffer = new byte[65536];
            long total = 0;
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromMinutes(3));
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0)
            {
                total += read;
                // The chunk that crosses the limit is never written.
                if (total > MaxBytes) throw new InvalidDataException("Video exceeds the 256 MiB download limit.");
                await destination.WriteAsync(buffer, 0, read, timeout.Token).ConfigureAwait(false);
            }
            if (total == 0) throw new InvalidDataException("The video file is empty.");
            return;
        }
        throw new InvalidDataException("Too many video redirects.");
    }

    internal static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

internal enum ImageKind
{
    Unknown = 0,
    Gif = 1,
    Png = 2,
    Jpeg = 3,
}
