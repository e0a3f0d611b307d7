using HarmonyLib;
using HostStubs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace ValheimGifPosters.Tests;

/// <summary>The jobs a player reaches through a placed poster: load, paste, scale, volume, hover.</summary>
public sealed class PosterTests : WorldTest
{
    [Fact]
    public void LoadRegistersTheMediaPosterOnTheHammer()
    {
        Assert.True(Plugin.AllowHttp.Value);
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Sign), nameof(Sign.Interact))).Owners);
        CustomPiece piece = PieceManager.Instance.GetPiece(Plugin.PrefabName);
        Assert.Equal(("Media poster", "Hammer", "Furniture"), (piece.Config.Name, piece.Config.PieceTable, piece.Config.Category));
        Assert.Equal([("Wood", 2, true)], piece.Config.Requirements);
        Assert.Equal(1024, piece.PiecePrefab.GetComponent<Sign>().m_characterLimit);
        Assert.NotNull(piece.PiecePrefab.GetComponent<GifPoster>());
        Assert.False(piece.PiecePrefab.activeInHierarchy);
    }

    [Fact]
    public void UsePastesAValidUrlAndRefusesOthersWithTheReason()
    {
        Sign poster = Place();
        Assert.False(poster.Interact(Player, true, false));
        Assert.True(Host.Use(poster));
        Assert.Equal("Prompt: Paste a direct image or video URL []", LastShown);
        string url = "https://media.test/" + new string('a', 1100) + ".png";
        Host.Type(url);
        Assert.Equal(url[..1024], poster.GetText());
        Plugin.AllowHttp.Value = false;
        try
        {
            foreach ((string refused, string reason) in new[]
            {
                ("http://media.test/a.png", "URL must start with HTTPS."),
                ("https://user:secret@media.test/a.png", "URL cannot contain credentials. Only the optional #video fragment is allowed."),
                ("https://media.test/a.png#top", "URL cannot contain credentials. Only the optional #video fragment is allowed."),
                ("https://media.test/a.mkv", "This video format is not supported. Use MP4 (H.264/AAC) or WebM (VP8/Vorbis)."),
            })
            {
                Host.Use(poster);
                Host.Type(refused);
                Assert.Equal("Message (Center): " + reason, LastShown);
                Assert.Equal(url[..1024], poster.GetText());
            }
        }
        finally { Plugin.AllowHttp.Value = true; }
    }

    [Fact]
    public void AltUseSetsTheScale()
    {
        Sign poster = Place();
        Vector3 size = poster.transform.localScale;
        Assert.True(Host.Use(poster, KeyCode.LeftAlt));
        Assert.Equal("Prompt: Poster scale (0.25–10×) [1]", LastShown);
        Host.Type("1.5");
        foreach (string wrong in new[] { "abc", "1.255" })
        {
            Host.Use(poster, KeyCode.RightAlt);
            Host.Type(wrong);
            Assert.Equal("Message (Center): Enter a scale from 0.25 to 10 (up to 2 decimal places).", LastShown);
        }
        Run(0.6f);
        Assert.Equal(size.x * 1.5f, poster.transform.localScale.x, 3);
        Assert.StartsWith("Media poster (1.5×, volume 50%)", poster.GetHoverText());

        Sign old = Place(x: 2);
        old.GetComponent<ZNetView>().GetZDO().Set("velvaza_gif_poster_size", 1);
        Run(0.6f);
        Assert.Equal(size.x * 2, old.transform.localScale.x, 3);
    }

    [Fact]
    public void ShiftUseSetsTheVolume()
    {
        Sign poster = Place();
        Assert.True(Host.Use(poster, KeyCode.LeftShift));
        Assert.Equal("Prompt: Poster volume (0–100%; 0 = mute) [50]", LastShown);
        Host.Type("80");
        Host.Use(poster, KeyCode.RightShift);
        Host.Type("101");
        Assert.Equal("Message (Center): Enter a whole number from 0 to 100 (0 = mute).", LastShown);
        Run(0.6f);
        Assert.Equal(80, poster.GetComponent<ZNetView>().GetZDO().GetInt("dranelix_gif_poster_volume"));
        Assert.StartsWith("Media poster (1×, volume 80%)", poster.GetHoverText());
    }

    [Fact]
    public void HoverShowsKeysAndStatusExceptInsideAForeignWard()
    {
        Sign poster = Place(Web.Root + "missing.png");
        RunUntil(() => Status(poster) == "Could not download the image.");
        Assert.Equal("Media poster (1×, volume 50%)\n[<color=yellow><b>E</b></color>] Paste image or video URL" +
            "\n[<color=yellow><b>Alt + E</b></color>] Set poster scale\n[<color=yellow><b>Shift + E</b></color>] Set volume" +
            "\nCould not download the image.", poster.GetHoverText());

        GameObject ward = new("guard_stone");
        PrivateArea area = ward.AddComponent<PrivateArea>();
        try
        {
            int shown = Host.Shown.Count;
            Assert.Equal("", poster.GetHoverText());
            Assert.False(Host.Use(poster));
            Assert.False(Host.Use(poster, KeyCode.LeftAlt));
            Assert.False(Host.Use(poster, KeyCode.LeftShift));
            Assert.Equal(shown, Host.Shown.Count);
            area.m_permitted.Add(Player);
            Assert.True(Host.Use(poster));
        }
        finally { UnityEngine.Object.Destroy(ward); }
    }

    [Fact]
    public void NearbyPlayersPassThroughThePoster()
    {
        Sign poster = Place();
        Collider board = poster.GetComponent<Collider>();
        Assert.True(Physics.GetIgnoreCollision(board, Player.GetCollider()));
    }

    [Fact]
    public void ADedicatedServerBuildsNoDisplay()
    {
        ZNet.instance.m_dedicated = true;
        try
        {
            Sign poster = Place("https://media.test/a.png");
            Run(1);
            Assert.Null(Surface(poster));
            Assert.All(poster.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        }
        finally { ZNet.instance.m_dedicated = false; }
    }
}
