/*
 * Tests that drive the plug-in through the host's Load. Each test gets its own temporary config
 * folder and loads, which writes the config file and registers the forge piece. A test may then
 * unload, edit that file as a user would, and load again to see the edited settings take effect.
 * Reload depends on _loader, so a Load must come first. Dispose destroys the loaded object and
 * deletes the folder after each test, because xUnit builds a fresh instance of the class for every
 * test.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static Host.GameHost;

namespace BuildableForgeOfPotential.Tests
{
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so config files from one test never reach
        /// another.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private GameObject _loader;

        private CustomPiece Load()
        {
            // This must come before loading, because the plug-in's ConfigFile path is built from
            // Paths.ConfigPath when the plug-in is constructed.
            Paths.ConfigPath = _folder;
            _loader = Host.GameHost.Load();
            return PieceManager.Instance.GetPiece("Player_ForgeOfPotential");
        }

        // Unloads, edits the config file as a user does, and loads again.
        private CustomPiece Reload(params (string Key, string Value)[] edits)
        {
            // The path is taken from the loaded plug-in's own config, so the edit lands in the
            // file it wrote.
            string path = _loader.GetComponent<BaseUnityPlugin>().Config.ConfigFilePath;
            GameObject.DestroyImmediate(_loader);
            // (?m) makes ^ and $ match at every line. For ("Recipe", "Stone:1"), the line "Recipe
            // = Stone:40,…" becomes "Recipe = Stone:1"; a key with no matching line leaves the
            // file unchanged.
            foreach ((string key, string value) in edits) File.WriteAllText(path, Regex.Replace(File.ReadAllText(path), $"(?m)^{key} = .*$", $"{key} = {value}"));
            return Load();
        }

        /// <summary>
        /// This and Resources both format entries as "Name Amount", so the configured requirements
        /// and the piece's real resources can be compared entry by entry.
        /// </summary>
        private static string[] Requirements(CustomPiece piece) => piece.PieceConfig.Requirements.Select(r => $"{r.Item} {r.Amount}").ToArray();

        private static string[] Resources(CustomPiece piece) => piece.Piece.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}").ToArray();

        public void Dispose()
        {
            GameObject.DestroyImmediate(_loader);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void LoadingWritesTheFourSettingsAndKeepsAnEditedValue()
        {
            Load();
            // Single also asserts that loading wrote exactly one file into the folder.
            string path = Directory.GetFiles(_folder).Single();
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(4, lines.Count(l => l.StartsWith("# ")));
            // Comment lines are filtered out; each section ends with a blank line because Save
            // appends one after every group.
            Assert.Equal(new[] { "[General]", "PreventUpgradeDamage = true", "TargetPrefab = AncientUpgradeStation", "",
                "[Building]", "RequiredStation = piece_artisanstation", "Recipe = Stone:40,BlackCore:5,SurtlingCore:10", "" },
                lines.Where(l => !l.StartsWith("#")));

            // The edited value must survive the reload, so loading read it back instead of
            // resetting it to the default.
            Reload(("Recipe", "Stone:1"));
            Assert.Contains("Recipe = Stone:1", File.ReadAllLines(path));
        }

        [Fact]
        public void RegistersTheStationPieceWithTheDefaults()
        {
            CustomPiece piece = Load();
            GameObject prefab = piece.PiecePrefab;
            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            Assert.NotNull(prefab.GetComponent<CraftingStation>());
            Assert.Empty(prefab.GetComponentsInChildren<Location>(true));
            Assert.Empty(prefab.GetComponentsInChildren<TerrainModifier>(true));
            Assert.Equal((true, "_HammerPieceTable", "Crafting", "piece_artisanstation", 1000f, WearNTear.MaterialType.Stone),
                (prefab.GetComponent<ZNetView>().m_persistent, piece.PieceConfig.PieceTable, piece.PieceConfig.Category,
                piece.PieceConfig.CraftingStation, wearNTear.m_health, wearNTear.m_materialType));
            Assert.Equal(new[] { "Stone 40", "BlackCore 5", "SurtlingCore 10" }, Requirements(piece));
            Assert.Equal(Requirements(piece), Resources(piece));
            // Same checks that the hit effect is the game forge prefab's own object, not a copy.
            Assert.Same(PrefabManager.Instance.GetPrefab("forge").GetComponent<WearNTear>().m_hitEffect, wearNTear.m_hitEffect);
        }

        [Fact]
        public void RecipeSkipsBadEntriesAndLeavesUnknownItemsOutOfTheResources()
        {
            Load();
            // " Wood:x" has no number, "Coal:0" a zero amount and "Flint:1:2" three parts, so only
            // Stone 2 and Bogus 3 remain; Bogus is kept as a requirement but has no item to become
            // a resource.
            CustomPiece piece = Reload(("Recipe", "Stone:2, Wood:x,Bogus:3,Coal:0,Flint:1:2"), ("RequiredStation", ""));
            Assert.Equal(new[] { "Stone 2", "Bogus 3" }, Requirements(piece));
            Assert.Equal(new[] { "Stone 2" }, Resources(piece));
            Assert.Equal("", piece.PieceConfig.CraftingStation);
        }

        [Fact]
        public void TargetPrefabThatTheGameLacksRegistersNothing()
        {
            CustomPiece registered = Load();
            // Same shows the second load registered nothing, so the static registry still returns
            // the piece from the first load.
            Assert.Same(registered, Reload(("TargetPrefab", "NoSuchPrefab")));
        }

        [Fact]
        public void AttackerlessDamageNearTheStationIsHarmless()
        {
            Load();
            Spawn<Piece>("Player_ForgeOfPotential", 0f);
            // Compared with the setting-off test, the first and third values stay at 100 and the
            // fourth at 70, and the last two show no effect.
            Assert.Equal((100f, 70f, 100f, 70f, 0f, false), Strike());
        }

        [Fact]
        public void WithTheSettingOffEveryHitLands()
        {
            Load();
            Reload(("PreventUpgradeDamage", "false"));
            Spawn<Piece>("Player_ForgeOfPotential", 0f);
            Assert.Equal((70f, 70f, 70f, 40f, 50f, true), Strike());
        }

        [Fact]
        public void UnloadingRemovesThePatches()
        {
            Load();
            Spawn<Piece>("Player_ForgeOfPotential", 0f);
            GameObject.DestroyImmediate(_loader);
            // After unloading, Near drops to 70, so the blocking ends with the loader.
            Assert.Equal(70f, Strike().Near);
        }
    }
}
