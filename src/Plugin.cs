/*
 * BepInEx entry point that binds the AllowHttp setting and applies the assembly's Harmony patches.
 * Once Jotunn has vanilla prefabs, it registers the poster piece as a copy of the vanilla sign
 * carrying a GifPoster. It drives GifCache each frame and, on unload, clears GifCache, PosterVideo
 * and VideoCache.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimGifPosters;

/// <summary>
/// Jotunn is a hard dependency, and every peer must run the mod with a matching minor version.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "dranelix.valheim.gifposters";
    public const string Name = "Valheim GIF Posters";
    public const string Version = "1.1.0";
    public const string PrefabName = "piece_velvaza_gif_poster";
    internal static Plugin Instance { get; private set; }
    /// <summary>
    /// Read by GifPoster when validating links; off by default.
    /// </summary>
    internal static ConfigEntry<bool> AllowHttp { get; private set; }
    private Harmony _harmony;

    private void Awake()
    {
        Instance = this;
        AllowHttp = Config.Bind("Links", "AllowHttp", false,
            "Allow plain HTTP image/video URLs. HTTPS is enabled by default. All clients fetch the URL directly.");
        // Pieces defined as prefabs must be added at OnVanillaPrefabsAvailable (earlier = invalid).
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPoster;
        _harmony = new Harmony(Guid);
        _harmony.PatchAll();
        Logger.LogInfo($"{Name} {Version} loaded");
    }

    /// <summary>
    /// Unsubscribes itself first so it runs once. The piece copies the vanilla sign into the
    /// Hammer's furniture tab for 2 recoverable wood; registration stops with an error if the sign
    /// has no Sign component.
    /// </summary>
    private void RegisterPoster()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPoster;
        PieceConfig config = new PieceConfig
        {
            Name = "Media poster",
            Description = "A frameless poster for images and looping videos with spatial audio and adjustable volume",
            PieceTable = PieceTables.Hammer,
            Category = PieceCategories.Furniture
        };
        config.AddRequirement("Wood", 2, true);
        CustomPiece poster = new CustomPiece(PrefabName, "sign", config);
        Sign sign = poster.PiecePrefab.GetComponent<Sign>();
        if (sign == null)
        {
            Logger.LogError("The vanilla sign prefab has no Sign component; poster was not registered.");
            return;
        }
        // Long enough for direct Discord/Tenor image URLs while staying below ZDO string limits.
        sign.m_characterLimit = GifUrl.MaxLength;
        // Added to the prefab, so every placed poster carries one.
        poster.PiecePrefab.AddComponent<GifPoster>();
        if (!PieceManager.Instance.AddPiece(poster))
            Logger.LogError("Could not register the GIF poster piece.");
    }

    private void Update()
    {
        // Unscaled time keeps the cache ticking regardless of Time.timeScale.
        GifCache.Tick(Time.unscaledDeltaTime);
    }

    /// <summary>
    /// Undoes Awake's subscription and patches and frees all cached media and playing videos.
    /// </summary>
    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPoster;
        _harmony?.UnpatchAll(Guid);
        GifCache.Clear();
        PosterVideo.Clear();
        VideoCache.Clear();
    }

    /// <summary>
    /// Expose the plugin's protected logger to other classes through Instance.
    /// </summary>
    internal void LogError(string message) => Logger.LogError(message);
    internal void LogWarning(string message) => Logger.LogWarning(message);
    internal void LogInfo(string message) => Logger.LogInfo(message);
}
