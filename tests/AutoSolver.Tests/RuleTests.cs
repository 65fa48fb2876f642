/*
 * Checks that the search keeps the game's own rules. These cover boss limits on word length,
 * challenges that restrict or invert the choice of word, lowercase, bracket and number tiles,
 * letter folding by items, powered wire words, and results that do not depend on slice size. A
 * last test checks that scoring leaves game state as it was. Most tests build a scene, start the
 * mod and solve through a key press, then compare the played tiles with the brute-force walk in
 * Stage.PathScores. A few call Solver.BeginSearch and the Compat checks directly to test one step
 * of a path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Llong.Unlocks;
using UnityEngine;
using Xunit;

namespace AutoSolver.Tests
{
    /// <summary>The game's rules that the search applies itself.</summary>
    public class RuleTests
    {
        static readonly string[] Grid = { "C A T", "S E R", "D O G" };

        /// <summary>
        /// Bosses, when given, replace the encounter's list. setUp runs after the scene is built
        /// but before Start, so tile changes it makes are in place when the search reads the grid.
        /// </summary>
        static List<Tile> SolveWith(Player player, List<BossModifier> bosses = null, System.Action setUp = null, string[] rows = null)
        {
            EncounterController encounter = Stage.Scene(rows ?? Grid, player);
            if (bosses != null) encounter.Bosses = bosses;
            setUp?.Invoke();
            Stage.Start();
            return Stage.Solve();
        }

        // The played word scores the most that the rule allows, which is less than the best word.
        static void PlaysTheBestAllowed(List<Tile> played, System.Func<List<Tile>, bool> allowed)
        {
            GridData grid = Object.FindFirstObjectByType<EncounterController>().Grid;
            Assert.True(allowed(played), Stage.Word(played));
            // PathScores sums tile values, so the played word's value sum must equal the highest
            // sum among allowed paths exactly.
            Assert.Equal(Stage.PathScores(grid, allowed).Max(), played.Sum(t => t.Value));
            // Without this, a grid whose best word already keeps the rule would pass without
            // testing the rule at all.
            Assert.True(Stage.PathScores(grid).Max() > played.Sum(t => t.Value));
        }

        static Player InChallenge(ChallengeRun challenge)
        {
            Player player = new Player();
            player.CurrentRunProgress.Challenges.Add(challenge);
            return player;
        }

        // Scene, start, and the search's per-grid setup, without searching.
        static void Begin(string[] rows, Player player = null)
        {
            EncounterController encounter = Stage.Scene(rows, player);
            Stage.Start();
            // The Compat calls made after Begin depend on the per-grid state that BeginSearch sets
            // up.
            Assert.NotNull(Solver.BeginSearch(encounter));
        }

        [Fact]
        public void BossWordLengthsLimitTheWord()
        {
            List<Tile> longer = SolveWith(new Player(), new List<BossModifier> { new MinWordLength { FloorAdjustedModification = 5 } });
            Assert.True(longer.Count >= 5, Stage.Word(longer));
            List<Tile> shorter = SolveWith(new Player(), new List<BossModifier> { new MaxWordLength { FloorAdjustedModification = 3 } });
            Assert.InRange(shorter.Count, 1, 3);
        }

        [Fact]
        public void TwoWrongsPlaysTheLowestScore()
        {
            List<Tile> played = SolveWith(InChallenge(new TwoWrongs()));
            // Under TwoWrongs the played word's value sum must equal the lowest word path found by
            // hand, not the highest.
            Assert.Equal(Stage.PathScores(Object.FindFirstObjectByType<EncounterController>().Grid).Min(), played.Sum(t => t.Value));
        }

        [Fact]
        public void ChallengesKeepToTheirTiles()
        {
            // These rows put the O at (1,1), the centre, and UpAndUp is checked as requiring every
            // played path to pass through it.
            PlaysTheBestAllowed(SolveWith(InChallenge(new UpAndUp()), rows: new[] { "C A T", "S O R", "D E G" }),
                path => path.Any(t => t.GetCoordinates() == new Vector2Int(1, 1)));

            // The top row, C A T, becomes gold, so Chromaphobia must avoid those tiles and
            // Chromaphilia must use only them.
            System.Action gold = () => { for (int x = 0; x < 3; x++) Stage.At(x, 0).Type = TileType.Gold; };
            PlaysTheBestAllowed(SolveWith(InChallenge(new Chromaphobia()), setUp: gold), path => path.All(t => t.Type == TileType.Normal));
            PlaysTheBestAllowed(SolveWith(InChallenge(new Chromaphilia()), setUp: gold), path => path.All(t => t.Type == TileType.Gold));
            PlaysTheBestAllowed(SolveWith(InChallenge(new Cursophobia()), setUp: () => Stage.At(1, 0).Cursed = true), path => !path.Any(t => t.Cursed));
        }

        [Fact]
        public void LowercaseBracketAndNumberTilesMustFitThePath()
        {
            // Lowercase letters must go on to spell a word of their own: "o" may start one, "x" not.
            Begin(new[] { "C A T", "o x n" });
            // Here OnPush(i, tile) puts a tile at path position i, and LowOk(i, tile) asks whether
            // a tile may stand at position i after what was pushed; (0,1) holds "o" and (1,1)
            // holds "x".
            Compat.OnPush(0, Stage.At(0, 0));
            Assert.True(Compat.LowOk(1, Stage.At(0, 1)));
            Assert.False(Compat.LowOk(1, Stage.At(1, 1)));

            // A close bracket must match the open one before it.
            Begin(new[] { "( C ]", "A T )" });
            // The tile at (2,1) is ")". With nothing pushed it has no open bracket to close; after
            // "(" at (0,0) it may follow, while "]" at (2,0) may not.
            Assert.False(Compat.LowOk(0, Stage.At(2, 1)));
            Compat.OnPush(0, Stage.At(0, 0));
            Assert.True(Compat.LowOk(1, Stage.At(2, 1)));
            Assert.False(Compat.LowOk(1, Stage.At(2, 0)));

            // Under Number Go Up the numbers along a word must rise.
            Player player = new Player();
            player.Items.Add(new NumberGoUp());
            Begin(new[] { "5 3 7", "C A T" }, player);
            // With 5 pushed at (0,0), the 3 at (1,0) would fall and is refused, while the 7 at
            // (2,0) rises and is allowed.
            Compat.OnPush(0, Stage.At(0, 0));
            Assert.False(Compat.LowOk(1, Stage.At(1, 0)));
            Assert.True(Compat.LowOk(1, Stage.At(2, 0)));
        }

        [Fact]
        public void SpaghettiAndYoYoFoldRepeatedLetters()
        {
            Player player = new Player();
            player.Items.Add(new Spaghetti { UpgradeableComponents = { new UpgradeableComponent { VariableValue = 1 } } });
            player.Items.Add(new YoYo { UpgradeableComponents = { new UpgradeableComponent { VariableValue = 1 } } });
            Begin(new[] { "C A A A A T" }, player);
            Compat.OnPush(0, Stage.At(0, 0));
            Compat.OnPush(1, Stage.At(1, 0));
            // After C and the first A, StretchDrop accepts the A at path positions 2 and 3 and
            // refuses the one at 4, and StretchPos(4) gives 2, so with these item values two
            // repeats fold away.
            Assert.True(Compat.StretchDrop(2, Stage.At(2, 0)));
            Compat.OnPush(2, Stage.At(2, 0));
            Assert.True(Compat.StretchDrop(3, Stage.At(3, 0)));
            Compat.OnPush(3, Stage.At(3, 0));
            Assert.False(Compat.StretchDrop(4, Stage.At(4, 0)));
            Assert.Equal(2, Compat.StretchPos(4));
        }

        [Fact]
        public void WireWordsAreSearchedAndScoredFirst()
        {
            Player player = new Player();
            player.Items.Add(new LightBulb());
            // No word in the default list starts with Q, Z or J, so a word has to be found in the
            // top row, through the wire.
            Stage.Scene(new[] { "C ~ T", "Q Z J" }, player);
            Stage.Start();
            List<Tile> played = Stage.Solve();
            string log = Stage.Log.ToString();
            Assert.Matches("powered-word search: tried [1-9][0-9]* words", log);
            Assert.Contains("powered wire words moved to the front of exact scoring", log);
            Assert.Equal(3, played.Count);
            Assert.Equal(GlyphType.Wire, played[1].Glyph);
        }

        [Fact]
        public void SmallSlicesFindWhatOneLongSliceFinds()
        {
            SolverResult Run(int budgetMs)
            {
                EncounterController encounter = Stage.Scene(new[] { "C A T S", "S E R O", "D O G E", "R A T S" });
                Stage.Start();
                Solver.SearchState state = Solver.BeginSearch(encounter);
                int slices = 0;
                while (!Compat.SafeStep(state, budgetMs)) slices++;
                Assert.True(budgetMs > 0 || slices > 100);
                return Solver.FinishSearch(state);
            }
            SolverResult sliced = Run(0), whole = Run(100000);
            Assert.Equal(whole.Words, sliced.Words);
            Assert.Equal(whole.Score, sliced.Score);
        }

        /// <summary>
        /// An item whose bonus would count calls, record words, add money and raise a tile's value.
        /// The test requires that none of this shows on the real item, player or tiles after a
        /// solve.
        /// </summary>
        public class Meddler : Item
        {
            public int Count;
            public List<string> Seen = new List<string>();

            public override void ApplyWordBonus(ScoreCalcVizInfo info, int gridNumber, List<Tile> tiles, List<string> words,
                List<TileSelection> selections, List<HistoricWord> previousWords, GridData grid, List<Tile> allTiles)
            {
                Count++;
                Seen.AddRange(words);
                GameStatics.GetPlayer().Money += 5;
                tiles[0].Value += 100;
            }
        }

        [Fact]
        public void ScoringLeavesTheGameAsItWas()
        {
            Meddler meddler = new Meddler();
            Player player = new Player { Money = 7 };
            player.Items.Add(meddler);
            EncounterController encounter = Stage.Scene(Grid, player);
            long[] values = encounter.Grid.GridTiles.Select(t => t.Value).ToArray();
            Stage.Start();
            Assert.NotEmpty(Stage.Solve());
            Assert.Equal(0, meddler.Count);
            Assert.Empty(meddler.Seen);
            Assert.Equal(7, player.Money);
            Assert.Equal(values, encounter.Grid.GridTiles.Select(t => t.Value).ToArray());
        }
    }
}
