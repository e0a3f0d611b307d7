// Stand-in for the game Valheim (its types live in the global namespace): the sign piece, the
// network view and its ZDO on a single peer that owns everything, the text prompt, the message HUD,
// players, wards, keys and localization, as far as the plug-in and the example call them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HostStubs;
using TMPro;
using UnityEngine;

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Humanoid : MonoBehaviour;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);

    public static List<Player> GetAllPlayers() => s_players;
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
}

public class ZNet
{
    public static ZNet instance;
    public bool m_dedicated;
    private readonly long m_uid = Random.Shared.NextInt64(1, long.MaxValue);

    public bool IsDedicated() => m_dedicated;
    public long GetUID() => m_uid;
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new();

    public string GetString(string name, string defaultValue = "") => m_values.TryGetValue(name, out object value) && value is string text ? text : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object value) && value is int number ? number : defaultValue;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, string value) => m_values[name] = value;
}

public static class ZDOVars
{
    public static readonly string s_text = "text";
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private Dictionary<string, Action<long, object[]>> m_functions;

    private void Awake()
    {
        m_zdo = new ZDO();
        m_functions = new();
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, parameters) => f(sender, (T)parameters[0]);

    /// <summary>This peer owns every object here, so the handler runs at once with its own id.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_functions != null && m_functions.TryGetValue(method, out Action<long, object[]> f)) f(ZNet.instance.GetUID(), parameters);
    }
}

public class Sign : MonoBehaviour, TextReceiver
{
    public TextMeshProUGUI m_textWidget;
    public int m_characterLimit = 50;
    private ZNetView m_nview;
#pragma warning disable CS0414 // read by the plug-in through reflection
    private bool m_isViewable;
#pragma warning restore CS0414

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateText();
    }

    private void UpdateText()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_isViewable = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || TextInput.instance == null) return false;
        TextInput.instance.RequestText(this, "Write on the sign", m_characterLimit);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetText() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, "") : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_text, text);
        UpdateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize("Sign \"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] Write");
}

public class TextInput
{
    public static TextInput instance;
    internal TextReceiver m_queuedSign;
    internal int m_charLimit;

    /// <summary>Opens the prompt with the topic and the receiver's current text.</summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        Host.Show($"Prompt: {topic} [{sign.GetText()}]");
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fixAmount = false, bool silent = false) =>
        Host.Show($"Message ({type}): {text}");
}

/// <summary>A ward: inside its radius, only the players it admits have access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 32;
    public List<Player> m_permitted = new();

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(area => area.enabled && area.gameObject.activeInHierarchy &&
            Vector3.Distance(area.transform.position, point) <= area.m_radius + radius && !area.m_permitted.Contains(Player.m_localPlayer));
}

public static class ZInput
{
    internal static readonly HashSet<KeyCode> s_held = new();
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new() { ["$KEY_Use"] = "E" };

    public string Localize(string text) => m_words.Aggregate(text, (result, word) => result.Replace(word.Key, word.Value));
}
