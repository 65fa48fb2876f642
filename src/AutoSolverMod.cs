using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(AutoSolver.AutoSolverMod), "Auto Solver", "1.0.0", "ZalreVan")]

namespace AutoSolver
{
    /// <summary>
    /// The mod's start: MelonLoader creates it and calls OnInitializeMelon once, which puts the
    /// AutoSolverUI object in the scene for the rest of the session.
    /// </summary>
    public class AutoSolverMod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            GameObject go = new GameObject("AutoSolverUI");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<AutoSolverUI>();
        }
    }
}
