/*
 * Adds a buildable hammer piece cloned from a configured game prefab, and uses Harmony patches to
 * suppress attacker-less damage near such stations. Awake binds admin-only settings, applies every
 * patch in this assembly and subscribes a one-shot handler that builds the piece once vanilla
 * prefabs exist. That handler clones an interactable child of the source prefab, strips location
 * and terrain components, renders an icon, parses the recipe string and registers the piece with
 * Jotunn. The three patches share the static damage toggle and a sphere-overlap test that matches
 * root object names.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BuildableForgeOfPotential
{
    /// <summary>
    /// Jotunn compares this mod's presence and version across connecting peers, so clients and
    /// server must both run it.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.RalbeZa.buildableforgeofpotential";
        public const string PluginName = "Buildable Forge of Potential";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// The Harmony id is the plugin GUID, so UnpatchSelf in OnDestroy removes only the patches
        /// applied under that id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGUID);

        /// <summary>
        /// Static because the static patch classes read it; the other settings are only used by the
        /// instance handler.
        /// </summary>
        private static ConfigEntry<bool> _preventDamageConfig;
        private ConfigEntry<string> _prefabNameConfig;
        private ConfigEntry<string> _craftingStationConfig;
        private ConfigEntry<string> _recipeConfig;

        private void Awake()
        {
            // Binding must come before PatchAll, because the prefixes dereference
            // _preventDamageConfig as soon as any damage is processed.
            CreateConfigValues();

            // Apply Harmony patches to block negative upgrade interactions
            _harmony.PatchAll();

            PrefabManager.OnVanillaPrefabsAvailable += AddForgeOfPotentialPiece;
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }

        private void CreateConfigValues()
        {
            // Every assignment to an entry's Value is written to the config file immediately.
            Config.SaveOnConfigSet = true;

            _preventDamageConfig = Config.Bind("General", "PreventUpgradeDamage", true, 
                new ConfigDescription("Keeps the lightning visual effects on upgrade, but prevents damage to players, pets, and nearby structures.", 
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            _prefabNameConfig = Config.Bind("General", "TargetPrefab", "AncientUpgradeStation", 
                new ConfigDescription("Internal prefab name to clone. Change only if testing sub-prefabs.", 
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            _craftingStationConfig = Config.Bind("Building", "RequiredStation", CraftingStations.ArtisanTable, 
                new ConfigDescription("Crafting station required nearby to build (e.g., Workbench, Forge, ArtisanTable, or leave empty for none).", 
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // The default parses to three requirements: 40 Stone, 5 BlackCore and 10 SurtlingCore.
            _recipeConfig = Config.Bind("Building", "Recipe", "Stone:40,BlackCore:5,SurtlingCore:10", 
                new ConfigDescription("Comma-separated ItemPrefab:Amount pairs required to build.", 
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void AddForgeOfPotentialPiece()
        {
            // Unsubscribing first makes the handler run once even if the event is raised again, so
            // the prefab is never cloned twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddForgeOfPotentialPiece;

            GameObject sourcePrefab = PrefabManager.Instance.GetPrefab(_prefabNameConfig.Value);
            if (sourcePrefab == null)
            {
                Jotunn.Logger.LogError($"Could not find '{_prefabNameConfig.Value}'!");
                return;
            }

            // Use the first interactable or hoverable child as the clone source
            GameObject targetClonedObject = sourcePrefab;
            // The search includes inactive children and returns the root first, which the check
            // skips; if no child qualifies, the whole source prefab is cloned.
            foreach (Transform t in sourcePrefab.GetComponentsInChildren<Transform>(true))
            {
                if (t != sourcePrefab.transform && (t.GetComponent<Interactable>() != null || t.GetComponent<Hoverable>() != null))
                {
                    targetClonedObject = t.gameObject;
                    break;
                }
            }

            GameObject customPrefab = PrefabManager.Instance.CreateClonedPrefab("Player_ForgeOfPotential", targetClonedObject);

            // Strip out all vanilla Location locks and terrain modifiers
            foreach (Location loc in customPrefab.GetComponentsInChildren<Location>(true))
            {
                // DestroyImmediate removes the component now rather than at frame end, so the
                // render and registration below already see the stripped clone.
                DestroyImmediate(loc);
            }
            foreach (TerrainModifier mod in customPrefab.GetComponentsInChildren<TerrainModifier>(true))
            {
                DestroyImmediate(mod);
            }

            // Ensure root has networked view
            if (customPrefab.GetComponent<ZNetView>() == null)
            {
                // A persistent view keeps the placed piece's network object saved with the world.
                ZNetView netView = customPrefab.AddComponent<ZNetView>();
                netView.m_persistent = true;
            }

            // Capture icon from cloned visual components
            Sprite stationIcon = RenderManager.Instance.Render(new RenderManager.RenderRequest(customPrefab)
            {
                Rotation = RenderManager.IsometricRotation,
                FieldOfView = 35f,
                DistanceMultiplier = 1.1f,
                Width = 128,
                Height = 128
            });

            // Parse dynamic material recipe
            List<RequirementConfig> dynamicReqs = new List<RequirementConfig>();
            // Two lists are filled in step: dynamicReqs feeds the Jotunn config by name, while
            // dynamicResources goes straight into the Piece and only gets items whose prefab
            // exists and carries an ItemDrop.
            List<Piece.Requirement> dynamicResources = new List<Piece.Requirement>();

            string[] entries = _recipeConfig.Value.Split(',');
            foreach (string entry in entries)
            {
                // For " BlackCore:5" the trimmed entry splits into "BlackCore" and "5", giving
                // amount 5; entries like "Stone", "Stone:0", "Stone:x" or "a:b:c" are skipped
                // without a message, and an empty setting yields no cost.
                string[] parts = entry.Trim().Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1], out int amount) && amount > 0)
                {
                    string itemName = parts[0].Trim();
                    // Arguments are item, amount, per-level amount 0 and recover true, so the
                    // materials come back when the piece is deconstructed.
                    dynamicReqs.Add(new RequirementConfig(itemName, amount, 0, true));

                    GameObject itemPrefab = PrefabManager.Instance.GetPrefab(itemName);
                    if (itemPrefab != null && itemPrefab.GetComponent<ItemDrop>() != null)
                    {
                        dynamicResources.Add(new Piece.Requirement
                        {
                            m_resItem = itemPrefab.GetComponent<ItemDrop>(),
                            m_amount = amount,
                            m_amountPerLevel = 0,
                            m_recover = true
                        });
                    }
                }
            }

            // Setup Custom Piece definition
            Piece piece = customPrefab.GetComponent<Piece>();
            // The clone may come from a child that has no Piece, so one is added before its fields
            // are set.
            if (piece == null) piece = customPrefab.AddComponent<Piece>();
            
            piece.m_name = "Forge of Potential";
            piece.m_description = "Refines equipment beyond its normal limits using Idols.";
            piece.m_groundOnly = false; // Allow on floor or inside!
            piece.m_canBeRemoved = true;
            piece.m_clipGround = false;
            piece.m_resources = dynamicResources.ToArray();
            piece.m_icon = stationIcon;

            // Copy vanilla forge icon fallback and place effects
            GameObject forgePrefab = PrefabManager.Instance.GetPrefab("forge");
            if (forgePrefab != null)
            {
                Piece forgePiece = forgePrefab.GetComponent<Piece>();
                if (forgePiece != null)
                {
                    // The forge icon is used only when the render above produced no sprite.
                    if (piece.m_icon == null) piece.m_icon = forgePiece.m_icon;
                    piece.m_placeEffect = forgePiece.m_placeEffect;
                }
            }

            // Ensure the piece has structural health and hit effects
            WearNTear wnt = customPrefab.GetComponent<WearNTear>();
            // Without a WearNTear the piece has no health and cannot be damaged or repaired like
            // other structures.
            if (wnt == null) wnt = customPrefab.AddComponent<WearNTear>();
            
            wnt.m_health = 1000f;
            wnt.m_noRoofWear = false;
            wnt.m_noSupportWear = true;
            wnt.m_materialType = WearNTear.MaterialType.Stone;
            // Destruction and hit effects come from the vanilla forge when it is found; otherwise
            // they keep the clone's values or the component defaults.
            if (forgePrefab != null && forgePrefab.GetComponent<WearNTear>() != null)
            {
                wnt.m_destroyedEffect = forgePrefab.GetComponent<WearNTear>().m_destroyedEffect;
                wnt.m_hitEffect = forgePrefab.GetComponent<WearNTear>().m_hitEffect;
            }

            PieceConfig craftConfig = new PieceConfig
            {
                Name = "Forge of Potential",
                Description = "Refines equipment beyond its normal limits using Idols.",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Crafting,
                CraftingStation = _craftingStationConfig.Value,
                Icon = stationIcon,
                Requirements = dynamicReqs.ToArray()
            };

            // fixReference is off because the clone holds real vanilla references rather than
            // Jotunn mock placeholders that would need resolving.
            CustomPiece cp = new CustomPiece(customPrefab, fixReference: false, config: craftConfig);
            PieceManager.Instance.AddPiece(cp);

            Jotunn.Logger.LogInfo($"Buildable Forge of Potential registered cleanly from '{targetClonedObject.name}'!");
        }

        /// <summary>
        /// Checks if a position is within the given radius (8 meters by default) of a Forge of Potential or upgrade station.
        /// </summary>
        private static bool IsNearForgeOfPotential(Vector3 position, float radius = 8f)
        {
            // The sphere uses all layers, and each collider is judged by its topmost transform's
            // name; a placed clone is named like "Player_ForgeOfPotential(Clone)", which matches
            // the first test.
            Collider[] hitColliders = Physics.OverlapSphere(position, radius);
            foreach (Collider col in hitColliders)
            {
                Transform root = col.transform.root;
                if (root != null && (root.name.Contains("ForgeOfPotential") || root.name.Contains("AncientUpgradeStation") || root.name.Contains("UpgradeStation")))
                {
                    return true;
                }
            }
            return false;
        }

        // --- HARMONY PATCHES ---

        [HarmonyPatch(typeof(Character), "Damage")]
        private static class PreventForgeCharacterDamagePatch
        {
            /// <summary>
            /// Returning false from a prefix skips the original Character.Damage entirely, so the
            /// hit is dropped rather than reduced.
            /// </summary>
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (!_preventDamageConfig.Value) return true;
                if (hit == null || hit.GetAttacker() != null) return true; // Attacks by players and mobs remain valid!

                // Block ground proximity damage
                return !IsNearForgeOfPotential(__instance.transform.position);
            }
        }

        /// <summary>
        /// The postfix runs after the area effect is enabled, so proximity is judged where the
        /// effect spawns and the zeroed values apply to every hit it later makes.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), "OnEnable")]
        private static class PreventForgeAoeDamagePatch
        {
            private static void Postfix(Aoe __instance)
            {
                if (!_preventDamageConfig.Value || __instance == null) return;
                if (IsNearForgeOfPotential(__instance.transform.position))
                {
                    // Fresh DamageTypes are all zero, and the cleared hit flags stop the effect
                    // from touching props, characters or its owner at all.
                    __instance.m_damage = new HitData.DamageTypes();
                    __instance.m_damagePerLevel = new HitData.DamageTypes();
                    __instance.m_toolTier = 0;
                    __instance.m_attackForce = 0f;
                    __instance.m_hitProps = false;
                    __instance.m_hitCharacters = false;
                    __instance.m_hitFriendly = false;
                    __instance.m_hitOwner = false;
                }
            }
        }

        /// <summary>
        /// Same rule as the character patch, applied to building pieces, so structures near a
        /// station take no attacker-less damage while the toggle is on.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Damage")]
        private static class PreventForgeStructureDamagePatch
        {
            private static bool Prefix(WearNTear __instance, HitData hit)
            {
                if (!_preventDamageConfig.Value) return true;
                if (hit == null || hit.GetAttacker() != null) return true; // Players and mobs hitting other items work normally!

                // Block structural spread damage
                return !IsNearForgeOfPotential(__instance.transform.position);
            }
        }
    }
}
