// Stand-in for the Jötunn modding library, written for this mod: only the members that the mod, the
// example and the tests call. PrefabManager tells mods when the game's prefabs are in; PieceManager
// keeps the hammer tabs, registers a piece's prefab with the prefab scene so that it resolves by
// name, and puts enabled pieces into their tool's piece table with their recipe and station.
using System;
using System.Collections.Generic;
using System.Linq;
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

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class CraftingStations
    {
        public const string Forge = "forge";
    }

    public static class PieceUsages
    {
        public const string Decor = "Decor";
    }

    public class PieceConfig
    {
        internal readonly List<(string Item, int Amount, bool Recover)> requirements = new List<(string, int, bool)>();
        public bool Enabled = true;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public string[] Usage;

        public void AddRequirement(string item, int amount, bool recover) => requirements.Add((item, amount, recover));
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            PiecePrefab = prefab;
            Config = config;
        }

        public GameObject PiecePrefab { get; }
        internal PieceConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnPrefabsRegistered;

        internal static void PrefabsRegistered() => OnPrefabsRegistered?.Invoke();

        public GameObject GetPrefab(string name) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
    }

    public class PieceManager
    {
        private readonly List<string> categories = new List<string>();
        private readonly List<CustomPiece> pieces = new List<CustomPiece>();

        public static PieceManager Instance { get; private set; } = new PieceManager();

        /// <summary>A fresh start of the game process, for tests.</summary>
        internal static void Reset() => Instance = new PieceManager();

        public void AddPieceCategory(string name)
        {
            if (!categories.Contains(name)) categories.Add(name);
        }

        public List<string> GetPieceCategories() => categories.ToList();

        public bool AddPiece(CustomPiece customPiece)
        {
            var prefab = customPiece.PiecePrefab;
            var config = customPiece.Config;
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece || pieces.Any(other => other.PiecePrefab.name == prefab.name)) return false;
            pieces.Add(customPiece);
            ZNetScene.instance.m_prefabs.Add(prefab);
            piece.m_category = config.Category;
            piece.m_craftingStation = config.CraftingStation;
            piece.m_resources = config.requirements.Select(requirement =>
            {
                var item = ObjectDB.instance.GetItemPrefab(requirement.Item);
                return new Piece.Requirement { m_resItem = item ? item.GetComponent<ItemDrop>() : null, m_amount = requirement.Amount, m_recover = requirement.Recover };
            }).ToArray();
            var tool = ObjectDB.instance.GetItemPrefab(config.PieceTable);
            if (config.Enabled && tool) tool.GetComponent<PieceTable>().m_pieces.Add(prefab);
            return true;
        }
    }
}
