// Stand-in for Jotunn, the modding library that registers custom pieces: the piece config, a piece
// copied from a vanilla prefab, the event raised once the vanilla prefabs exist, and the registry.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforce;
        public VersionStrictness EnforceSameVersion { get; } = strictness;
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Furniture = "Furniture";
    }

    public sealed class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        public readonly List<(string Item, int Amount, bool Recover)> Requirements = new();

        public void AddRequirement(string item, int amount, bool recover) => Requirements.Add((item, amount, recover));
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        /// <summary>A renamed copy of the vanilla prefab, kept inactive: a prefab, not a placed object.</summary>
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }

        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            PiecePrefab = Managers.PrefabManager.CopyVanilla(baseName);
            PiecePrefab.name = name;
            Config = config;
        }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;
        private static readonly Dictionary<string, GameObject> Vanilla = new();
        /// <summary>Prefabs sit under this inactive object, so they never wake.</summary>
        internal static readonly GameObject Prefabs = CreateInactive();

        private static GameObject CreateInactive()
        {
            GameObject holder = new("Prefabs");
            holder.SetActive(false);
            return holder;
        }

        internal static void VanillaPrefabsAvailable(IEnumerable<GameObject> prefabs)
        {
            foreach (GameObject prefab in prefabs) Vanilla[prefab.name] = prefab;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        internal static GameObject CopyVanilla(string name) => Engine.Copy(Vanilla[name], Prefabs.transform);
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new();
        private readonly Dictionary<string, CustomPiece> _pieces = new();

        public bool AddPiece(CustomPiece customPiece) => _pieces.TryAdd(customPiece.PiecePrefab.name, customPiece);

        public CustomPiece GetPiece(string pieceName) => _pieces.GetValueOrDefault(pieceName);
    }
}
