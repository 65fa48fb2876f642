using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AutoSolver.Tests
{
    /// <summary>The search on its own: trie build, begin, stepped search and finish.</summary>
    public class SolverTests
    {
        static SolverResult Run(EncounterController encounter, int budgetMs = 50)
        {
            Solver.SearchState state = Solver.BeginSearch(encounter);
            Assert.NotNull(state);
            for (int i = 0; i < 100000 && !Compat.SafeStep(state, budgetMs); i++) { }
            return Solver.FinishSearch(state);
        }

        static void BuildTrie()
        {
            for (int i = 0; i < 1000 && !Solver.StepTrieBuild(50); i++) { }
        }

        [Fact]
        public void FindsTheHighestScoringWordOfTheGrid()
        {
            EncounterController encounter = Stage.Scene(new[] { "C A T", "S E R", "D O G" });
            BuildTrie();
            SolverResult result = Run(encounter);
            Assert.NotNull(result);
            Assert.Equal(Stage.PathScores(encounter.Grid).Max(), result.Score);
            Assert.Equal(result.Words[0], Stage.Word(result.Tiles));
            Assert.True(result.SearchComplete);
        }

        [Fact]
        public void GridWithNoWordGivesNull()
        {
            EncounterController encounter = Stage.Scene(new[] { "Q Z", "X J" });
            BuildTrie();
            Assert.Null(Run(encounter));
        }

        [Fact]
        public void TrieBuildResumesAcrossSlices()
        {
            // Far more words than one slice takes at a zero budget; the word the grid holds comes last.
            List<string> words = new List<string>();
            for (int i = 0; i < 5000; i++) words.Add("zq" + (char)('a' + i % 26) + (char)('a' + i / 26 % 26) + (char)('a' + i / 676));
            words.Add("jump");
            EncounterController encounter = Stage.Scene(new[] { "J U", "P M" }, words: words, language: DictionaryLanguage.French);
            int slices = 1;
            while (!Solver.StepTrieBuild(0)) slices++;
            Assert.True(slices > 1);
            SolverResult result = Run(encounter);
            Assert.Equal("jump", result.Words[0]);
        }

        /// <summary>
        /// Slow in the game's own scorer only (the search's quick estimates use copies of the
        /// items): quick for the first 60 words, then past the slow-word limit.
        /// </summary>
        public class SlowScorer : Item
        {
            public static SlowScorer Real;
            public static int Scored;

            public override void ApplyWordBonus(ScoreCalcVizInfo info, int gridNumber, List<Tile> tiles, List<string> words,
                List<TileSelection> selections, List<HistoricWord> previousWords, GridData grid, List<Tile> allTiles)
            {
                if (ReferenceEquals(this, Real)) System.Threading.Thread.Sleep(++Scored <= 60 ? 5 : 400);
            }
        }

        [Fact]
        public void ScoringThatWouldPassItsCapTakesTheBestEstimatesFirst()
        {
            // 1374 paths spell a word of T and A; "ox" scores most but is tried last by length.
            Player player = new Player();
            player.Items.Add(SlowScorer.Real = new SlowScorer());
            SlowScorer.Scored = 0;
            Stage.Scene(new[] { "T A T A T", "A T A T A", "T A T A T", "A T A T O", "T A T A X" }, player,
                new[] { "ata", "tat", "atat", "tata", "atata", "tatat", "ox" }, DictionaryLanguage.Spanish);
            Stage.At(4, 4).Value = 50;
            // Sixty words at 5ms project past the 5s cap, so the rest is ranked; the first word after
            // that is slow with no stutter budget left, so it is the last one scored.
            Stage.Start("ScoringSeconds = 5\nFreezeLimitMs = 300\nStutterBudgetSeconds = 0");
            List<Tile> played = Stage.Solve();
            Assert.Contains("ranked by estimate first", Stage.Log.ToString());
            Assert.Equal("ox", Stage.Word(played));
        }
    }
}
