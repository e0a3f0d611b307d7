/*
 * Holds the link rules for posters: TryValidate decides which sign texts count as links, IsVideo
 * routes a link to video or image playback, and two helpers rewrite a link before fetching.
 */
using System;
using System.IO;

namespace ValheimGifPosters;

internal static class GifUrl
{
    internal const int MaxLength = 1024;

    /// <summary>
    /// A link is a video when it has the #video fragment or its path ends in one of these
    /// extensions, case-insensitively; unparsable text is never a video.
    /// </summary>
    internal static bool IsVideo(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri)) return false;
        return uri.Fragment.Equals("#video", StringComparison.OrdinalIgnoreCase) ||
               Path.GetExtension(uri.AbsolutePath).ToLowerInvariant() is ".mp4" or ".mpg" or ".m4v" or ".mov" or ".avi" or ".wmv" or ".asf" or ".ogv" or ".webm" or ".mpeg";
    }

    /// <summary>
    /// Keeps scheme, host, path and query and drops the fragment, so the #video marker is not
    /// requested.
    /// </summary>
    internal static string VideoDownloadUrl(string value)
    {
        Uri uri = new Uri(value);
        return uri.GetLeftPart(UriPartial.Query);
    }

    /// <summary>
    /// For that one media host only, rewrites format=webp or format=avif query parameters to
    /// format=png, keeping the others in order: width=200&amp;format=webp becomes
    /// width=200&amp;format=png. Other links, or links without a query, return unchanged.
    /// </summary>
    internal static string ForDownload(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) ||
            !uri.Host.Equals("media.discordapp.net", StringComparison.OrdinalIgnoreCase))
            return value;
        int queryStart = value.IndexOf('?');
        if (queryStart < 0) return value;
        string[] query = value.Substring(queryStart + 1).Split('&');
        bool changed = false;
        for (int i = 0; i < query.Length; i++)
        {
            if (!query[i].Equals("format=webp", StringComparison.OrdinalIgnoreCase) &&
                !query[i].Equals("format=avif", StringComparison.OrdinalIgnoreCase)) continue;
            query[i] = "format=png";
            changed = true;
        }
        return changed ? value.Substring(0, queryStart + 1) + string.Join("&", query) : value;
    }

    /// <summary>
    /// Blank text is valid and means no media. Otherwise the link must be at most 1024 characters,
    /// without surrounding whitespace, absolute and HTTPS (or HTTP when allowed). It also needs a
    /// host, no user info, no fragment but #video, and no listed container extension; error carries
    /// the message on failure.
    /// </summary>
    internal static bool TryValidate(string value, bool allowHttp, out string error)
    {
        error = "";
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (value.Length > MaxLength || value != value.Trim() || !Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
        { error = "Invalid image or video URL."; return false; }
        if (uri.Scheme != Uri.UriSchemeHttps && (!allowHttp || uri.Scheme != Uri.UriSchemeHttp))
        { error = allowHttp ? "URL must start with HTTP or HTTPS." : "URL must start with HTTPS."; return false; }
        if (string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo) ||
            uri.Fragment.Length > 0 && !uri.Fragment.Equals("#video", StringComparison.OrdinalIgnoreCase))
        { error = "URL cannot contain credentials. Only the optional #video fragment is allowed."; return false; }
        string[] unsuitableVideos = [".mkv", ".flv", ".mts", ".vob", ".3gp", ".ts", ".m2ts"];
        if (Array.Exists(unsuitableVideos, extension => extension == Path.GetExtension(uri.AbsolutePath).ToLowerInvariant()))
        { error = "This video format is not supported. Use MP4 (H.264/AAC) or WebM (VP8/Vorbis)."; return false; }
        return true;
    }
}
