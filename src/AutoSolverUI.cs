using TMPro;
using UnityEngine;

namespace AutoSolver
{
    /// <summary>
    /// Drives a solve from the game's frames: builds the word trie in slices, starts a search on
    /// the solve key, steps it within each frame's budget under the loader, and clicks the winning
    /// word's tiles into the game's selection. Compat.SolveRunning reads _searching by name.
    /// </summary>
    public class AutoSolverUI : MonoBehaviour
    {
        private bool _searching;
        private Solver.SearchState _state;

        private void Update()
        {
            // Waits, one slice a frame, until the game has a vocabulary and its trie is built.
            if (!Solver.StepTrieBuild(Compat.FrameBudget())) return;
            bool pressed = Compat.HotkeyPressed();
            EncounterController enc = Object.FindFirstObjectByType<EncounterController>();
            if (!_searching)
            {
                if (!pressed) return;
                _state = enc != null ? Solver.BeginSearch(enc) : null;
                if (_state == null) { Compat.NothingToPlay(); return; }
                _searching = true;
                Compat.LoaderShow(Object.FindFirstObjectByType<Canvas>(), Object.FindFirstObjectByType<TMP_Text>());
                return;
            }
            // The encounter went away while solving: end the solve with nothing to play.
            if (enc == null) { Finish(null); return; }
            Compat.LoaderTick(true);
            if (!Compat.SafeStep(_state, Compat.FrameBudget())) return;
            Finish(Solver.FinishSearch(_state));
        }

        private void Finish(SolverResult result)
        {
            Compat.LoaderHide();
            _searching = false;
            _state = null;
            if (result == null) { Compat.NothingToPlay(); return; }
            TileSelectionManager tsm = Object.FindFirstObjectByType<TileSelectionManager>();
            foreach (Tile tile in result.Tiles) Compat.PlayClick(tsm, tile, result.Tiles);
        }
    }
}
