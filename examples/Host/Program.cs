/*
 * Sets up the game's prefabs, loads the plug-in the way BepInEx does, and prints what the
 * plug-in's piece looks like and how lightning hits turn out. Load registers the prefabs with the
 * PrefabManager singleton, adds the plug-in type as a component, and then fires the
 * vanilla-prefabs-available event. Main then looks up the plug-in's piece through PieceManager,
 * prints it and builds it. It runs Strike once with the plug-in loaded and once after destroying
 * its loader, so the two results can be compared.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    // The host's part: the game's prefabs, BepInEx loading the plug-in, and the game's calls.
    public static class GameHost
    {
        public static void Main()
        {
            // Load runs first so that the PieceManager and PrefabManager lookups below see
            // whatever the plug-in registered.
            GameObject loader = Load();
            Console.WriteLine("Config file: " + Path.GetFullPath(loader.GetComponent<BaseUnityPlugin>().Config.ConfigFilePath));
            CustomPiece piece = PieceManager.Instance.GetPiece("Player_ForgeOfPotential");
            // GetPiece can return null, and then only the two strike results are printed.
            if (piece != null) PrintAndBuild(piece);
            Console.WriteLine($"Loaded, health near, far, structure, attacked; Aoe damage, hits: {Strike()}");
            // DestroyImmediate removes the plug-in's component right away, so the second Strike
            // runs without it.
            GameObject.DestroyImmediate(loader);
            Console.WriteLine($"Unloaded: {Strike()}");
        }

        private static void PrintAndBuild(CustomPiece piece)
        {
            GameObject prefab = piece.PiecePrefab;
            // forge is the prefab AddGamePrefabs gave new EffectLists to, and the == below
            // compares the piece's place and hit effects against those lists.
            WearNTear wearNTear = prefab.GetComponent<WearNTear>(), forge = PrefabManager.Instance.GetPrefab("forge").GetComponent<WearNTear>();
            Console.WriteLine($"{prefab.name}: {piece.PieceConfig.PieceTable}, {piece.PieceConfig.Category}, station '{piece.PieceConfig.CraftingStation}', " +
                $"requirements {string.Join(", ", piece.PieceConfig.Requirements.Select(r => $"{r.Item} x{r.Amount}"))}; " +
                $"m_resources {string.Join(", ", piece.Piece.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"))}; " +
                $"persistent {prefab.GetComponent<ZNetView>().m_persistent}, Location or TerrainModifier left {prefab.GetComponentsInChildren<Location>(true).Length + prefab.GetComponentsInChildren<TerrainModifier>(true).Length > 0}, " +
                $"health {wearNTear.m_health}, {wearNTear.m_materialType}, forge's effects {piece.Piece.m_placeEffect == forge.GetComponent<Piece>().m_placeEffect && wearNTear.m_hitEffect == forge.m_hitEffect}");
            // Distance 0 puts the built piece at x = 100, the point from which Strike's 3 m and 20
            // m are measured.
            Spawn<Piece>(prefab.name, 0f);
        }

        // Attackerless lightning on characters 3 m and 20 m from the piece and on a structure 3 m from
        // it, then lightning with an attacker on the near character, and an Aoe 3 m from it.
        public static (float Near, float Far, float Structure, float Attacked, float AoeDamage, bool AoeHits) Strike()
        {
            // near ends up at x = 103 and far at x = 120.
            Character near = Spawn<Character>("Boar", 3f), far = Spawn<Character>("Boar", 20f);
            WearNTear structure = Spawn<WearNTear>("stone_wall", 3f);
            Aoe aoe = Spawn<Aoe>("lightning_aoe", 3f);
            near.Damage(LightningHit(null));
            far.Damage(LightningHit(null));
            structure.Damage(LightningHit(null));
            // near's health is recorded before the second hit, so Near and Attacked differ only by
            // that hit, which has far as its attacker.
            float nearHealth = near.m_health;
            near.Damage(LightningHit(far));
            return (nearHealth, far.m_health, structure.m_health, near.m_health, aoe.m_damage.GetTotalDamage(),
                aoe.m_hitProps || aoe.m_hitCharacters || aoe.m_hitFriendly || aoe.m_hitOwner);
        }

        // Registers the game's prefabs, loads the plug-in as BepInEx does, then tells it that the
        // game's prefabs are in. Destroying the returned object unloads the plug-in.
        public static GameObject Load()
        {
            AddGamePrefabs();
            // First throws if no type in the assembly named Plugin carries BepInPlugin.
            Type pluginType = Assembly.Load("Plugin").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            GameObject loader = new GameObject("BepInEx_Manager");
            // AddComponent runs the plug-in's Awake at once. The game prefabs are added before
            // this, so they are already registered when it runs.
            loader.AddComponent(pluginType);
            // The event fires after the component exists, so handlers the plug-in subscribed are
            // called.
            PrefabManager.Instance.InvokeOnVanillaPrefabsAvailable();
            return loader;
        }

        private static void AddGamePrefabs()
        {
            GameObject interact = new GameObject("interact");
            // AncientUpgradeStation carries the Location, and its child carries CraftingStation,
            // TerrainModifier and Collider.
            interact.transform.parent = AddPrefab<Location>("AncientUpgradeStation").transform;
            interact.AddComponent<CraftingStation>();
            interact.AddComponent<TerrainModifier>();
            interact.AddComponent<Collider>();

            Piece forge = AddPrefab<Piece>("forge");
            forge.m_icon = new Sprite();
            forge.m_placeEffect = new EffectList();
            WearNTear forgeWearNTear = forge.gameObject.AddComponent<WearNTear>();
            forgeWearNTear.m_hitEffect = new EffectList();
            forgeWearNTear.m_destroyedEffect = new EffectList();

            foreach (string item in new[] { "Stone", "BlackCore", "SurtlingCore" }) AddPrefab<ItemDrop>(item);
            AddPrefab<Character>("Boar");
            AddPrefab<WearNTear>("stone_wall");
            // The Aoe's lightning starts at 50, the base for the AoeDamage that Strike reports.
            AddPrefab<Aoe>("lightning_aoe").m_damage.m_lightning = 50f;
        }

        /// <summary>
        /// Creates the object, registers it with PrefabManager and returns the component so callers
        /// can set it up further.
        /// </summary>
        private static T AddPrefab<T>(string name) where T : Component
        {
            T component = new GameObject(name).AddComponent<T>();
            PrefabManager.Instance.AddPrefab(component.gameObject);
            return component;
        }

        // Places a copy of a prefab in the world, the given distance from where the piece is built,
        // away from the prefabs at the origin.
        public static T Spawn<T>(string prefab, float distance) => GameObject.Instantiate(
            PrefabManager.Instance.GetPrefab(prefab), new Vector3(100f + distance, 0f, 0f), Quaternion.identity).GetComponent<T>();

        /// <summary>
        /// Each hit deals 30 lightning, and a null attacker makes the hit attackerless.
        /// </summary>
        private static HitData LightningHit(Character attacker) =>
            new HitData { m_damage = new HitData.DamageTypes { m_lightning = 30f }, m_attacker = attacker };
    }
}
