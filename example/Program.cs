// The start: does the host's part around the plug-in, as BepInEx, Valheim and a player would.
// dotnet run --project example -- [--scale S] [--volume V] [--seconds N] URL...
using System.Diagnostics;
using System.Security.Cryptography;
using HostStubs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValheimGifPosters;

string? scale = null, volume = null;
float seconds = 5;
List<string> urls = new();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--scale") scale = args[++i];
    else if (args[i] == "--volume") volume = args[++i];
    else if (args[i] == "--seconds") seconds = float.Parse(args[++i]);
    else urls.Add(args[i]);
}

// BepInEx adds the plug-in to a GameObject; the world then builds the vanilla prefabs.
GameObject loader = new("BepInEx_Manager");
loader.AddComponent<Plugin>();
Host.StartWorld();
CustomPiece piece = PieceManager.Instance.GetPiece(Plugin.PrefabName);
Console.WriteLine($"{piece.Config.PieceTable} piece: {piece.Config.Name} ({piece.Config.Category}) - {piece.Config.Description}; needs " +
    string.Join(", ", piece.Config.Requirements.Select(r => $"{r.Amount} {r.Item}")));

Player player = Host.SpawnPlayer(Vector3.zero);
List<Sign> posters = urls.Select((_, i) => UnityEngine.Object.Instantiate(piece.PiecePrefab, new Vector3(i * 3, 0, 4), Quaternion.identity).GetComponent<Sign>()).ToList();
// Placed pieces start on the next frame, before the player can reach them.
Host.Step(0);
for (int i = 0; i < urls.Count; i++)
{
    Sign poster = posters[i];
    Host.Use(poster);
    Host.Type(urls[i]);
    if (scale != null && Host.Use(poster, KeyCode.LeftAlt)) Host.Type(scale);
    if (volume != null && Host.Use(poster, KeyCode.LeftShift)) Host.Type(volume);
}

Stopwatch clock = Stopwatch.StartNew();
TimeSpan last = TimeSpan.Zero;
for (int second = 1; second <= Math.Ceiling(seconds); second++)
{
    while (clock.Elapsed.TotalSeconds < Math.Min(second, seconds))
    {
        Thread.Sleep(16);
        Host.Step((float)(clock.Elapsed - last).TotalSeconds);
        last = clock.Elapsed;
    }
    for (int i = 0; i < posters.Count; i++)
        Console.WriteLine($"{second}s poster{i + 1}: {posters[i].GetHoverText().Replace("\n", " | ")}; scale {posters[i].transform.localScale.x}; shows {Shows(posters[i])}");
}

for (int i = 0; i < posters.Count; i++)
    if (Surface(posters[i]) is { enabled: true, texture: Texture2D texture })
        File.WriteAllBytes($"poster{i + 1}.png", ImageConversion.EncodeToPNG(texture));

// The game quits: BepInEx's object is destroyed at the end of the frame.
UnityEngine.Object.Destroy(loader);
Host.Step(0);

static RawImage? Surface(Sign poster) => poster.GetComponentsInChildren<RawImage>(true).FirstOrDefault(image => image.gameObject.name == "Image surface");

static string Shows(Sign poster) => Surface(poster) switch
{
    { enabled: true, texture: Texture2D t } => $"{t.width}x{t.height} #{Convert.ToHexString(SHA256.HashData(Host.ShownPixels(t)))[..8]}",
    { enabled: true, texture: Texture t } => $"{t.width}x{t.height}",
    _ => "placeholder",
};
