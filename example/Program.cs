/*
 * The host's part, for trying the mod without the game: it fills the game stand-in from a grid
 * file and a word list, loads the mod through the MelonLoader stand-in, and runs about 60 frames
 * a second. Each line of standard input names a KeyCode that is pressed in the next frame (input
 * is taken once the game has run for a second). It prints the selection whenever it changes; at
 * the end of input it waits until no solve is running, prints the grid and exits.
 *
 * Grid file: one row per line, tile texts separated by spaces ("?" is a wildcard tile, a
 * lowercase letter a lowercase tile); a line "rack: S E" gives the player consumable tiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MelonLoader;
using TMPro;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: example <grid file> [<word list>]");
            return 2;
        }
        string wordList = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "words.txt");
        Vocabulary.ActiveLanguageVocabulary = new LanguageVocabulary(DictionaryLanguage.English,
            File.ReadAllLines(wordList).Select(w => w.Trim()).Where(w => w.Length > 0));

        List<string[]> rows = new List<string[]>();
        Tile[] rack = new Tile[0];
        foreach (string line in File.ReadAllLines(args[0]))
        {
            string[] texts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (texts.Length > 0 && texts[0] == "rack:") rack = texts.Skip(1).Select(MakeTile).ToArray();
            else if (texts.Length > 0) rows.Add(texts);
        }
        int width = rows.Max(r => r.Length);
        Tile[] cells = new Tile[width * rows.Count];
        for (int y = 0; y < rows.Count; y++)
            for (int x = 0; x < rows[y].Length; x++) cells[y * width + x] = MakeTile(rows[y][x]);

        GameStatics.Player = new Player { ConsumableTiles = rack };
        EncounterController encounter = new GameObject("Encounter").AddComponent<EncounterController>();
        encounter.Grid = new GridData(width, rows.Count, cells);
        new GameObject("Grid").AddComponent<GridLayoutController>();
        TileSelectionManager selection = new GameObject("Selection").AddComponent<TileSelectionManager>();
        new GameObject("Canvas").AddComponent<Canvas>();
        new GameObject("Label").AddComponent<TextMeshProUGUI>();
        CharacterInfoPanel.SingletonInventoryVisualController = new GameObject("Rack").AddComponent<InventoryVisualController>();
        CharacterInfoPanel.SingletonInventoryVisualController.PopulateTiles();
        Loader.LoadMod(typeof(AutoSolver.AutoSolverMod).Assembly);

        ConcurrentQueue<string> keys = new ConcurrentQueue<string>();
        bool inputDone = false;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) keys.Enqueue(line.Trim());
            inputDone = true;
        }) { IsBackground = true }.Start();

        string shown = "";
        for (int frame = 0; ; frame++)
        {
            string key;
            if (frame >= 60 && keys.TryDequeue(out key) && key.Length > 0)
            {
                KeyCode code;
                if (Enum.TryParse(key, true, out code)) Frames.Press(code);
                else Console.WriteLine("unknown key: " + key);
            }
            Frames.Run();
            string now = string.Join(" ", selection.GetTilesFromSelectedTiles().Select(t => t.GetStringRepresentation(false)));
            if (now != shown) Console.WriteLine("selected: " + (shown = now));
            if (frame >= 60 && inputDone && keys.IsEmpty && !Solving()) break;
            Thread.Sleep(16);
        }
        Console.WriteLine("grid:");
        for (int y = 0; y < rows.Count; y++)
            Console.WriteLine("  " + string.Join(" ", encounter.Grid.GridTiles.Skip(y * width).Take(width).Select(t => t == null ? "." : t.GetStringRepresentation(false))));
        return 0;
    }

    static Tile MakeTile(string text)
    {
        if (text == "?") return new Tile(text, 0, GlyphType.QuestionMark);
        return new Tile(text, Vocabulary.ActiveLanguageVocabulary.LanguageAlphabet.GetUnchangedLetterValue(text));
    }

    // The mod's own flag, read the way the mod reads it.
    static bool Solving()
    {
        Type ui = typeof(AutoSolver.AutoSolverMod).Assembly.GetType("AutoSolver.AutoSolverUI");
        UnityEngine.Object found = UnityEngine.Object.FindFirstObjectByType(ui);
        return found != null && (bool)ui.GetField("_searching", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(found);
    }
}
