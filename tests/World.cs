/*
 * Sets up the shared test world. The static constructor writes a config with AllowHttp on, adds
 * the Plugin to a loader object, starts the host world and spawns the player at the origin, once
 * per process. Tests create posters with Place, advance frames with RunUntil or Run, and read
 * results through Surface, Shown and Status. Dispose destroys the posters and moves the player
 * back to the origin. Server answers the HTTP requests on a loopback port, and ByName fixes the
 * order in which test collections run.
 */
using System.Diagnostics;
using System.Net;
using HostStubs;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

// The plug-in's state is static: one world serves every test, one test at a time, and the unload
// test (ZzUnloadTests) runs last because unloading closes the video cache for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ValheimGifPosters.Tests.ByName", "ValheimGifPosters.Tests")]

namespace ValheimGifPosters.Tests;

/// <summary>
/// An ordinal sort by display name puts ZzUnloadTests after the other capitalized collection names.
/// </summary>
public sealed class ByName : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
}

/// <summary>Loads the plug-in as the example does, with AllowHttp on, and places posters for a test.</summary>
public abstract class WorldTest : IDisposable
{
    /// <summary>
    /// Destroying this object in the unload test is what unloads the plugin.
    /// </summary>
    internal static readonly GameObject Loader = new("BepInEx_Manager");
    internal static readonly Player Player;
    internal static readonly Server Web = new();
    private readonly List<GameObject> _placed = new();

    static WorldTest()
    {
        // The config is written before the Plugin component is added, so the plugin can read
        // AllowHttp = true when it loads.
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText($"BepInEx/config/{Plugin.Guid}.cfg", "[Links]\n# plain HTTP for the loopback server\nAllowHttp = true\n");
        Loader.AddComponent<Plugin>();
        Host.StartWorld();
        Player = Host.SpawnPlayer(Vector3.zero);
        Host.Step(0);
    }

    internal Sign Place(string url = null, float x = 0)
    {
        // Posters go at z = 4, in front of the player at the origin. The x value spreads them
        // apart.
        GameObject poster = UnityEngine.Object.Instantiate(PieceManager.Instance.GetPiece(Plugin.PrefabName).PiecePrefab, new Vector3(x, 0, 4), Quaternion.identity);
        _placed.Add(poster);
        Host.Step(0);
        Sign sign = poster.GetComponent<Sign>();
        // The URL is typed only when Use reports that it opened the sign prompt.
        if (url != null && Host.Use(sign)) Host.Type(url);
        return sign;
    }

    /// <summary>Runs frames of 0.1 s, giving downloads real time, until the condition holds.</summary>
    internal static void RunUntil(Func<bool> condition)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 15, "timed out");
            // Sleeping lets background downloads make real progress, while each step advances game
            // time by 0.1 s.
            Thread.Sleep(10);
            Host.Step(0.1f);
        }
    }

    internal static void Run(float seconds)
    {
        // Steps 0.1 s at a time until at least the requested time has passed.
        for (float t = 0; t < seconds; t += 0.1f) Host.Step(0.1f);
    }

    /// <summary>
    /// Finds the image by object name, including inactive children. Returns null if there is none.
    /// </summary>
    internal static RawImage Surface(Sign poster) => poster.GetComponentsInChildren<RawImage>(true).FirstOrDefault(i => i.gameObject.name == "Image surface");
    /// <summary>
    /// Returns null when the surface is missing or disabled, so a hidden old texture does not count
    /// as shown.
    /// </summary>
    internal static Texture Shown(Sign poster) => Surface(poster) is { enabled: true } surface ? surface.texture : null;
    internal static string Status(Sign poster) => poster.GetComponent<GifPoster>().Status;
    internal static bool Settled(Sign poster) => Status(poster) is { Length: > 0 } status && !status.EndsWith("...");
    /// <summary>
    /// The newest entry in Host.Shown, such as the prompt text.
    /// </summary>
    internal static string LastShown => Host.Shown[^1];

    public void Dispose()
    {
        // Unity's Destroy takes effect at the end of a frame, which is why a Step follows.
        foreach (GameObject poster in _placed) UnityEngine.Object.Destroy(poster);
        Player.transform.position = Vector3.zero;
        Host.Step(0);
    }
}

/// <summary>A loopback HTTP server; each path answers as set and counts its requests.</summary>
internal sealed class Server
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Maps a path, without its leading slash, to the status, content type, body and optional
    /// redirect target to send back.
    /// </summary>
    private readonly Dictionary<string, (int Status, string Type, byte[] Body, string Location)> _routes = new();
    private readonly Dictionary<string, int> _hits = new();
    internal readonly string Root;

    internal Server()
    {
        // Port 0 makes the OS pick a free port. The probe is closed again so HttpListener can bind
        // that port.
        using (var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            Root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        }
        _listener.Prefixes.Add(Root);
        _listener.Start();
        // The accept loop runs in the background for the whole process, and its task is discarded.
        _ = Task.Run(Loop);
    }

    internal string Serve(string path, byte[] body, string type = "application/octet-stream", int status = 200, string location = null)
    {
        // The lock on _routes also guards _hits, because both are touched from the listener loop.
        lock (_routes) _routes[path] = (status, type, body, location);
        return Root + path;
    }

    internal int Hits(string path) { lock (_routes) return _hits.GetValueOrDefault(path); }

    private async Task Loop()
    {
        while (true)
        {
            HttpListenerContext context = await _listener.GetContextAsync();
            string path = context.Request.Url!.AbsolutePath.TrimStart('/');
            (int Status, string Type, byte[] Body, string Location) route;
            lock (_routes)
            {
                // Every request is counted, including paths that have no route.
                _hits[path] = _hits.GetValueOrDefault(path) + 1;
                if (!_routes.TryGetValue(path, out route)) route = (404, "text/plain", "missing"u8.ToArray(), null);
            }
            context.Response.StatusCode = route.Status;
            context.Response.ContentType = route.Type;
            if (route.Location != null) context.Response.RedirectLocation = route.Location;
            context.Response.ContentLength64 = route.Body.Length;
            // A client that disconnects mid-response throws HttpListenerException, which is
            // ignored so the loop keeps serving.
            try { await context.Response.OutputStream.WriteAsync(route.Body); context.Response.Close(); }
            catch (HttpListenerException) { }
        }
    }
}
