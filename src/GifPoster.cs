/*
 * Turns a sign piece into a media poster whose link is the sign's own text, synced through its
 * ZDO. Start caches components and registers the scale and volume RPCs. Update builds the overlay
 * once on clients, then every half second re-reads scale, volume and link from the ZDO. It loads
 * media through PosterVideo or GifCache only for a nearby, viewable poster, and shows either the
 * texture or a placeholder outline. Edits arrive through the TextReceiver methods, where
 * _editingVolume decides which value SetText parses and sends to the ZDO owner.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimGifPosters;

/// <summary>
/// Replaces the vanilla sign's text face with an image or video surface drawn through a RawImage overlay.
/// </summary>
public sealed class GifPoster : MonoBehaviour, TextReceiver
{
    /// <summary>
    /// Shared radius in metres for loading media and ignoring player collisions; PosterVideo also
    /// uses it as the audio's maximum distance.
    /// </summary>
    internal const float ViewDistance = 28f;
    /// <summary>
    /// Per-poster settings are stored as whole percents; the older size key is read only while the
    /// scale key is still zero (see ReadScale).
    /// </summary>
    private const string ScaleKey = "velvaza_gif_poster_scale100";
    private const string LegacySizeKey = "velvaza_gif_poster_size";
    /// <summary>
    /// RPC names are plain strings that Start registers and SetText invokes, so every peer must use
    /// the same text.
    /// </summary>
    private const string SetScaleRpc = "DraneLixGifPosterSetScale";
    private const string VolumeKey = "dranelix_gif_poster_volume";
    private const string SetVolumeRpc = "DraneLixGifPosterSetVolume";
    /// <summary>
    /// Resolved once by reflection; if the field is absent this is null, the poster never counts as
    /// viewable and no media loads.
    /// </summary>
    private static readonly FieldInfo ViewableField = AccessTools.Field(typeof(Sign), "m_isViewable");
    private Sign _sign;
    private ZNetView _view;
    private RawImage _image;
    private RawImage[] _placeholder;
    private GifCache.Entry _entry;
    private PosterVideo _video;
    private string _url = "";
    /// <summary>
    /// Time.time before which Update skips its periodic work.
    /// </summary>
    private float _nextCheck;
    /// <summary>
    /// Captured in Start so scaling always multiplies the prefab's size instead of compounding on
    /// the last applied scale.
    /// </summary>
    private Vector3 _originalScale;
    private Collider[] _colliders = [];
    private int _scalePercent = PosterScale.DefaultPercent;
    private int _volumePercent = PosterVolume.DefaultPercent;
    /// <summary>
    /// Set by RequestScaleInput or RequestVolumeInput and read by GetText and SetText to tell a
    /// volume edit from a scale edit.
    /// </summary>
    private bool _editingVolume;
    /// <summary>
    /// Video status takes precedence over image status; empty when nothing is loaded.
    /// </summary>
    internal string Status => _video?.Status ?? _entry?.Status ?? "";
    /// <summary>
    /// Example: 150 percent reads 1.5×, with the current culture's decimal separator.
    /// </summary>
    internal string ScaleLabel => PosterScale.Format(_scalePercent) + "×";
    internal string VolumeLabel => _volumePercent + "%";

    private void Start()
    {
        _sign = GetComponent<Sign>();
        _view = GetComponent<ZNetView>();
        _originalScale = transform.localScale;
        // Captured once, inactive children included, for IgnorePlayerCollisions.
        _colliders = GetComponentsInChildren<Collider>(true);
        // Registered on every peer so whichever peer owns the ZDO can handle the request.
        _view?.Register<int>(SetScaleRpc, OnSetScale);
        _view?.Register<int>(SetVolumeRpc, OnSetVolume);
        if (_view != null && _view.IsValid()) IgnorePlayerCollisions();
    }

    /// <summary>
    /// Hides every renderer under the piece, draws the placeholder inside the sign text's rect,
    /// adds the media surface and turns off the text so the raw link is not shown. Dedicated
    /// servers and signs without a text widget get nothing.
    /// </summary>
    private void InitializeDisplay()
    {
        if (_sign == null || _sign.m_textWidget == null || (ZNet.instance != null && ZNet.instance.IsDedicated()))
            return;

        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        RectTransform parent = _sign.m_textWidget.rectTransform;
        // Each edge is anchored along one side, so the anchors stretch it along that side and
        // sizeDelta gives it 4 units of thickness across it.
        _placeholder =
        [
            CreatePlaceholderFill(parent),
            CreateOutlineEdge(parent, "Bottom", new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 4)),
            CreateOutlineEdge(parent, "Top", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, 4)),
            CreateOutlineEdge(parent, "Left", new Vector2(0, 0), new Vector2(0, 1), new Vector2(4, 0)),
            CreateOutlineEdge(parent, "Right", new Vector2(1, 0), new Vector2(1, 1), new Vector2(4, 0))
        ];

        // Stretches over the whole text rect; FitInParent then shrinks it to the media's aspect
        // ratio instead of distorting it.
        GameObject gifObject = new GameObject("Image surface", typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
        RectTransform rect = gifObject.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
        gifObject.GetComponent<AspectRatioFitter>().aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        _image = gifObject.GetComponent<RawImage>();
        _image.raycastTarget = false;
        _image.enabled = false;
        _sign.m_textWidget.enabled = false;
    }

    private void Update()
    {
        // Every setting lives in the ZDO, so nothing runs without a valid view.
        if (_view == null || !_view.IsValid()) return;

        if (_image == null && (ZNet.instance == null || !ZNet.instance.IsDedicated()))
        {
            InitializeDisplay();
        }
        // Everything below runs at most twice a second.
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.5f;
        // Repeated so players who come within range after Start also pass through the poster.
        IgnorePlayerCollisions();
        int scale = ReadScale(_view.GetZDO());
        _volumePercent = ReadVolume(_view.GetZDO());
        if (scale != _scalePercent)
        {
            _scalePercent = scale;
            // Example: a stored 250 scales the original size by 2.5.
            transform.localScale = _originalScale * (scale / 100f);
        }
        // Dedicated servers stop here after syncing scale.
        if (_image == null) return;

        string url = _view.GetZDO().GetString(ZDOVars.s_text, "");
        // Text that fails validation counts as no link, so the placeholder shows.
        if (!GifUrl.TryValidate(url, Plugin.AllowHttp.Value, out _))
            url = "";

        bool near = Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) <= ViewDistance;
        bool viewable = _sign != null && ViewableField?.GetValue(_sign) is true;
        // While out of range or not viewable this releases on every pass, which finds nothing left
        // to free after the first.
        if (url != _url || !near || !viewable)
        {
            Release();
            _url = url;
        }
        // Retry a failed load after a grace period.
        if ((_entry?.Failed ?? false) && Time.realtimeSinceStartup - _entry.FailedAt >= 30f)
            Release();
        // Load only for a nearby, viewable poster so distant saved worlds stay cheap.
        if (near && viewable && _entry == null && _video == null && _url.Length > 0)
        {
            // Video links go to PosterVideo with the current volume; everything else is an image
            // shared through GifCache.
            if (GifUrl.IsVideo(_url))
                _video = new PosterVideo(transform, _url, _volumePercent);
            else
                _entry = GifCache.Acquire(_url);
        }
        // Volume is pushed every pass, so a change written by another peer reaches the audio
        // within half a second.
        _video?.Tick(_volumePercent);
        Texture texture = _video?.Texture ?? _entry?.Texture;
        if (texture != null)
        {
            _image.texture = texture;
            // Example: a 640 × 360 texture gives an aspect ratio of about 1.78.
            _image.GetComponent<AspectRatioFitter>().aspectRatio = (float)texture.width / texture.height;
            _image.enabled = true;
            SetPlaceholderVisible(false);
        }
        else
        {
            // While loading, after a failure or with no link, the surface is cleared and the
            // outline shows.
            _image.texture = null;
            _image.enabled = false;
            SetPlaceholderVisible(true);
        }
    }

    private void OnDestroy() => Release();
    private void OnDisable() => Release();

    /// <summary>
    /// For each player within ViewDistance with an active capsule, turns off contact with every
    /// enabled, active, non-trigger poster collider, skipping pairs already ignored; triggers keep
    /// working.
    /// </summary>
    private void IgnorePlayerCollisions()
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || Vector3.Distance(player.transform.position, transform.position) > ViewDistance) continue;
            CapsuleCollider playerCollider = player.GetCollider();
            if (playerCollider == null || !playerCollider.enabled || !playerCollider.gameObject.activeInHierarchy) continue;
            foreach (Collider posterCollider in _colliders)
            {
                if (posterCollider == null || posterCollider.isTrigger || !posterCollider.enabled || !posterCollider.gameObject.activeInHierarchy || Physics.GetIgnoreCollision(posterCollider, playerCollider)) continue;
                Physics.IgnoreCollision(posterCollider, playerCollider);
            }
        }
    }
    /// <summary>
    /// Sets the mode before opening the dialog, because TextInput later calls GetText and SetText
    /// on this receiver; returns false without a valid view or dialog.
    /// </summary>
    internal bool RequestScaleInput()
    {
        if (_view == null || !_view.IsValid() || TextInput.instance == null) return false;
        _editingVolume = false;
        TextInput.instance.RequestText(this, "Poster scale (0.25–10×)", 12);
        return true;
    }

    internal bool RequestVolumeInput()
    {
        if (_view == null || !_view.IsValid() || TextInput.instance == null) return false;
        _editingVolume = true;
        // Three characters are enough for 100.
        TextInput.instance.RequestText(this, "Poster volume (0–100%; 0 = mute)", 3);
        return true;
    }

    /// <summary>
    /// Prefills the dialog with the value stored in the ZDO, or the cached field when the view is
    /// invalid; scale is shown as a factor, volume as a plain number.
    /// </summary>
    public string GetText() => _editingVolume
        ? (_view != null && _view.IsValid() ? ReadVolume(_view.GetZDO()) : _volumePercent).ToString()
        : PosterScale.Format(_view != null && _view.IsValid() ? ReadScale(_view.GetZDO()) : _scalePercent);

    /// <summary>
    /// Invalid input shows a centred hint and sends nothing. Valid input is sent only if the local
    /// player passes the ward access check at the poster, and it takes effect once the owner's
    /// handler writes the ZDO.
    /// </summary>
    public void SetText(string text)
    {
        if (_editingVolume)
        {
            if (!PosterVolume.TryParse(text, out int percent))
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "Enter a whole number from 0 to 100 (0 = mute).");
                return;
            }
            if (_view != null && _view.IsValid() && PrivateArea.CheckAccess(transform.position, 0f, true, false))
                _view.InvokeRPC(SetVolumeRpc, percent);
            return;
        }
        // Example: 1,25 parses as 125 percent.
        if (!PosterScale.TryParse(text, out int percentScale))
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Enter a scale from 0.25 to 10 (up to 2 decimal places).");
            return;
        }
        if (_view == null || !_view.IsValid() || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        _view.InvokeRPC(SetScaleRpc, percentScale);
    }

    /// <summary>
    /// Only the owner writes, and out-of-range values are dropped; other peers see the change on
    /// their next periodic read.
    /// </summary>
    private void OnSetScale(long sender, int percent)
    {
        if (!PosterScale.IsValid(percent) || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
        _view.GetZDO().Set(ScaleKey, percent);
    }

    private void OnSetVolume(long sender, int percent)
    {
        if (!PosterVolume.IsValid(percent) || _view == null || !_view.IsValid() || !_view.IsOwner()) return;
        _view.GetZDO().Set(VolumeKey, percent);
    }

    private static int ReadVolume(ZDO zdo)
    {
        // A missing key or a value outside PosterVolume's range gives the default.
        int percent = zdo.GetInt(VolumeKey, PosterVolume.DefaultPercent);
        return PosterVolume.IsValid(percent) ? percent : PosterVolume.DefaultPercent;
    }

    /// <summary>
    /// Zero means the scale key was never written, so the legacy size decides: 1 gives 200, 2 gives
    /// 400, anything else 100. A nonzero value outside 25–1000 falls back to 100.
    /// </summary>
    private static int ReadScale(ZDO zdo)
    {
        int percent = zdo.GetInt(ScaleKey, 0);
        return percent == 0 ? PosterScale.FromLegacySize(zdo.GetInt(LegacySizeKey, 0)) : PosterScale.IsValid(percent) ? percent : PosterScale.DefaultPercent;
    }

    private static RawImage CreateOutlineEdge(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 size)
    {
        GameObject edge = new GameObject("Poster outline " + name, typeof(RectTransform), typeof(RawImage));
        RectTransform rect = edge.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = size;
        rect.anchoredPosition = Vector2.zero;
        RawImage image = edge.GetComponent<RawImage>();
        image.color = new Color(0.65f, 0.85f, 1, 0.7f);
        image.raycastTarget = false;
        return image;
    }

    private static RawImage CreatePlaceholderFill(RectTransform parent)
    {
        GameObject fill = new GameObject("Image poster placeholder", typeof(RectTransform), typeof(RawImage));
        RectTransform rect = fill.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        RawImage image = fill.GetComponent<RawImage>();
        image.color = new Color(0.25f, 0.45f, 0.55f, 0.2f);
        image.raycastTarget = false;
        return image;
    }

    private void SetPlaceholderVisible(bool visible)
    {
        // Does nothing before InitializeDisplay has run.
        if (_placeholder == null) return;
        foreach (RawImage surface in _placeholder) surface.enabled = visible;
    }

    /// <summary>
    /// Disposes the video, hands the image entry back to GifCache and clears the surface; both
    /// references are nulled, so Update can load afresh and a repeat call only re-shows the
    /// placeholder.
    /// </summary>
    private void Release()
    {
        _video?.Dispose();
        _video = null;
        if (_entry != null) GifCache.Release(_entry);
        _entry = null;
        if (_image != null)
        {
            _image.texture = null;
            _image.enabled = false;
        }
        SetPlaceholderVisible(true);
    }
}
