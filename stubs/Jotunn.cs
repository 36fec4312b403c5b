// Stand-in for Jotunn, the modding library: working prefab and piece registries, a plain renderer,
// the piece configs and a console logger.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }

    public static class Logger
    {
        public static void LogInfo(object data) => Console.WriteLine("[Info] " + data);

        public static void LogError(object data) => Console.WriteLine("[Error] " + data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public RequirementConfig[] Requirements;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;

        /// <summary>
        /// amountPerLevel and recover are dropped here, while Jotunn keeps them.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover) => (Item, Amount) = (item, amount);
    }

    public static class PieceTables { public const string Hammer = "_HammerPieceTable"; }

    public static class PieceCategories { public const string Crafting = "Crafting"; }

    public static class CraftingStations { public const string ArtisanTable = "piece_artisanstation"; }

    public class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public Piece Piece;
        public PieceConfig PieceConfig;

        /// <summary>
        /// fixReference is ignored here; Jotunn uses it to resolve mock references.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config) =>
            (PiecePrefab, Piece, PieceConfig) = (prefab, prefab.GetComponent<Piece>(), config);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        public void AddPrefab(GameObject prefab) => _prefabs[prefab.name] = prefab;

        /// <summary>
        /// Only prefabs added to this stub are found, while Jotunn also looks up the game's own
        /// prefabs.
        /// </summary>
        public GameObject GetPrefab(string name) => _prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

        public GameObject CreateClonedPrefab(string name, GameObject prefabToClone)
        {
            // The clone is woken through Instantiate, so its Awake and OnEnable run; Jotunn clones
            // under an inactive holder, where they don't.
            GameObject clone = UnityEngine.Object.Instantiate(prefabToClone, prefabToClone.transform.position, Quaternion.identity);
            clone.name = name;
            AddPrefab(clone);
            return clone;
        }

        // Called by the host once the game's prefabs are in.
        public void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class PieceManager
    {
        private readonly Dictionary<string, CustomPiece> _pieces = new Dictionary<string, CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        public void AddPiece(CustomPiece customPiece) => _pieces[customPiece.PiecePrefab.name] = customPiece;

        public CustomPiece GetPiece(string pieceName) => _pieces.TryGetValue(pieceName, out CustomPiece piece) ? piece : null;
    }

    // A renderer: plain stand-in, every render is a blank sprite.
    public class RenderManager
    {
        public static readonly Quaternion IsometricRotation = Quaternion.identity;

        public static RenderManager Instance { get; } = new RenderManager();

        public Sprite Render(RenderRequest renderRequest) => new Sprite();

        public class RenderRequest
        {
            public RenderRequest(GameObject target) { }

            public Quaternion Rotation;
            public float FieldOfView, DistanceMultiplier;
            public int Width, Height;
        }
    }
}
