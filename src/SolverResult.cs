using System.Collections.Generic;

namespace AutoSolver
{
    /// <summary>
    /// The word a solve settled on: its words, the tiles to click in order, the predicted score,
    /// and how far the search got. Compat.FinalizeResult reads and creates it by reflection.
    /// </summary>
    public class SolverResult
    {
        public List<string> Words;
        public List<Tile> Tiles;
        public long Score;
        public bool SearchComplete;
        public int PathsChecked;
        public int WordsScored;
    }
}
