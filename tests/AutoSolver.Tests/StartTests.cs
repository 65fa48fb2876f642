/*
 * Tests drive the mod through a staged scene. Stage.Scene lays out a grid, and optionally a player
 * and word list. Stage.Start then starts the mod, and the backquote key, Frames.Run or Stage.Solve
 * trigger a solve. Each test checks what the solve leaves behind: played tiles, log lines, the
 * last-solve report in UserData, the overlay, or the game's word check.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AutoSolver.Tests
{
    /// <summary>The mod as the game runs it: loaded by MelonLoader, driven by frames and the solve key.</summary>
    public class StartTests
    {
        /// <summary>
        /// Three rows of space-separated letters, shared by most tests.
        /// </summary>
        static readonly string[] Grid = { "C A T", "S E R", "D O G" };

        /// <summary>
        /// Item whose word bonus only logs an error from game code, so a solve that scores with it
        /// produces a game error.
        /// </summary>
        public class Grumbler : Item
        {
            public override void ApplyWordBonus(ScoreCalcVizInfo info, int gridNumber, List<Tile> tiles, List<string> words,
                List<TileSelection> selections, List<HistoricWord> previousWords, GridData grid, List<Tile> allTiles)
            {
                UnityEngine.Debug.LogError("the scorer grumbled");
            }
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so the overlay is still found once
        /// hidden. Returns null when no object has the name.
        /// </summary>
        static GameObject Find(string name)
        {
            return Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>().FirstOrDefault(g => g.name == name);
        }

        [Fact]
        public void SolveKeyPlaysTheBestWord()
        {
            Stage.Scene(Grid);
            Stage.Start();
            List<Tile> played = Stage.Solve();
            string word = Stage.Word(played);
            Assert.True(played.Count >= 3);
            Assert.Contains(word, Stage.Words);
            Assert.Contains("picked '" + word + "'", Stage.Log.ToString());
            // The report file must hold both the start line and the same pick as the log.
            string report = File.ReadAllText(Path.Combine(Stage.UserData, "AutoSolver_last_solve.txt"));
            Assert.Contains("solve started", report);
            Assert.Contains("picked '" + word + "'", report);
        }

        [Fact]
        public void SpinnerShowsWhileSolving()
        {
            Stage.Scene(Grid);
            Stage.Start();
            Frames.Press(KeyCode.BackQuote);
            Frames.Run();
            // After the key press and one frame, the search is still running and the spinner has a
            // texture.
            Assert.True(Stage.Searching());
            GameObject overlay = Find("AutoSolverOverlay");
            Assert.True(overlay.activeSelf);
            Assert.NotNull(Find("Spinner").GetComponent<RawImage>().texture);
            // Once this solve ends, the same overlay object is hidden again.
            Stage.Solve(KeyCode.None);
            Assert.False(overlay.activeSelf);
        }

        [Fact]
        public void SecondPressStopsEarlyAndStillPlays()
        {
            // Every word of three to six letters from five letters: far more than a search finishes in 300ms.
            List<string> words = new List<string> { "" };
            // Each pass appends each of the five letters to every word one shorter. Lengths 1 to 6
            // give 5, 25, 125, 625, 3125 and 15625 words. Keeping lengths of three or more leaves
            // 19500.
            for (int len = 1; len <= 6; len++)
                words.AddRange(words.Where(w => w.Length == len - 1).SelectMany(w => "aerst".Select(c => w + c)).ToList());
            Stage.Scene(new[] { "A E R S T", "T S R E A", "E ? S T R", "R S ? A E", "S T A E R" },
                words: words.Where(w => w.Length >= 3), language: DictionaryLanguage.Spanish);
            Stage.Start();
            Frames.Press(KeyCode.BackQuote);
            Frames.Run();
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 400) Frames.Run();
            Assert.True(Stage.Searching());
            // This solve acts as the second press. The search stops incomplete, yet a word is
            // still played.
            List<Tile> played = Stage.Solve();
            string log = Stage.Log.ToString();
            Assert.Contains("stop requested", log);
            Assert.Contains("complete=False", log);
            Assert.True(played.Count >= 3);
        }

        [Fact]
        public void GridWithoutWordsPlaysNothing()
        {
            Stage.Scene(new[] { "Q Z", "X J" });
            Stage.Start();
            Assert.Empty(Stage.Solve());
            Assert.Contains("nothing to play", Stage.Log.ToString());
        }

        [Fact]
        public void GameWordCheckGetsTheSmallTrieForThePlayedTiles()
        {
            Stage.Scene(Grid);
            Stage.Start();
            List<Tile> played = Stage.Solve();
            string word = Stage.Word(played);
            // Picks a same-length dictionary word other than the played one. The check must accept
            // only the played word for these tiles.
            string other = Stage.Words.First(w => w.Length == word.Length && w != word);
            Assert.True(Vocabulary.IsWordContainedInList(word, played, played, null));
            Assert.False(Vocabulary.IsWordContainedInList(other, played, played, null));
        }

        [Fact]
        public void GameErrorDuringASolveLandsInTheReport()
        {
            // The player carries the Grumbler, so its error during scoring must reach the report
            // tagged as a game error.
            Player player = new Player();
            player.Items.Add(new Grumbler());
            Stage.Scene(Grid, player);
            Stage.Start();
            Stage.Solve();
            string report = File.ReadAllText(Path.Combine(Stage.UserData, "AutoSolver_last_solve.txt"));
            Assert.Contains("GAME Error: the scorer grumbled", report);
        }
    }
}
