// Stand-in for Jotunn, the mod library, which can't be had here: only the members that the plug-in
// calls. A CustomPiece copies a vanilla prefab and names its Piece from the config; PieceManager
// hands it to ZNetScene; ZNetScene raises OnVanillaPrefabsAvailable. The tags are tags only: the
// version check and the admin config sync are network features, not rebuilt.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
        }

        public string Item { get; }
        public int Amount { get; }
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        // PiecePrefab stays null when ZNetScene has no prefab baseName.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            GameObject original = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(baseName) : null;
            Config = pieceConfig;
            if (original == null)
                return;
            PiecePrefab = Object.Instantiate(original, Managers.PrefabManager.Container);
            PiecePrefab.name = name;
            Piece piece = PiecePrefab.GetComponent<Piece>();
            piece.m_name = pieceConfig.Name;
            piece.m_description = pieceConfig.Description;
        }

        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject s_container;

        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Custom prefabs are kept under an inactive holder, so they don't wake.
        internal static Transform Container
        {
            get
            {
                if (s_container == null)
                {
                    s_container = new GameObject("JotunnPrefabs");
                    s_container.SetActive(false);
                }
                return s_container.transform;
            }
        }
    }

    public class PieceManager
    {
        public static readonly PieceManager Instance = new PieceManager();

        private readonly Dictionary<string, CustomPiece> m_pieces = new Dictionary<string, CustomPiece>();

        // Adds the prefab to ZNetScene's prefabs and keeps the piece, with the piece table its config names.
        public bool AddPiece(CustomPiece customPiece)
        {
            ZNetScene.instance.AddPrefab(customPiece.PiecePrefab);
            m_pieces[customPiece.PiecePrefab.name] = customPiece;
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => m_pieces.TryGetValue(pieceName, out CustomPiece p) ? p : null;
    }
}
