/*
 * Keeps the solver's user settings and the runtime guards that read them. EnsureKeyPrefs builds
 * the MelonLoader category and entries through reflection once. HotkeyPressed and ReadTuning then
 * poll those entries at most every half second into the _t fields, and the cap methods turn those
 * fields into millisecond limits. Stopping runs the heartbeat and memory checks and trips
 * _memStop, and HotkeyPressed can set _stopRequested; either one makes every cap return its stop
 * value. Setup methods fill tile-indexed tables for number values, number-tile position masks and
 * repeated-letter folding, and lookups reach those tables by tile through _index.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace AutoSolver
{
    public static partial class Compat
    {
        // Heartbeat: every ~1s during a solve, logs how much memory grew, and
        // stops the search (recording best so far) if it grows too much.
        private static void Heartbeat()
        {
            // Throttles to one beat per second: when the stopwatch has never run, or at least
            // 1000ms have passed, it is restarted and the beat goes ahead; otherwise the call
            // returns at once.
            if (_beatSw.IsRunning && _beatSw.ElapsedMilliseconds < 1000) return;
            _beatSw.Reset();
            _beatSw.Start();
            try
            {
                long mem = GC.GetTotalMemory(false);
                long proc = ProcMem();
                // The first reading taken while _procBase is zero or negative becomes the baseline
                // that growth is measured from, so that beat reports +0.
                if (_procBase <= 0) _procBase = proc;
                long ms = _solveTimer == null ? 0 : _solveTimer.ElapsedMilliseconds;
                // Only the first 240 beats are logged, and beats come at most once a second, so a
                // long unlimited solve cannot flood the log; the limit check below still runs on
                // every beat.
                if (++_beats <= 240)
                    Record("  [" + (ms / 1000.0).ToString("0.0") + "s] heap " + (mem >> 20) + "MB (+" + ((mem - _memBase) / 1048576) +
                        "), reserved " + (proc >> 20) + "MB (+" + ((proc - _procBase) / 1048576) + "); search " + ActiveMs() + "ms, starts " + _startsBegun +
                        (_powJobs == null ? "" : ", wire words tried " + _powTried + " found " + _powFound));
                // The reserved-memory limit is the larger of 900MB and one and a half times the
                // memory setting: 600MB gives max(900, 900) = 900MB, and 1000MB gives 1500MB. The
                // 1024L keeps the byte product in long.
                long lim = Math.Max(900, _tMemMb * 3 / 2) * 1024L * 1024L;
                // _memStop is set only once, so the message is logged once; the check is skipped
                // until there is a positive baseline.
                if (!_memStop && _procBase > 0 && proc - _procBase > lim)
                {
                    _memStop = true;
                    Log("the game's reserved memory grew by " + ((proc - _procBase) >> 20) + "MB during this solve, so it stopped searching and is playing the best word found so far.");
                }
            }
            catch (Exception) { }
        }

        // Memory guard - called by every long hot loop (rarely, in a counter), so
        // the solve stops before it can crash on low memory.
        private static bool Stopping()
        {
            // A stop already requested by the hotkey or tripped by either memory check
            // short-circuits with no further measurement.
            if (_stopRequested || _memStop) return true;
            // Heartbeat applies its own one-second gate, so calling it on every pass costs little.
            Heartbeat();
            // The heap check runs at most every 100ms. Between checks the call returns false,
            // which is right because _memStop was already tested above.
            if (_memSw.IsRunning && _memSw.ElapsedMilliseconds < 100) return false;
            _memSw.Reset();
            _memSw.Start();
            try
            {
                // GetTotalMemory(false) reads the managed heap without forcing a collection, so
                // garbage not yet collected counts toward growth.
                long grown = GC.GetTotalMemory(false) - _memBase;
                // There is no check until _memBase is positive. With the default 600MB the limit
                // is 629,145,600 bytes; casting _tMemMb to long first keeps settings up to 3000MB
                // from overflowing int.
                if (_memBase > 0 && grown > (long)_tMemMb * 1024 * 1024)
                {
                    _memStop = true;
                    Log("memory use grew by " + (grown >> 20) + "MB during this solve (limit " + _tMemMb + "MB), so it stopped searching and is playing the best word found so far.");
                }
            }
            catch (Exception) { }
            // True only once a memory limit has tripped, in this call or an earlier one.
            return _memStop;
        }

        /// <summary>Time cap for the word-finding search (0 when stopping).</summary>
        public static int SearchCapMs()
        {
            // Checked first, so a stop overrides even unlimited time.
            if (Stopping()) return 0;
            // The setting is clamped to 5-120s by ReadTuning, so 15 gives 15000ms and the product
            // stays far below int.MaxValue, which is used for unlimited.
            return _tUnlimited ? int.MaxValue : _tSearchSec * 1000;
        }

        /// <summary>Extra time the distinct-wire-word search is allowed (0 when stopping).</summary>
        private static long PowCapMs()
        {
            // A wire setting of 0 turns this phase off whatever the unlimited setting says.
            if (Stopping() || _tPowSec <= 0) return 0;
            // When _strong is set the cap is at most 4s, even in unlimited mode: a 6s setting
            // gives 4000ms and a 2s setting gives 2000ms.
            if (_strong) return Math.Min(_tPowSec, 4) * 1000L;
            // Unlimited uses the same large long value as the other phase caps.
            return _tUnlimited ? 0x1FFFFFFFFFFFFFFFL : _tPowSec * 1000L;
        }

        /// <summary>Per-phase deadline for exact scoring and for no-bonus free wildcards.</summary>
        private static long ExactPhaseCapMs()
        {
            if (Stopping())
            {
                // Unlike the other caps, this one does not drop to 0 when stopping. The first
                // stopping call fixes a deadline 1500ms after the current _phaseMs, so 4000 gives
                // 5500. Later calls return that same deadline because _exactStopAt is no longer
                // negative.
                if (_exactStopAt < 0) _exactStopAt = _phaseMs + 1500;
                // Math.Max keeps the result at 1 or more, so it never equals the zero that other
                // caps return when stopping.
                return Math.Max(1, _exactStopAt);
            }
            // The scoring setting is clamped to 5-120s, so 15 gives 15000ms.
            return _tUnlimited ? 0x1FFFFFFFFFFFFFFFL : _tScoreSec * 1000L;
        }

        /// <summary>Time allowed trying your consumable tiles (0 when stopping).</summary>
        private static long SubCapMs()
        {
            // Same shape as PowCapMs without the _strong limit; 0 consumable seconds skips the
            // phase.
            if (Stopping() || _tConsSec <= 0) return 0;
            return _tUnlimited ? 0x1FFFFFFFFFFFFFFFL : _tConsSec * 1000L;
        }

        /// <summary>
        /// Already clamped to 1000-50000 by ReadTuning.
        /// </summary>
        private static int MaxCollect() { return _tMaxWords; }
        /// <summary>
        /// Clamped to 0-2 by ReadTuning.
        /// </summary>
        private static int MaxWildInSearch() { return _tWild; }

        /// <summary>
        /// Milliseconds of solving per frame, clamped to 2-25.
        /// </summary>
        public static int FrameBudget() { return _tFrameMs; }

        // CreateRangedEntry tries to attach a ValueRange<T> validation so MelonLoader itself
        // refuses values outside the range.
        private static object CreateRangedEntry(object cat, string id, object def, Type type,
            string display, string desc, object min, object max)
        {
            // Stays null when the ValueRange type is missing or cannot be built for this type; the
            // entry is then created without range validation.
            object validation = null;
            try
            {
                // Looked up by name on MelonLoader's assembly rather than referenced, so if the
                // type is absent validation just stays null.
                Type vrange = typeof(MelonLogger).Assembly.GetType("MelonLoader.Preferences.ValueRange`1");
                // min and max are boxed and must have the same runtime type as `type` (int here);
                // otherwise the constructor lookup throws and the catch drops validation.
                if (vrange != null) validation = Activator.CreateInstance(vrange.MakeGenericType(type), min, max);
            }
            catch (Exception) { validation = null; }
            // Uses the first generic CreateEntry overload whose first parameter is a string, and
            // returns straight after invoking it, so later overloads are never tried.
            foreach (MethodInfo m in cat.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "CreateEntry" || !m.IsGenericMethodDefinition) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < 2 || ps[0].ParameterType != typeof(string)) continue;
                MethodInfo gm = m.MakeGenericMethod(type);
                ParameterInfo[] gps = gm.GetParameters();
                object[] a = new object[gps.Length];
                // Optional parameters keep their declared defaults and required ones start as
                // null, before the known positions are filled in.
                for (int i = 0; i < gps.Length; i++) a[i] = gps[i].IsOptional ? gps[i].DefaultValue : null;
                a[0] = id;
                a[1] = def;
                // The display name and description are set only where the overload has string
                // parameters at positions 2 and 3.
                if (gps.Length > 2 && gps[2].ParameterType == typeof(string)) a[2] = display;
                if (gps.Length > 3 && gps[3].ParameterType == typeof(string)) a[3] = desc;
                // The real ValueValidation param is IValueValidation (a type that can't be
                // named at compile time here) - pass our built ValueRange where it is.
                for (int i = 4; i < gps.Length; i++)
                    if (validation != null && gps[i].ParameterType.IsAssignableFrom(validation.GetType()))
                    { a[i] = validation; break; }
                // Returns the created entry object, which callers keep in the _e fields and read
                // through BoxedValue.
                return gm.Invoke(cat, a);
            }
            // Null when the category has no matching CreateEntry; the readers then fall back to
            // their defaults.
            return null;
        }

        // Tuning rows (time + memory limits).
        private static void CreateTuningPrefs(object cat)
        {
            // Each default and range here must match the reset values and IntOf clamps in
            // ReadTuning, which apply the same ranges again when the MelonLoader range is
            // unavailable. The ids are the keys stored in the prefs file.
            _eSearchSec = CreateRangedEntry(cat, "SearchSeconds", 15, typeof(int),
                "Search Time (rec. 15s)",
                "How long Auto Solver looks for words. Longer finds more on packed grids; most grids finish early anyway.", 5, 120);
            _eScoreSec = CreateRangedEntry(cat, "ScoringSeconds", 15, typeof(int),
                "Scoring Time (rec. 15s)",
                "How long it scores the words it found with the game's own scorer, best guesses first.", 5, 120);
            // Bool entries go through CreateTypedEntry, since they take no range.
            _eUnlimited = CreateTypedEntry(cat, "UnlimitedTime", false, typeof(bool),
                "Unlimited Time (rec. off)",
                "Search and score everything, however long it takes. Press the solve key again to stop early.");
            _ePowSec = CreateRangedEntry(cat, "WireSearchSeconds", 6, typeof(int),
                "Wire Word Search (rec. 6s)",
                "Extra time spent hunting powered wire words when you have wire items. 0 turns it off.", 0, 30);
            _eFrameMs = CreateRangedEntry(cat, "WorkPerFrameMs", 9, typeof(int),
                "Work Per Frame (rec. 9ms)",
                "How much solving happens each frame. Lower is smoother but slower; higher is faster but choppier.", 2, 25);
            _eSkipFreeze = CreateTypedEntry(cat, "SkipFreezingWords", true, typeof(bool),
                "Limit Stutter (rec. on)",
                "Words with number, symbol or hypercurse tiles can take the game's scorer up to a second each. With this on they only get the Stutter Budget, best guesses first.");
            _eFreezeMs = CreateRangedEntry(cat, "FreezeLimitMs", 50, typeof(int),
                "Slow Word Limit (rec. 50ms)",
                "A word taking longer than this to score counts as slow.", 10, 1000);
            _eFast = CreateTypedEntry(cat, "QuickWordCheck", true, typeof(bool),
                "Quick Word Check (rec. on)",
                "Checks each found word with the game's own rules but only against that word, instead of the whole dictionary. Huge speed-up on number, symbol, domino and hypercurse grids.");
            _ePace = CreateTypedEntry(cat, "PaceSlowWords", true, typeof(bool),
                "Pace Slow Words (rec. on)",
                "After a slow word, let the game draw a few smooth frames before the next, so hitches are spread out instead of piling up.");
            // Entered in seconds; ReadTuning converts it to milliseconds.
            _eFreezeBudget = CreateRangedEntry(cat, "StutterBudgetSeconds", 6, typeof(int),
                "Stutter Budget (rec. 6s)",
                "Total time slow words may take per solve before that kind is skipped. Higher picks better on cursed grids but stutters longer.", 0, 30);
            _eConsSec = CreateRangedEntry(cat, "ConsumableSeconds", 4, typeof(int),
                "Consumable Time (rec. 4s)",
                "Time spent trying your consumable tiles on the best words. 0 skips it.", 0, 20);
            _eWild = CreateRangedEntry(cat, "WildcardsInSearch", 1, typeof(int),
                "Wildcards In Search (rec. 1)",
                "How many blank wildcard consumables the search may place at once. 2 finds more but can be much slower.", 0, 2);
            _eMaxWords = CreateRangedEntry(cat, "MaxWordsKept", 12000, typeof(int),
                "Max Words Kept (rec. 12000)",
                "How many found words are kept for scoring. More uses more memory.", 1000, 50000);
            // This is the managed-heap limit Stopping uses, and Heartbeat derives its looser
            // reserved-memory limit from it.
            _eMemMb = CreateRangedEntry(cat, "MemoryLimitMB", 600, typeof(int),
                "Memory Limit (rec. 600MB)",
                "If a solve grows memory by more than this, it stops and plays the best word so far (prevents crashes).", 200, 3000);
            // Read into _tStopKey, which HotkeyPressed checks before turning a press during a
            // solve into a stop request.
            _eStopKey = CreateTypedEntry(cat, "PressAgainToStop", true, typeof(bool),
                "Press Again To Stop (rec. on)",
                "Pressing the solve key while solving stops early and plays the best word found so far.");
            // Show the spinning loader while solving (typed bool).
            _eSpinner = CreateTypedEntry(cat, "ShowSpinner", true, typeof(bool),
                "Show Spinner (rec. on)", "Show the spinning loader while solving.");

            // One button resets all Auto Solver settings (time, memory
            // and consumables) to the recommended values.
            _eReset = CreateTypedEntry(cat, "ResetToRecommended", false, typeof(bool),
                "Reset To Recommended", "Turn on to put every Auto Solver setting back to its recommended value.");
        }

        /// <summary>
        /// Reads the entry's value through its BoxedValue property by reflection; returns null for
        /// a null entry, a missing property or any failure.
        /// </summary>
        private static object Boxed(object entry)
        {
            if (entry == null) return null;
            try { PropertyInfo p = entry.GetType().GetProperty("BoxedValue"); return p == null ? null : p.GetValue(entry, null); }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Writes BoxedValue only when the property exists and is writable. Failures are ignored,
        /// so the entry keeps its old value.
        /// </summary>
        private static void SetBoxed(object entry, object v)
        {
            if (entry == null) return;
            try { PropertyInfo p = entry.GetType().GetProperty("BoxedValue"); if (p != null && p.CanWrite) p.SetValue(entry, v, null); }
            catch (Exception) { }
        }
        /// <summary>
        /// A stored value that isn't an int gets the default, and the result is then clamped: for a
        /// 5-120 setting, 200 gives 120 and 0 gives 5.
        /// </summary>
        private static int IntOf(object entry, int def, int min, int max)
        {
            object o = Boxed(entry); int v = o is int ? (int)o : def;
            return v < min ? min : v > max ? max : v;
        }
        /// <summary>
        /// Values that aren't bool, including null from a failed read, give the default.
        /// </summary>
        private static bool BoolOf(object entry, bool def)
        {
            object o = Boxed(entry); return o is bool ? (bool)o : def;
        }

        private static void ReadTuning(bool force)
        {
            // Entries must exist before they are read; EnsureKeyPrefs does nothing after its first
            // call.
            EnsureKeyPrefs();
            float now = UnityEngine.Time.unscaledTime;
            // Without force, reads happen at most every half second of unscaled time, so pausing
            // or slowing game time does not hold updates back.
            if (!force && now < _nextTuneRead) return;
            _nextTuneRead = now + 0.5f;
            // The reset switch fires once. Every entry gets its recommended value, including
            // UseConsumables through _eUseConsReset. The switch is then written back to false so
            // the next read does not reset again, and the file is saved.
            if (BoolOf(_eReset, false))
            {
                SetBoxed(_eSearchSec, 15); SetBoxed(_eScoreSec, 15); SetBoxed(_eUnlimited, false);
                SetBoxed(_ePowSec, 6); SetBoxed(_eFrameMs, 9); SetBoxed(_eSkipFreeze, true);
                SetBoxed(_eFreezeMs, 50); SetBoxed(_eFreezeBudget, 6); SetBoxed(_ePace, true);
                SetBoxed(_eFast, true); SetBoxed(_eConsSec, 4); SetBoxed(_eWild, 1);
                SetBoxed(_eMaxWords, 12000); SetBoxed(_eMemMb, 600); SetBoxed(_eStopKey, true);
                SetBoxed(_eSpinner, true); SetBoxed(_eUseConsReset, true); SetBoxed(_eReset, false);
                SavePrefs();
                MelonLogger.Msg("Auto Solver: settings reset to the recommended values.");
            }
            // Reading after the reset block means recommended values reach the _t fields in the
            // same call.
            _tSearchSec = IntOf(_eSearchSec, 15, 5, 120); _tScoreSec = IntOf(_eScoreSec, 15, 5, 120);
            _tUnlimited = BoolOf(_eUnlimited, false);
            _tPowSec = IntOf(_ePowSec, 6, 0, 30); _tFrameMs = IntOf(_eFrameMs, 9, 2, 25);
            _tSkipFreeze = BoolOf(_eSkipFreeze, true); _tFreezeMs = IntOf(_eFreezeMs, 50, 10, 1000);
            // Stored in milliseconds: 6 gives 6000.
            _tFreezeBudgetMs = IntOf(_eFreezeBudget, 6, 0, 30) * 1000;
            _tPace = BoolOf(_ePace, true); _tFastCheck = BoolOf(_eFast, true);
            _tConsSec = IntOf(_eConsSec, 4, 0, 20); _tWild = IntOf(_eWild, 1, 0, 2);
            _tMaxWords = IntOf(_eMaxWords, 12000, 1000, 50000);
            _tMemMb = IntOf(_eMemMb, 600, 200, 3000);
            _tStopKey = BoolOf(_eStopKey, true);
            _tSpinner = BoolOf(_eSpinner, true);
        }

        // Writes MelonLoader's preferences to the prefs file right away.
        private static void SavePrefs()
        {
            // If MelonPreferences cannot be found, prefs is null and GetMethod throws; the catch
            // turns the save into a silent no-op.
            try
            {
                Type prefs = typeof(MelonLogger).Assembly.GetType("MelonLoader.MelonPreferences");
                // Picks the public static Save overload that takes no parameters.
                MethodInfo save = prefs.GetMethod("Save", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (save != null) save.Invoke(null, null);
            }
            catch (Exception) { }
        }


        // True while the AutoSolverUI reports that it is searching.
        private static bool SolveRunning()
        {
            try
            {
                // The UI type and its _searching field are cached after the first successful
                // lookup, but the instance is looked up again on every call.
                if (_uiType == null) _uiType = typeof(Compat).Assembly.GetType("AutoSolver.AutoSolverUI");
                if (_uiType == null) return false;
                if (_searchingField == null) _searchingField = _uiType.GetField("_searching", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // FindFirstObjectByType(Type) is found by reflection; when it is missing, find is
                // null and this reports not running.
                MethodInfo find = typeof(UnityEngine.Object).GetMethod("FindFirstObjectByType", new Type[] { typeof(Type) });
                object inst = find == null ? null : find.Invoke(null, new object[] { _uiType });
                if (inst == null || _searchingField == null) return false;
                object v = _searchingField.GetValue(inst);
                // Only a real bool true counts as running.
                return (v is bool) && (bool)v;
            }
            catch (Exception) { return false; }
        }

        private static bool UseConsumables()
        {
            EnsureKeyPrefs();
            // With no entry, consumables are allowed, just as they are when the stored value isn't
            // a bool or the read fails.
            if (_useConsEntry == null) return true;
            try
            {
                PropertyInfo p = _useConsEntry.GetType().GetProperty("BoxedValue");
                object o = p == null ? null : p.GetValue(_useConsEntry, null);
                return !(o is bool) || (bool)o;
            }
            catch (Exception) { return true; }
        }

        // String entry (used for SolveKey/ExtraSolveKey).
        private static object CreateStringEntry(object cat, string id, string def, string display, string desc)
        {
            return CreateTypedEntry(cat, id, def, typeof(string), display, desc);
        }

        // Typed entry: `type` is the generic argument T of Category.CreateEntry<T>
        // (string/int/bool/...), `def` the default value of that type. The chosen
        // overload's optional parameters keep their default values.
        private static object CreateTypedEntry(object cat, string id, object def, Type type, string display, string desc)
        {
            // Same overload search and argument filling as CreateRangedEntry, without the
            // validation argument.
            foreach (MethodInfo m in cat.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "CreateEntry" || !m.IsGenericMethodDefinition) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < 2 || ps[0].ParameterType != typeof(string)) continue;
                MethodInfo gm = m.MakeGenericMethod(type);
                ParameterInfo[] gps = gm.GetParameters();
                object[] a = new object[gps.Length];
                for (int i = 0; i < gps.Length; i++) a[i] = gps[i].IsOptional ? gps[i].DefaultValue : null;
                a[0] = id;
                a[1] = def;
                if (gps.Length > 2 && gps[2].ParameterType == typeof(string)) a[2] = display;
                if (gps.Length > 3 && gps[3].ParameterType == typeof(string)) a[3] = desc;
                return gm.Invoke(cat, a);
            }
            return null;
        }

        private static void EnsureKeyPrefs()
        {
            // The flag is set before the work, so a failure is logged once and never retried. The
            // entry fields then stay null and every reader uses its defaults.
            if (_keyPrefsTried) return;
            _keyPrefsTried = true;
            try
            {
                Type prefs = typeof(MelonLogger).Assembly.GetType("MelonLoader.MelonPreferences");
                MethodInfo createCat = null;
                // Takes a non-generic static CreateCategory whose first parameter is a string and
                // stops at a two-parameter overload; if none has two parameters, the last match
                // wins.
                foreach (MethodInfo m in prefs.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    if (m.Name != "CreateCategory" || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length >= 1 && ps[0].ParameterType == typeof(string)) { createCat = m; if (ps.Length == 2) break; }
                }
                // With no match, createCat is null and this throws, which the catch below logs.
                ParameterInfo[] catps = createCat.GetParameters();
                object[] a = new object[catps.Length];
                for (int i = 0; i < catps.Length; i++) a[i] = catps[i].IsOptional ? catps[i].DefaultValue : null;
                a[0] = "AutoSolver";
                // A second string parameter, when present, gets the display name.
                if (catps.Length > 1 && catps[1].ParameterType == typeof(string)) a[1] = "Auto Solver";
                object cat = createCat.Invoke(null, a);

                _solveKeyEntry = CreateStringEntry(cat, "SolveKey", "BackQuote", "Solve Key",
                    "Key or mouse button that starts a solve (Unity KeyCode name, e.g. BackQuote, F5, Mouse3).");
                _extraKeyEntry = CreateStringEntry(cat, "ExtraSolveKey", "None", "Extra Solve Key",
                    "A second key or mouse button that also starts a solve (None to disable).");
                _useConsEntry = CreateTypedEntry(cat, "UseConsumables", true, typeof(bool),
                    "Use Consumable Tiles (rec. on)",
                    "Let Auto Solver place your consumable tiles when that makes a better word. Turn off to never use them.");
                // Aliased so that the reset in ReadTuning also restores UseConsumables.
                _eUseConsReset = _useConsEntry;
                // Tuning entries live in the same category and are created after the key entries.
                CreateTuningPrefs(cat);

                // The BoxedValue property of the solve key entry is cached for ReadKey, which uses
                // it for both key entries.
                if (_solveKeyEntry != null) _boxedValueProp = _solveKeyEntry.GetType().GetProperty("BoxedValue");
                MethodInfo save = prefs.GetMethod("Save", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                // Saving right after creation writes the new entries, with their defaults, to the
                // prefs file.
                if (save != null) save.Invoke(null, null);
            }
            catch (Exception e)
            {
                MelonLogger.Msg("Auto Solver: could not set up key settings: " + e.Message);
            }
        }

        private static int ReadKey(object entry, int fallback)
        {
            // Before setup, or after a failed setup, the fallback code is used.
            if (entry == null || _boxedValueProp == null) return fallback;
            try
            {
                string v = _boxedValueProp.GetValue(entry, null) as string;
                if (v == null) return fallback;
                v = v.Trim();
                // Blank or None (in any case) returns 0, which HotkeyPressed treats as no key.
                if (v.Length == 0 || v.Equals("None", StringComparison.OrdinalIgnoreCase)) return 0;
                if (v == "`") return 96; // BackQuote key
                // Names parse case-insensitively, so f5 works; an unknown name makes Enum.Parse
                // throw and the fallback is used.
                int code = (int)Enum.Parse(typeof(KeyCode), v, true);
                // Mouse0 is mapped to 0 as well, so it can never act as a solve key.
                return code == (int)KeyCode.Mouse0 ? 0 : code;
            }
            catch { return fallback; }
        }

        public static bool HotkeyPressed()
        {
            EnsureKeyPrefs();
            float now = UnityEngine.Time.unscaledTime;
            if (now >= _nextKeyRead)
            {
                _nextKeyRead = now + 0.5f;
                // The solve key falls back to BackQuote when unreadable; the extra key falls back
                // to 0, which disables it.
                _solveKey = ReadKey(_solveKeyEntry, (int)KeyCode.BackQuote);
                _extraKey = ReadKey(_extraKeyEntry, 0);
            }
            // Tuning is polled from here as well, with its own half-second gate, so settings
            // changes apply without a restart.
            ReadTuning(false);
            // No solve starts or stops while the settings menu is open.
            if (SettingsMenuController.IsOpen) return false;
            // GetKeyDown is true only on the frame the key goes down. The extra key is skipped
            // when it equals the solve key.
            bool pressed = (_solveKey != 0 && UnityEngine.Input.GetKeyDown((KeyCode)_solveKey))
                        || (_extraKey != 0 && _extraKey != _solveKey && UnityEngine.Input.GetKeyDown((KeyCode)_extraKey));
            if (!pressed) return false;
            // A press during a solve never starts another one.
            if (SolveRunning())
            {
                // A press becomes a stop request only when the setting is on, no stop is pending,
                // and the solve timer has passed 300ms, so presses in the first 300ms are ignored.
                if (_tStopKey && !_stopRequested && _solveTimer != null && _solveTimer.ElapsedMilliseconds > 300)
                { _stopRequested = true; Log("stop requested: finishing up with the best word found so far."); }
                return false; // solving only - ignore extra presses
            }
            return true;
        }

        public static bool IsCursedOld(Tile t)
        {
            // Asks the game with an empty tile list; any exception counts as not cursed.
            try { return t.IsCursed(new List<Tile>()); }
            catch (Exception) { return false; }
        }

        public static bool IsWobblyOld(Tile t, TileSelectionManager tsm)
        {
            // Passes null as the second argument; any exception gives false.
            try { return t.IsDisplayingAsVariableLetter(tsm, null); }
            catch (Exception) { return false; }
        }

        public static void ApplyWordBonusOld(Item item, ScoreCalcVizInfo step, int gridNumber,
            List<Tile> tiles, List<string> words, List<TileSelection> sels, List<HistoricWord> prev, GridData grid)
        {
            // Forwards to the game's ApplyWordBonus, passing the tile list both as the tiles and
            // as the last argument.
            item.ApplyWordBonus(step, gridNumber, tiles, words, sels, prev, grid, tiles);
        }

        // Active challenge run of a given modifier type (e.g. typeof(TwoWrongs)), or null.
        public static ChallengeRun ActiveChallenge(Type type)
        {
            try
            {
                Player p = GameStatics.GetPlayer();
                // Null when there is no player or no current run, and the catch gives null when
                // the lookup throws.
                if (p == null || p.CurrentRunProgress == null) return null;
                return p.CurrentRunProgress.GetActiveChallengeOfType(type);
            }
            catch (Exception) { return null; }
        }

        // Submits the tiles and returns the full concatenated word the game accepted, or null
        // if the game rejects it.
        public static string ValidWordOld(IEnumerable<Tile> tiles, List<BossModifier> bosses, InventoryCache cache)
        {
            // Copied into a list so Validate gets a List<Tile> from any sequence.
            List<Tile> ls = new List<Tile>(tiles);
            SubmittedWords sw = Validate(ls);
            if (sw == null) return null;
            List<string> all = null;
            // A throw while reading the words counts as a rejection.
            try { all = sw.GetAllSubmittedWords(); } catch (Exception) { }
            if (all == null || all.Count == 0) return null;
            // Words are joined with no separator: CAT and DOG give CATDOG.
            string joined = string.Join("", all.ToArray());
            return string.IsNullOrEmpty(joined) ? null : joined;
        }

        public static List<string> ConcatOld(IEnumerable<Tile> tiles, List<BossModifier> bosses)
        {
            return null;
        }

        // Records the value of each number and fraction tile while Number Go Up is active.
        private static void SetupNumbers()
        {
            // Reset first, so any early return leaves tracking off.
            _ngOn = false;
            // The root slot of _lastNum starts at negative infinity, below any tile value.
            _lastNum[0] = float.NegativeInfinity;
            try
            {
                // Runs only when the cached inventory reports Number Go Up.
                if (_cacheAll == null || !_cacheAll.HasNumberGoUp) return;
                int n = _tiles.Count, cnt = 0;
                // _numVal is indexed like _tiles; tiles that aren't numbers keep NaN.
                _numVal = new float[n];
                for (int i = 0; i < n; i++)
                {
                    _numVal[i] = float.NaN;
                    try
                    {
                        Tile t = _tiles[i];
                        GlyphType g = t.GetGlyphType();
                        if (g == GlyphType.Number) { _numVal[i] = t.GetNumber(); cnt++; }
                        else if (g == GlyphType.Fraction)
                        {
                            List<int> fr = t.GetFractionNumbers();
                            // Fractions need two parts and a nonzero denominator: [3, 4] gives
                            // 0.75, while [1, 0] stays NaN.
                            if (fr != null && fr.Count >= 2 && fr[1] != 0) { _numVal[i] = (float)fr[0] / fr[1]; cnt++; }
                        }
                    }
                    catch (Exception) { }
                }
                // Tracking is on only when at least one tile got a value.
                _ngOn = cnt > 0;
                if (_ngOn) Log("Number Go Up: " + cnt + " number tiles; they only count as wildcards when the numbers in a word go up.");
            }
            catch (Exception ex) { _ngOn = false; Log("Number Go Up tracking off (" + ex.Message + ")."); }
        }

        /// <summary>
        /// Gives a mask of bit len and every bit above it, so len 3 gives ...11111000. Lengths of
        /// 31 or more give 0, which also keeps shift counts of 32 and above away from C#'s wrapping
        /// shift.
        /// </summary>
        private static int AtLeast(int len) { return len < 31 ? -1 << len : 0; }

        // Per number tile: for each start s, a bitmask of the ends e at which the
        // game's own check accepts the tile as a wildcard.
        private static void SetupLengths()
        {
            _lenOn = false;
            // The root mask allows every bit.
            _lenMask[0] = AllLengths;
            _numMask = null;
            try
            {
                // Skipped while Number Go Up tracking is on.
                if (_cacheAll == null || _ngOn) return;
                int n = _tiles.Count, cnt = 0;
                // Only position-dependent tiles get a mask. The rest stay null, and NumMaskOf
                // hands that null back as no restriction.
                _numMask = new int[n][];
                for (int i = 0; i < n; i++)
                {
                    Tile t = _tiles[i];
                    GlyphType g;
                    try { g = t.GetGlyphType(); }
                    catch (Exception) { continue; }
                    if (g != GlyphType.Number && g != GlyphType.Fraction) continue;
                    int[] m = new int[26];
                    bool varies = false;
                    // Starts run 0-24 and ends run s+1 to 25, so m[25] stays 0 and only bits 1-25
                    // are used. For s = 23, `all` holds bits 24 and 25.
                    for (int s = 0; s < MaxLen; s++)
                    {
                        int bits = 0;
                        for (int e = s + 1; e <= MaxLen; e++)
                        {
                            bool ok = false;
                            // A check that throws counts as accepted, so a failure never removes a
                            // candidate.
                            try { ok = t.IsNumericWildcard(s, _cacheAll, e, _grid); } catch (Exception) { ok = true; }
                            if (ok) bits |= 1 << e;
                        }
                        m[s] = bits;
                        int all = 0; for (int e = s + 1; e <= MaxLen; e++) all |= 1 << e;
                        // Any start whose accepted ends differ from the full range marks the tile
                        // as position-dependent.
                        if (bits != all) varies = true;
                    }
                    if (!varies) continue;   // wildcards at every length
                    _numMask[i] = m;
                    cnt++;
                }
                // On only when some tile has a mask.
                _lenOn = cnt > 0;
                if (_lenOn) Log(cnt + " number tiles only count as wildcards at matching positions; the search now keeps to those.");
            }
            catch (Exception ex) { _lenOn = false; Log("number position tracking off (" + ex.Message + ")."); }
        }

        private static int[] NumMaskOf(Tile t)
        {
            int i;
            // Null when tracking is off, the tile is null or not in _index, or its index is past
            // the table.
            if (!_lenOn || t == null || !_index.TryGetValue(t, out i) || i >= _numMask.Length) return null;
            return _numMask[i];
        }

        private static float NumOf(Tile t)
        {
            int i;
            // NaN means the tile has no tracked number.
            if (t == null || _numVal == null || !_index.TryGetValue(t, out i) || i >= _numVal.Length) return float.NaN;
            return _numVal[i];
        }

        public static int StretchPos(int pos)
        {
            // With no stretching, positions pass through unchanged, as they also do outside the
            // _kept table.
            if (_stretch <= 0 || pos < 0 || pos >= _kept.Length) return pos;
            // As StretchPush fills it, _kept[pos] counts the tiles kept, not folded, among the
            // first pos pushed, so folded repeats don't advance the position.
            return _kept[pos];
        }

        public static bool StretchDrop(int pos, Tile t)
        {
            int i;
            // False when stretching is off, pos is outside 0-25, or the tile is unknown.
            if (_stretch <= 0 || pos < 0 || pos > MaxLen || t == null || !_index.TryGetValue(t, out i) || i >= _tileStr.Length) return false;
            return Dropped(pos, i);
        }

        private static int LlongLevel(string typeName)
        {
            try
            {
                Type t = null;
                // Searches every loaded assembly for the type by full name and stops at the first
                // one that has it.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) { t = a.GetType(typeName); if (t != null) break; }
                if (t == null) return 0;
                List<Item> items = _player.GetUnpackedItemsOfType(t, false);
                if (items == null || items.Count == 0) return 0;
                Item it = items[0];
                if (it.UpgradeableComponents == null || it.UpgradeableComponents.Count == 0) return 0;
                // The level is the VariableValue of the first upgradeable component on the first
                // unpacked item; any absence or failure gives 0.
                return it.UpgradeableComponents[0].VariableValue;
            }
            catch (Exception) { return 0; }
        }

        private static void SetupStretch()
        {
            _stretch = 0;
            // Root state: no previous letter in either case, runs at 0, no tiles kept.
            _upLast[0] = null; _loLast[0] = null; _upRun[0] = 0; _loRun[0] = 0; _kept[0] = 0;
            // Ensures _dropOpt always holds at least one entry, an empty string.
            if (_dropOpt.Count == 0) _dropOpt.Add("");
            // The two levels add up: 1 and 2 give a stretch of 3.
            _stretch = LlongLevel("Llong.Unlocks.Spaghetti") + LlongLevel("Llong.Unlocks.YoYo");
            if (_stretch <= 0) { _stretch = 0; return; }
            int n = _tiles.Count;
            _tileStr = new string[n]; _tileLowCase = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Cached per tile index so Dropped compares strings without calling into the game;
                // a failure leaves null, which never drops.
                try { _tileStr[i] = _tiles[i].GetStringRepresentation(false); } catch (Exception) { _tileStr[i] = null; }
                try { _tileLowCase[i] = _tiles[i].IsLowerCase; } catch (Exception) { }
            }
            // Position masks count unfolded positions, which stop matching once repeats fold, so
            // they are switched off.
            if (_lenOn) { _lenOn = false; Log("number tiles: word-length tracking is off while stretching (the stretched length isn't known until the end)."); }
            Log("Llong stretching x" + _stretch + ": repeated letters in a row are folded together like the game does; tile positions count the folded word.");
        }

        private static bool Dropped(int pos, int i)
        {
            if (_tileStr[i] == null) return false;
            string s = _tileStr[i];
            // Lowercase and uppercase tiles keep separate tracks, so a tile is compared only with
            // the last tile of its own case. A repeat drops while its run is below _stretch: with
            // _stretch 1, LLLL keeps the first and third L and drops the second and fourth.
            if (_tileLowCase[i]) return _loLast[pos] != null && _loLast[pos] == s && _loRun[pos] < _stretch;
            return _upLast[pos] != null && _upLast[pos] == s && _upRun[pos] < _stretch;
        }

        // Push the stretched-state of tile `t` onto depth `depth` (call with the
        // state from depth-1, root = 0). Returns true when t was dropped: the
        // caller must not bump pos for it.
        public static List<string> DropOptions() { return _dropOpt; }

        /// <summary>
        /// The state at depth+1 starts as a copy of depth and only then changes, so going back to a
        /// shallower depth needs no undo.
        /// </summary>
        private static bool StretchPush(int depth, Tile t)
        {
            // Depth is bounded by the length of the state arrays.
            if (_stretch <= 0 || depth < 0 || depth + 1 >= _upLast.Length) return false;
            _upLast[depth + 1] = _upLast[depth]; _upRun[depth + 1] = _upRun[depth];
            _loLast[depth + 1] = _loLast[depth]; _loRun[depth + 1] = _loRun[depth];
            _kept[depth + 1] = _kept[depth] + 1;
            int i;
            // An unknown tile clears only the uppercase track and counts as kept.
            if (t == null || !_index.TryGetValue(t, out i) || i >= _tileStr.Length) { _upLast[depth + 1] = null; _upRun[depth + 1] = 0; return false; }
            bool drop = Dropped(depth, i);
            // A dropped tile leaves the kept count where it was.
            if (drop) _kept[depth + 1] = _kept[depth];
            if (_tileLowCase[i])
            {
                // A kept tile restarts the run for its case at 0; a dropped one extends it by one.
                _loRun[depth + 1] = drop ? _loRun[depth] + 1 : 0;
                _loLast[depth + 1] = _tileStr[i];
            }
            else
            {
                _upRun[depth + 1] = drop ? _upRun[depth] + 1 : 0;
                _upLast[depth + 1] = _tileStr[i];
            }
            return drop;
        }
    }
}
