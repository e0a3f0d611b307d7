/*
 * Plays one poster's video link as a looping, spatially mixed clip on a child object. The
 * constructor sets up the VideoPlayer and AudioSource and acquires the file from VideoCache. The
 * poster's Update then calls Tick, which waits for the download, prepares the player and enforces
 * a 30 s decoder timeout; OnPrepared checks dimensions and starts playback. Callback errors are
 * stored and turned into Fail on the next Tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Video;

namespace ValheimGifPosters;

/// Plays a downloaded video with spatial audio on a poster.
internal sealed class PosterVideo : IDisposable
{
    /// <summary>
    /// Counts live VideoPlayers across all posters; incremented when one is added, decremented only
    /// in StopPlayer.
    /// </summary>
    private static int ActiveCount;
    /// <summary>
    /// Holds every undisposed object, failed ones included, so Clear reaches them all.
    /// </summary>
    private static readonly HashSet<PosterVideo> Instances = new HashSet<PosterVideo>();
    private readonly GameObject _host;
    private VideoCache.Entry _file;
    private VideoPlayer _player;
    private AudioSource _audio;
    private bool _disposed, _failed;
    private string _playbackError;
    /// <summary>
    /// Zero until Prepare has been started.
    /// </summary>
    private float _prepareAt;
    private int _volume;

    internal Texture Texture => _failed || _player == null || !_player.isPrepared ? null : _player.texture;
    internal string Status { get; private set; } = "Waiting for video...";

    internal PosterVideo(Transform parent, string url, int volume)
    {
        _host = new GameObject("Poster video");
        _host.transform.SetParent(parent, false);
        Instances.Add(this);
        _volume = volume;
        // With four players active this object fails at once, with no player or file; only a new
        // object, after the poster releases this one, can retry.
        if (ActiveCount >= 4)
        {
            _failed = true;
            Status = "Too many videos nearby (maximum 4). Move away and return to retry.";
            return;
        }
        _player = _host.AddComponent<VideoPlayer>();
        ActiveCount++;
        _audio = _host.AddComponent<AudioSource>();
        _audio.playOnAwake = false;
        // Fully 3D sound fading linearly from 2 m out to ViewDistance, with no Doppler, reverb or
        // effects.
        _audio.spatialBlend = 1;
        _audio.rolloffMode = AudioRolloffMode.Linear;
        _audio.minDistance = 2; _audio.maxDistance = GifPoster.ViewDistance; _audio.dopplerLevel = 0;
        _audio.bypassReverbZones = true; _audio.reverbZoneMix = 0;
        _audio.bypassListenerEffects = true; _audio.bypassEffects = true; _audio.volume = volume / 100f;
        _player.playOnAwake = false;
        _player.isLooping = true;
        _player.skipOnDrop = false;
        _player.playbackSpeed = 1;
        _player.source = VideoSource.Url;
        // APIOnly exposes frames only through player.texture, which the Texture property hands to
        // the poster.
        _player.renderMode = VideoRenderMode.APIOnly;
        _player.audioOutputMode = VideoAudioOutputMode.AudioSource;
        _player.controlledAudioTrackCount = 1;
        _player.SetTargetAudioSource(0, _audio);
        _player.EnableAudioTrack(0, true);
        _player.prepareCompleted += OnPrepared;
        _player.errorReceived += OnError;
        _file = VideoCache.Acquire(url);
        // A null entry means VideoCache refused another file.
        if (_file == null) Fail("Too many video files nearby. Move away and return to retry.");
    }

    /// <summary>
    /// Applies the volume even after failure, then promotes a stored callback error, mirrors
    /// download status, turns a failed download into a message, and on the first pass after
    /// completion points the player at the result and calls Prepare.
    /// </summary>
    internal void Tick(int volume)
    {
        _volume = volume;
        if (_audio != null) _audio.volume = volume / 100f;
        if (_failed || _disposed || _player == null || _file == null) return;
        if (_playbackError != null) { string message = _playbackError; _playbackError = null; Fail(message); return; }
        if (!_file.File.IsCompleted) { Status = _file.Status; return; }
        if (_file.File.IsFaulted || _file.File.IsCanceled)
        {
            Exception error = _file.File.Exception?.GetBaseException();
            // Only InvalidDataException messages are shown as they are; other errors get a generic
            // message.
            string message = error is InvalidDataException ? error.Message : "Could not download the video. Check the direct URL and your connection.";
            Fail(message);
            return;
        }
        if (_prepareAt == 0)
        {
            // The tiny offset keeps the value nonzero, since zero marks Prepare as not yet
            // started.
            _prepareAt = Time.realtimeSinceStartup + 0.001f;
            Status = "Preparing video...";
            _player.url = new Uri(_file.File.Result).AbsoluteUri;
            _player.Prepare();
            return;
        }
        if (!_player.isPrepared && Time.realtimeSinceStartup - _prepareAt > 30)
            _playbackError = "Video decoder timed out.";
    }

    private void OnPrepared(VideoPlayer player)
    {
        if (_disposed || _failed) return;
        // Either orientation passes: 1280 × 720 has long side 1280 and short side 720 and is
        // accepted, while 2560 × 1440 is not.
        uint longSide = Math.Max(player.width, player.height), shortSide = Math.Min(player.width, player.height);
        if (player.width == 0 || player.height == 0 || longSide > 1920 || shortSide > 1080)
        {
            _playbackError = "Video dimensions must fit within 1920 × 1080 (landscape) or 1080 × 1920 (portrait).";
            return;
        }
        // Reapplied before Play, since the volume may have changed during preparation.
        if (_audio != null) _audio.volume = _volume / 100f;
        Status = ""; player.Play();
    }
    /// <summary>
    /// The player's own message is replaced by a fixed hint, and Tick turns it into a failure.
    /// </summary>
    private void OnError(VideoPlayer player, string message) { if (!_disposed) _playbackError = "Could not play the video. Try an MP4 with H.264 video and AAC audio."; }
    /// <summary>
    /// The object stays in Instances after failing until Dispose removes it.
    /// </summary>
    private void Fail(string message)
    {
        _failed = true;
        Status = message;
        StopPlayer();
        if (_file != null) VideoCache.Release(_file);
        _file = null;
        Plugin.Instance.LogWarning(message);
    }
    public void Dispose()
    {
        // Runs once; stops playback, releases the file, then deactivates and destroys the host.
        if (_disposed) return;
        _disposed = true;
        Instances.Remove(this);
        StopPlayer();
        if (_file != null) VideoCache.Release(_file);
        _file = null;
        _host.SetActive(false);
        UnityEngine.Object.Destroy(_host);
    }
    /// <summary>
    /// Unhooks callbacks before destroying the player and decrements ActiveCount only when a player
    /// existed, so repeated calls leave the count unchanged.
    /// </summary>
    private void StopPlayer()
    {
        if (_player != null)
        {
            _player.prepareCompleted -= OnPrepared;
            _player.errorReceived -= OnError;
            _player.Stop();
            UnityEngine.Object.Destroy(_player);
            _player = null;
            ActiveCount--;
        }
        _audio?.Stop();
    }
    /// <summary>
    /// Iterates a copy because Dispose removes from Instances.
    /// </summary>
    internal static void Clear() { foreach (PosterVideo active in Instances.ToArray()) active.Dispose(); }
}
