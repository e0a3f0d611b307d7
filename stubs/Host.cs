// The host's side of the stand-ins, no game or engine API: what Unity, Valheim and the player do
// around the plug-in (frames, starting the world, spawning the player, keys, typing, the screen).
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace HostStubs
{
    public static class Host
    {
        /// <summary>Every prompt and message shown to the player, in order.</summary>
        public static readonly List<string> Shown = new();

        public static void Show(string line)
        {
            Shown.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>One frame: advances the clocks, runs Start/Update, steps coroutines, then destroys.</summary>
        public static void Step(float seconds) => Engine.Step(seconds);

        /// <summary>Builds the vanilla prefabs, then raises Jotunn's OnVanillaPrefabsAvailable.</summary>
        public static void StartWorld(bool dedicated = false)
        {
            ZNet.instance = new ZNet { m_dedicated = dedicated };
            TextInput.instance = new TextInput();
            MessageHud.instance = new MessageHud();
            Localization.instance = new Localization();
            GameObject sign = new("sign");
            sign.transform.SetParent(PrefabManager.Prefabs.transform, false);
            sign.AddComponent<ZNetView>();
            sign.AddComponent<BoxCollider>();
            sign.AddComponent<Renderer>();
            GameObject text = new("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            text.transform.SetParent(sign.transform, false);
            sign.AddComponent<Sign>().m_textWidget = text.GetComponent<TextMeshProUGUI>();
            PrefabManager.VanillaPrefabsAvailable([sign]);
        }

        public static Player SpawnPlayer(Vector3 position)
        {
            GameObject body = new("Player");
            body.transform.position = position;
            body.AddComponent<CapsuleCollider>();
            return Player.m_localPlayer = body.AddComponent<Player>();
        }

        /// <summary>The local player presses Use on a sign while holding the given keys.</summary>
        public static bool Use(Sign sign, params KeyCode[] held)
        {
            ZInput.s_held.UnionWith(held);
            try { return sign.Interact(Player.m_localPlayer, false, false); }
            finally { ZInput.s_held.Clear(); }
        }

        /// <summary>Types a line into the open prompt: cut to its limit, it goes to the receiver's SetText.</summary>
        public static void Type(string line)
        {
            TextReceiver receiver = TextInput.instance.m_queuedSign ?? throw new InvalidOperationException("No prompt is open.");
            TextInput.instance.m_queuedSign = null;
            receiver.SetText(line.Length > TextInput.instance.m_charLimit ? line[..TextInput.instance.m_charLimit] : line);
        }

        /// <summary>The pixels a texture shows: what its last Apply or LoadImage uploaded.</summary>
        public static byte[] ShownPixels(Texture2D texture) => texture.shown;
    }
}
