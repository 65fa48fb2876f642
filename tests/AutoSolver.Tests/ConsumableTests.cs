/*
 * Checks how a solve uses the player's single rack tile, an S, on a grid that has no S. With
 * default settings the solve plays a word that uses the S, and the S ends up among the grid's
 * tiles. The rack slot is emptied and the log names the tile. With UseConsumables set false in the
 * preferences, a plain grid word is played and the rack keeps the very same tile.
 */
using System.Collections.Generic;
using Xunit;

namespace AutoSolver.Tests
{
    /// <summary>The player's rack tiles, placed on the grid for real when they make a better word.</summary>
    public class ConsumableTests
    {
        static readonly string[] Grid = { "C A T", "Y E R", "D O G" };

        static Player WithRack(out Tile s)
        {
            s = new Tile("S", 1);
            return new Player { ConsumableTiles = new[] { s } };
        }

        [Fact]
        public void RackTileIsPlacedAndPlayed()
        {
            Player player = WithRack(out Tile s);
            EncounterController encounter = Stage.Scene(Grid, player);
            Stage.Start();
            List<Tile> played = Stage.Solve();
            Assert.Contains(Stage.Word(played), Stage.Words);
            Assert.Contains(s, played);
            Assert.Contains(s, encounter.Grid.GridTiles);
            // Using the tile sets its slot to null rather than shrinking the rack array.
            Assert.Null(player.ConsumableTiles[0]);
            Assert.Contains("used consumable tile 'S'", Stage.Log.ToString());
        }

        [Fact]
        public void UseConsumablesOffPlaysThePlainWord()
        {
            Player player = WithRack(out Tile s);
            EncounterController encounter = Stage.Scene(Grid, player);
            Stage.Start("UseConsumables = false");
            List<Tile> played = Stage.Solve();
            Assert.Contains(Stage.Word(played), Stage.Words);
            Assert.DoesNotContain(s, played);
            Assert.DoesNotContain(s, encounter.Grid.GridTiles);
            Assert.Same(s, player.ConsumableTiles[0]);
        }
    }
}
