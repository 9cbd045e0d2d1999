// Stand-in for the Jotunn modding library: the piece config, the custom piece with its prefab, the
// event raised when the game's prefabs are ready, and the piece manager.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public sealed class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public enum PieceUsages { Decor, Furniture }

    public sealed class RequirementConfig
    {
        public string Item;
        public int Amount;
        public bool Recover;
    }

    public sealed class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        public PieceUsages[] Usage;
        public Sprite Icon;
        public bool AllowedInDungeons;
        public readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();

        public void AddRequirement(string item, int amount, bool recover) => Requirements.Add(new RequirementConfig { Item = item, Amount = amount, Recover = recover });
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        public CustomPiece(string name, bool addZNetView, PieceConfig pieceConfig)
        {
            // A new piece starts as a prefab with a placeholder renderer and a box collider.
            PiecePrefab = new GameObject(name);
            PiecePrefab.AddComponent<MeshRenderer>();
            PiecePrefab.AddComponent<BoxCollider>();
            Config = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        // Called by the host once the game's own prefabs are loaded.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        // The registered pieces by prefab name.
        public readonly Dictionary<string, CustomPiece> Pieces = new Dictionary<string, CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (Pieces.ContainsKey(customPiece.PiecePrefab.name)) return false;
            Pieces.Add(customPiece.PiecePrefab.name, customPiece);
            return true;
        }
    }
}
