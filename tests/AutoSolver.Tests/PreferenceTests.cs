/*
 * Checks that settings written to the preferences file before Stage.Start change the mod's
 * behaviour: a custom solve key, and key names given either as a KeyCode name or as a sign. It
 * also covers the reset switch that writes the recommended values back, clamping of out-of-range
 * numbers, and the spinner switch. Each test builds a fresh scene and starts the mod with the file
 * text. It then presses keys or runs a frame, and inspects the selection, the saved file or the
 * log.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace AutoSolver.Tests
{
    /// <summary>Settings kept in UserData/MelonPreferences.cfg, read at start.</summary>
    public class PreferenceTests
    {
        static readonly string[] Grid = { "C A T", "S E R", "D O G" };

        [Fact]
        public void SolveKeyFromTheFileStartsASolve()
        {
            Stage.Scene(Grid);
            Stage.Start("SolveKey = \"F5\"");
            // With SolveKey set to F5, the default backquote no longer starts a solve, so the
            // selection stays empty.
            Assert.Empty(Stage.Solve(KeyCode.BackQuote));
            Assert.NotEmpty(Stage.Solve(KeyCode.F5));
        }

        [Fact]
        public void KeyNamesMouse0AndBackQuoteSign()
        {
            Stage.Scene(Grid);
            Stage.Start("SolveKey = \"Mouse0\"\nExtraSolveKey = \"`\"");
            // Mouse0 given as SolveKey starts nothing here, while the extra key written as the
            // backquote sign does.
            Assert.Empty(Stage.Solve(KeyCode.Mouse0));
            Assert.NotEmpty(Stage.Solve(KeyCode.BackQuote));
        }

        [Fact]
        public void ResetPutsBackTheRecommendedValues()
        {
            Stage.Scene(Grid);
            Stage.Start("SearchSeconds = 60\nShowSpinner = false\nResetToRecommended = true");
            Frames.Run();
            string saved = File.ReadAllText(Stage.Prefs);
            Assert.Contains("SearchSeconds = 15", saved);
            Assert.Contains("ShowSpinner = true", saved);
            Assert.Contains("ResetToRecommended = false", saved);
            Assert.Contains("settings reset to the recommended values", Stage.Log.ToString());
        }

        [Fact]
        public void ValueOutsideItsRangeIsClamped()
        {
            Stage.Scene(Grid);
            Stage.Start("SearchSeconds = 500\nWorkPerFrameMs = 1");
            Frames.Run();
            string saved = File.ReadAllText(Stage.Prefs);
            Assert.Contains("SearchSeconds = 120", saved);
            // Both values are pulled to their nearest bound: 500 down to 120 and 1 up to 2;
            // FrameBudget reports the clamped 2, not the value in the file.
            Assert.Contains("WorkPerFrameMs = 2", saved);
            Assert.Equal(2, Compat.FrameBudget());
        }

        [Fact]
        public void SpinnerOffKeepsTheOverlayHidden()
        {
            Stage.Scene(Grid);
            Stage.Start("ShowSpinner = false");
            Frames.Press(KeyCode.BackQuote);
            Frames.Run();
            Assert.True(Stage.Searching());
            GameObject overlay = Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>().FirstOrDefault(g => g.name == "AutoSolverOverlay");
            // The overlay may never have been created or may exist inactive; either counts as
            // hidden, and the search still finishes with a word.
            Assert.True(overlay == null || !overlay.activeSelf);
            Assert.NotEmpty(Stage.Solve(KeyCode.None));
        }
    }
}
