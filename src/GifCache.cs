/*
 * Shares downloaded images between callers by URL, with reference counts kept in a single static
 * dictionary. Acquire creates or reuses an entry and starts its download coroutine once. The
 * coroutine checks the size and detects GIF, PNG or JPEG from the bytes. A static image goes
 * straight into a texture. For a GIF, the first frame is decoded on a worker task, and one decode
 * of the next frame is then kept pending. Tick swaps in that pending frame once its delay has
 * elapsed, and Release drops references so Prune and MakeRoom can evict idle entries, oldest
 * first, under the entry and byte limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace ValheimGifPosters
{
    internal static class GifCache
    {
        /// <summary>
        /// Checked three times: against the Content-Length header, against the bytes received while
        /// downloading, and against the final data length.
        /// </summary>
        private const ulong MaxDownloadBytes = 16UL * 1024 * 1024;
        /// <summary>
        /// Budget for the summed EstimatedBytes of all entries. It is enforced only by evicting
        /// entries with no references that are not loading, so entries still held can keep the
        /// total above it.
        /// </summary>
        private const long MaxCachedBytes = 96L * 1024 * 1024;
        /// <summary>
        /// Used only by Prune, with the same limit on what it may evict.
        /// </summary>
        private const int MaxEntries = 8;
        /// <summary>
        /// Ordinal comparison, so URLs that differ only in letter case get separate entries and
        /// separate downloads.
        /// </summary>
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        internal sealed class Entry
        {
            internal readonly string Url;
            /// <summary>
            /// Stays true until a texture is ready or Fail runs. Prune and MakeRoom never pick a
            /// loading entry.
            /// </summary>
            internal bool Loading = true;
            internal string Status = "Downloading image...";
            internal GifDecoder Decoder;
            /// <summary>
            /// Stays zero until a texture exists, so entries that are still loading add nothing to
            /// the byte total.
            /// </summary>
            internal long EstimatedBytes;
            internal GifFrame CurrentFrame;
            /// <summary>
            /// Decode of the frame after CurrentFrame, running on a worker thread. Tick consumes it
            /// and starts the next one. It becomes null for a single-frame GIF or after a failure,
            /// which stops Tick from touching the entry.
            /// </summary>
            internal Task<GifFrame> PendingFrame;
            internal Texture2D Texture;
            /// <summary>
            /// Count of Acquire calls not yet matched by Release. Release never lets it go below
            /// zero.
            /// </summary>
            internal int RefCount;
            internal bool Failed;
            /// <summary>
            /// Makes each entry download at most once. A later retry of a failed URL only happens
            /// after the entry is evicted and a new one is created.
            /// </summary>
            internal bool Started;
            internal float FailedAt;
            internal float LastUsed;
            /// <summary>
            /// Seconds collected toward the delay of CurrentFrame.
            /// </summary>
            internal float FrameTime;

            internal Entry(string url)
            {
                Url = url;
            }
        }

        /// <summary>
        /// Callers must pair each call with Release. Prune runs after the increment, so the entry
        /// being returned is never one it evicts.
        /// </summary>
        internal static Entry Acquire(string url)
        {
            if (!Entries.TryGetValue(url, out Entry entry))
            {
                entry = new Entry(url);
                Entries.Add(url, entry);
            }
            entry.RefCount++;
            entry.LastUsed = Time.realtimeSinceStartup;
            if (!entry.Started)
            {
                entry.Started = true;
                // Runs as a coroutine on the plugin, so every step of Download happens on Unity's
                // main thread between frames.
                Plugin.Instance.StartCoroutine(Download(entry));
            }
            Prune();
            return entry;
        }

        internal static void Release(Entry entry)
        {
            if (entry.RefCount > 0)
                entry.RefCount--;
            entry.LastUsed = Time.realtimeSinceStartup;
            // A failed entry is dropped as soon as nobody holds it, so the next Acquire of the
            // same URL starts a new download.
            if (entry.RefCount == 0 && entry.Failed)
                Evict(entry);
            Prune();
        }

        internal static void Tick(float dt)
        {
            foreach (Entry entry in Entries.Values)
            {
                // Skips entries that are unreferenced, failed, still loading, static images (which
                // have no frames), or finished single-frame GIFs (PendingFrame null).
                if (entry.RefCount == 0 || entry.CurrentFrame == null || entry.Texture == null || entry.PendingFrame == null || entry.Failed)
                    continue;
                float currentDelay = entry.CurrentFrame.DelayMs / 1000f;
                // Each tick adds at most 0.25 s, and the total is capped at delay + 0.25 s, so a
                // long stall does not pile up time. Example: delay 0.1, FrameTime 0.05, dt 1.0
                // gives min(0.35, 0.30) = 0.30.
                entry.FrameTime = Math.Min(currentDelay + 0.25f, entry.FrameTime + Math.Min(dt, 0.25f));
                // The current frame stays up until the decode has finished and its delay has
                // passed, so a slow decode lengthens that frame.
                if (!entry.PendingFrame.IsCompleted || entry.FrameTime < currentDelay)
                    continue;
                if (entry.PendingFrame.IsFaulted || entry.PendingFrame.IsCanceled)
                {
                    Plugin.Instance.LogWarning("GIF frame decode failed: " + entry.PendingFrame.Exception?.GetBaseException().Message);
                    entry.PendingFrame = null;
                    Fail(entry, "Could not decode the next GIF frame.");
                    continue;
                }
                GifFrame next = entry.PendingFrame.Result;
                // Null means the GIF has one frame; clearing PendingFrame freezes it on that
                // frame.
                if (next == null)
                {
                    entry.PendingFrame = null;
                    continue;
                }
                // Keeps the leftover time instead of zeroing it. With FrameTime 0.30 and delay
                // 0.10, the next frame starts at 0.20.
                entry.FrameTime = Math.Max(0, entry.FrameTime - currentDelay);
                try
                {
                    entry.Texture.LoadRawTextureData(next.Rgba);
                    entry.Texture.Apply(false, false);
                }
                catch (Exception ex)
                {
                    Plugin.Instance.LogWarning("GIF frame upload failed: " + ex.Message);
                    entry.PendingFrame = null;
                    Fail(entry, "Could not display the next GIF frame.");
                    continue;
                }
                entry.CurrentFrame = next;
                // A new decode starts only after the previous one has completed, so one decoder is
                // never used by two workers at once.
                entry.PendingFrame = DecodeNext(entry.Decoder);
            }
        }

        private static System.Collections.IEnumerator Download(Entry entry)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(GifUrl.ForDownload(entry.Url)))
            {
                request.timeout = 60;
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                // Polled once per frame. The download is aborted when every holder has released
                // the entry or when the size limit is exceeded.
                while (!operation.isDone)
                {
                    // A missing or non-numeric header fails TryParse and is not treated as too
                    // large.
                    bool declaredTooLarge = ulong.TryParse(request.GetResponseHeader("Content-Length"), out ulong declaredLength) && declaredLength > MaxDownloadBytes;
                    if (entry.RefCount == 0 || request.downloadedBytes > MaxDownloadBytes || declaredTooLarge)
                    {
                        request.Abort();
                        Fail(entry, "Download stopped or the file is too large.");
                        yield break;
                    }
                    yield return null;
                }
                // Only status 200 counts as success; any other code, including other 2xx codes,
                // fails.
                if (request.result != UnityWebRequest.Result.Success || request.responseCode != 200)
                {
                    Fail(entry, "Could not download the image.");
                    yield break;
                }
                byte[] data = request.downloadHandler.data;
                // The image kind is decided from the content bytes, not from the URL or the
                // headers.
                ImageKind kind = ImageFile.Detect(data);
                if ((ulong)data.LongLength > MaxDownloadBytes || kind == ImageKind.Unknown)
                {
                    Fail(entry, "URL must point directly to a GIF, PNG, or JPEG (max 16 MiB).");
                    yield break;
                }
                if (kind != ImageKind.Gif)
                {
                    LoadStaticImage(entry, data, kind);
                    yield break;
                }
                entry.Status = "Decoding GIF...";
                // Header parsing and the first frame run on the thread pool. The decoder reaches
                // the entry only after the task has completed.
                Task<DecodedStart> decodeTask = Task.Run(() =>
                {
                    var decoder = new GifDecoder(data);
                    GifFrame first = decoder.ReadNextFrame();
                    return new DecodedStart(decoder, first);
                });
                while (!decodeTask.IsCompleted)
                    yield return null;
                if (decodeTask.IsFaulted || decodeTask.IsCanceled)
                {
                    Plugin.Instance.LogWarning("GIF decode failed: " + decodeTask.Exception?.GetBaseException().Message);
                    Fail(entry, "Could not decode the GIF.");
                    yield break;
                }
                // If every holder released the entry during the decode, the result is discarded
                // before any texture is made.
                if (entry.RefCount == 0)
                {
                    Evict(entry);
                    yield break;
                }
                try
                {
                    DecodedStart started = decodeTask.Result;
                    // May evict idle entries. If the budget is still exceeded, the entry fails
                    // before any texture memory is allocated.
                    if (!MakeRoom(started.Decoder.EstimatedBytes))
                    {
                        Fail(entry, "Too many GIF animations near the player.");
                        yield break;
                    }

                    var texture = new Texture2D(started.Decoder.Width, started.Decoder.Height, TextureFormat.RGBA32, false);
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.filterMode = FilterMode.Bilinear;
                    texture.LoadRawTextureData(started.Frame.Rgba);
                    texture.Apply(false, false);

                    entry.Decoder = started.Decoder;
                    entry.EstimatedBytes = started.Decoder.EstimatedBytes;
                    entry.CurrentFrame = started.Frame;
                    entry.Texture = texture;
                    // Starts decoding frame two right away, so it can be ready when the first
                    // delay ends.
                    entry.PendingFrame = DecodeNext(started.Decoder);
                    entry.Status = "";
                    entry.Loading = false;
                    Prune();
                }
                catch (Exception ex)
                {
                    Plugin.Instance.LogWarning("GIF texture failed: " + ex.Message);
                    Fail(entry, "Could not display the GIF.");
                }
            }
        }

        private static void LoadStaticImage(Entry entry, byte[] data, ImageKind kind)
        {
            if (entry.RefCount == 0)
            {
                Evict(entry);
                return;
            }
            // Dimensions come from the file header before decoding, so the memory budget is
            // checked first.
            if (!ImageFile.TryGetStaticSize(data, kind, out int width, out int height))
            {
                Fail(entry, "Image dimensions are invalid or exceed 4096 x 4096.");
                return;
            }
            // Four bytes per pixel; for example, 1024 x 768 gives 3,145,728 bytes.
            long bytes = (long)width * height * 4;
            if (!MakeRoom(bytes))
            {
                Fail(entry, "Too many images near the player.");
                return;
            }

            entry.Status = "Decoding image...";
            Texture2D texture = null;
            try
            {
                // The 2x2 size is a placeholder that LoadImage resizes. Passing true marks the
                // texture non-readable after upload.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The decoded size must equal the header size, so the byte count charged earlier
                // stays correct.
                if (!ImageConversion.LoadImage(texture, data, true) ||
                    texture.width != width || texture.height != height)
                {
                    throw new InvalidOperationException("Image data or dimensions are invalid.");
                }
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                entry.Texture = texture;
                entry.EstimatedBytes = bytes;
                entry.Status = "";
                entry.Loading = false;
                Prune();
            }
            catch (Exception ex)
            {
                // The texture is not yet owned by the entry, so it is destroyed here to avoid
                // leaking it.
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
                Plugin.Instance.LogWarning("Image decode failed: " + ex.Message);
                Fail(entry, "Could not display the image.");
            }
        }

        /// <summary>
        /// At the end of the stream, returns null when only one frame was ever read. Otherwise it
        /// rewinds and returns frame one so the animation loops. Example: for three frames, the
        /// fourth call sees null with FramesRead 3, rewinds, and yields frame one.
        /// </summary>
        private static Task<GifFrame> DecodeNext(GifDecoder decoder)
            => Task.Run(() =>
            {
                GifFrame frame = decoder.ReadNextFrame();
                if (frame != null)
                    return frame;
                if (decoder.FramesRead == 1)
                    return null;
                decoder.Rewind();
                return decoder.ReadNextFrame() ?? throw new InvalidOperationException("GIF lost its first frame after rewind.");
            });

        /// <summary>
        /// Carries the decoder and its first frame out of the worker task as a single result.
        /// </summary>
        private sealed class DecodedStart
        {
            internal readonly GifDecoder Decoder;
            internal readonly GifFrame Frame;

            internal DecodedStart(GifDecoder decoder, GifFrame frame)
            {
                Decoder = decoder;
                Frame = frame;
            }
        }

        /// <summary>
        /// Marks the entry as finished with an error. It is evicted now only if unreferenced;
        /// otherwise Release evicts it when the last holder lets go.
        /// </summary>
        private static void Fail(Entry entry, string message)
        {
            entry.Status = message;
            entry.Loading = false;
            entry.Failed = true;
            entry.FailedAt = Time.realtimeSinceStartup;
            if (entry.RefCount == 0)
                Evict(entry);
        }

        /// <summary>
        /// Evicts idle entries, least recently used first, until both the count and byte limits
        /// hold. ToArray takes a snapshot because Evict removes from the dictionary during the
        /// loop.
        /// </summary>
        private static void Prune()
        {
            long total = Entries.Values.Sum(e => e.EstimatedBytes);
            foreach (Entry entry in Entries.Values.Where(e => e.RefCount == 0 && !e.Loading).OrderBy(e => e.LastUsed).ToArray())
            {
                if (Entries.Count <= MaxEntries && total <= MaxCachedBytes)
                    break;
                total -= entry.EstimatedBytes;
                Evict(entry);
            }
        }

        /// <summary>
        /// Checks only bytes, counting the incoming amount. Example: total 90 MiB, incoming 10 MiB,
        /// one idle 5 MiB entry: after evicting it, 85 + 10 = 95 ≤ 96, so it returns true.
        /// </summary>
        private static bool MakeRoom(long incoming)
        {
            long total = Entries.Values.Sum(e => e.EstimatedBytes);
            foreach (Entry entry in Entries.Values.Where(e => e.RefCount == 0 && !e.Loading).OrderBy(e => e.LastUsed).ToArray())
            {
                if (total + incoming <= MaxCachedBytes)
                    break;
                total -= entry.EstimatedBytes;
                Evict(entry);
            }
            return total + incoming <= MaxCachedBytes;
        }

        /// <summary>
        /// Removes the key only if it still maps to this exact object, so an old entry cannot
        /// remove a newer one for the same URL. Holders keep the object but see Texture as null.
        /// </summary>
        private static void Evict(Entry entry)
        {
            if (Entries.TryGetValue(entry.Url, out Entry current) && ReferenceEquals(current, entry))
                Entries.Remove(entry.Url);
            if (entry.Texture != null)
                UnityEngine.Object.Destroy(entry.Texture);
            entry.Texture = null;
        }
        /// <summary>
        /// Destroys every texture and empties the dictionary, whatever each entry's RefCount.
        /// </summary>
        internal static void Clear()
        {
            foreach (Entry entry in Entries.Values)
            {
                if (entry.Texture != null)
                    UnityEngine.Object.Destroy(entry.Texture);
            }
            Entries.Clear();
        }
    }
}
