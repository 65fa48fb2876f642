/*
 * The host's part for the tests: builds the game stand-in's scene for a grid, starts the mod
 * through the MelonLoader stand-in as the game would, runs frames, presses keys and keeps
 * MelonLoader's console log. The mod's state is static, so tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoSolver;
using MelonLoader;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoSolver.Tests
{
    internal static class Stage
    {
        public static readonly StringWriter Log = new StringWriter();

        public static readonly string[] Words =
        {
            "act", "acts", "are", "art", "arts", "ate", "cat", "cats", "care", "cares", "crate", "dog", "dogs", "doe",
            "does", "dose", "ear", "ears", "eat", "era", "god", "gods", "gore", "ode", "ore", "ores", "race", "rag",
            "rat", "rats", "react", "red", "rod", "rode", "rose", "sea", "seat", "set", "star", "tar", "tars", "tea",
            "teas", "toe", "toes", "on", "no", "ox", "sot", "tot", "taco", "coat", "cot", "cut", "bat", "tab", "cab"
        };

        static Stage()
        {
            string dir = Path.Combine(Path.GetTempPath(), "autosolver-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            Console.SetOut(Log);
            // Under MelonLoader, Harmony is loaded before any mod code runs.
            typeof(HarmonyLib.Harmony).Assembly.GetName();
        }

        public static string UserData { get { return Path.Combine(Environment.CurrentDirectory, "UserData"); } }

        public static string Prefs { get { return Path.Combine(UserData, "MelonPreferences.cfg"); } }

        /// <summary>
        /// A new scene for these rows of tile texts: a letter (lowercase for a lowercase tile),
        /// "?" a wildcard, "~" a wire, a number, a bracket, or "." for no tile.
        /// </summary>
        public static EncounterController Scene(string[] rows, Player player = null, IEnumerable<string> words = null,
            DictionaryLanguage language = DictionaryLanguage.English)
        {
            Frames.Reset();
            Vocabulary.ActiveLanguageVocabulary = new LanguageVocabulary(language, words ?? Words);
            GameStatics.Player = player ?? new Player();
            string[][] cells = rows.Select(r => r.Split(' ')).ToArray();
            int width = cells.Max(r => r.Length);
            Tile[] tiles = new Tile[width * cells.Length];
            for (int y = 0; y < cells.Length; y++)
                for (int x = 0; x < cells[y].Length; x++) tiles[y * width + x] = MakeTile(cells[y][x]);
            EncounterController encounter = new GameObject("Encounter").AddComponent<EncounterController>();
            encounter.Grid = new GridData(width, cells.Length, tiles);
            new GameObject("Grid").AddComponent<GridLayoutController>();
            new GameObject("Selection").AddComponent<TileSelectionManager>();
            new GameObject("Canvas").AddComponent<Canvas>();
            new GameObject("Label").AddComponent<TextMeshProUGUI>();
            CharacterInfoPanel.SingletonInventoryVisualController = new GameObject("Rack").AddComponent<InventoryVisualController>();
            CharacterInfoPanel.SingletonInventoryVisualController.PopulateTiles();
            return encounter;
        }

        public static Tile MakeTile(string text)
        {
            if (text == ".") return null;
            if (text == "?") return new Tile(text, 0, GlyphType.QuestionMark);
            if (text == "~") return new Tile(text, 0, GlyphType.Wire);
            if (char.IsDigit(text[0])) return new Tile(text, 1, GlyphType.Number);
            if ("()[]".Contains(text[0])) return new Tile(text, 1, GlyphType.BracketUntracked);
            return new Tile(text, Vocabulary.ActiveLanguageVocabulary.LanguageAlphabet.GetUnchangedLetterValue(text));
        }

        public static Tile At(int x, int y)
        {
            return UnityEngine.Object.FindFirstObjectByType<EncounterController>().Grid.GetTileAtCoordinates(new Vector2Int(x, y));
        }

        /// <summary>
        /// Starts the mod as MelonLoader does at game start, with this preferences file (or none),
        /// and runs frames until its word trie is built.
        /// </summary>
        public static void Start(string prefs = null)
        {
            Directory.CreateDirectory(UserData);
            if (prefs == null) File.Delete(Prefs);
            else File.WriteAllText(Prefs, "[AutoSolver]\n" + prefs + "\n");
            // A new process would read its settings afresh: the mod's once-only setup and its
            // half-second polls start over.
            foreach (string field in new[] { "_keyPrefsTried", "_nextKeyRead", "_nextTuneRead" })
            {
                FieldInfo f = typeof(Compat).GetField(field, BindingFlags.Static | BindingFlags.NonPublic);
                f.SetValue(null, f.FieldType == typeof(bool) ? (object)false : 0f);
            }
            Log.GetStringBuilder().Clear();
            Loader.LoadMod(typeof(AutoSolverMod).Assembly);
            for (int i = 0; i < 1000 && !TrieReady(); i++) Frames.Run();
        }

        static bool TrieReady()
        {
            BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
            return (bool)typeof(Solver).GetField("_trieBuilt", flags).GetValue(null)
                && Equals(typeof(Solver).GetField("_rootLanguage", flags).GetValue(null), Vocabulary.ActiveLanguageVocabulary.Language);
        }

        public static bool Searching()
        {
            AutoSolverUI ui = UnityEngine.Object.FindFirstObjectByType<AutoSolverUI>();
            return (bool)typeof(AutoSolverUI).GetField("_searching", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ui);
        }

        /// <summary>Presses the key for one frame, runs frames until no solve is running, and returns the selection.</summary>
        public static List<Tile> Solve(KeyCode key = KeyCode.BackQuote)
        {
            Frames.Press(key);
            Frames.Run();
            for (int i = 0; i < 100000 && Searching(); i++) Frames.Run();
            return Selection();
        }

        /// <summary>By hand: the score of every allowed path of the grid that spells one of the words.</summary>
        public static List<long> PathScores(GridData grid, Func<List<Tile>, bool> allowed = null)
        {
            List<long> scores = new List<long>();
            List<Tile> tiles = grid.GetAvailableTiles();
            void Walk(List<Tile> path)
            {
                if (Words.Contains(Word(path)) && (allowed == null || allowed(path))) scores.Add(path.Sum(t => t.Value));
                Vector2Int at = path[path.Count - 1].GetCoordinates();
                foreach (Tile next in tiles)
                {
                    Vector2Int to = next.GetCoordinates();
                    if (path.Contains(next) || Math.Abs(to.x - at.x) > 1 || Math.Abs(to.y - at.y) > 1) continue;
                    path.Add(next);
                    Walk(path);
                    path.RemoveAt(path.Count - 1);
                }
            }
            foreach (Tile t in tiles) Walk(new List<Tile> { t });
            return scores;
        }

        public static List<Tile> Selection()
        {
            return UnityEngine.Object.FindFirstObjectByType<TileSelectionManager>().GetTilesFromSelectedTiles();
        }

        public static string Word(List<Tile> tiles)
        {
            return string.Concat(tiles.Select(t => t.GetStringRepresentation(false))).ToLowerInvariant();
        }
    }
}
