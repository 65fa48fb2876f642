/*
 * Adds extra move filters and a second word search to the tile-path word search, all sharing
 * static per-depth state. SetupLower runs the setup chain: it packs the dictionary trie into
 * bitmask form, reads the word-length boss rules, resets the fair time-sharing, and prepares
 * bracket, number, length, stretch and lowercase tracking. During a search, OnPush fills the state
 * arrays at depth+1 (_brStack, _lenMask, _lastNum, _low), and LowOk reads them at the same depth
 * to reject a move before it is taken. OnPush for depth d must therefore run before LowOk is asked
 * about position d+1. FairStartBegins and FairStartOver split a time budget across start tiles.
 * StepPowered runs a sliced, resumable search for words powered through wires and passes each hit
 * to Collect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AutoSolver
{
    // Solver helpers: pack the dictionary for less memory and faster lookups,
    // track bracket, number and lowercase words, the fair length-by-steps
    // search, powered words, and Gold Star doubling.
    public static partial class Compat
    {
        // Sets up lowercase tracking together with the dictionary packing,
        // the word-length rule, the fair search and the bracket, number,
        // length and stretch add-ins.
        private static void SetupLower()
        {
            // Packing runs first because the lowercase check below needs _cMask, and LowNext steps
            // through TrieChild.
            EnsureCompactTrie();
            SetupWordLength();
            ResetFairSearch();
            SetupBrackets();
            SetupNumbers();
            SetupLengths();
            SetupStretch();

            // Tracking starts off, so any early return or exception leaves it off. Setting _low[0]
            // to 0 puts depth 0 at the trie root, which LowWordOk reads as "no lowercase rule".
            _lowOn = false;
            _low[0] = 0;
            try
            {
                // Reads the solver's word-end flags by reflection; they are indexed by the same
                // node numbers as the packed trie.
                Type t = typeof(Compat).Assembly.GetType("AutoSolver.Solver");
                FieldInfo ti = t.GetField("_trieIsWord",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                _trieIsWord = (List<bool>)ti.GetValue(null);
                // Without the packed trie or the word-end flags no lowercase word can be checked,
                // so tracking stays off.
                if (_cMask == null || _trieIsWord == null || _trieIsWord.Count == 0) return;

                int n = _tiles.Count;
                int found = 0;
                _lowStr = new string[n];
                for (int i = 0; i < n; i++)
                {
                    bool low = false;
                    // Each tile call is guarded on its own, so a tile that throws simply counts as
                    // not lowercase.
                    try { low = _tiles[i].IsLowerCaseLetter(); } catch (Exception) { }
                    if (!low) continue;
                    string s = null;
                    try { s = _tiles[i].GetStringRepresentation(true); } catch (Exception) { }
                    s = (s ?? "").ToLowerInvariant();
                    // Letters that IsAz rejects, or an empty result, are stored as "?", which
                    // LowNext reports as unknown (-2) rather than as a dead end. Tiles that are
                    // not lowercase keep null here.
                    _lowStr[i] = (s.Length > 0 && IsAz(s)) ? s : "?";
                    found++;
                }
                // Tracking is on only when at least one lowercase tile exists.
                _lowOn = found > 0;
                if (_lowOn)
                    Log(found + " lowercase tiles; their letters must spell a word of their own.");
            }
            catch (Exception e)
            {
                _lowOn = false;
                Log("lowercase tracking off (" + e.Message + ").");
            }
        }

        // Walks a tile's lowercase letters down the trie from a node:
        // -1 on a dead end, -2 when the letters are unknown ("?").
        private static int LowNext(int node, string letters)
        {
            // Negative states pass through unchanged, so a path that is dead (-1) or unknown (-2)
            // stays that way for the rest of the word.
            if (node < 0) return node;
            if (letters == "?") return -2;
            for (int k = 0; k < letters.Length; k++)
            {
                // Each letter moves one trie level. "qu" from the root takes the q child and then
                // the u child, and a missing child at either step gives -1.
                int v = letters[k] - 'a';
                // A character outside a..z makes the state unknown (-2), which LowOk lets through,
                // instead of a dead end.
                if (v < 0 || v >= 26) return -2;
                node = TrieChild(node, v);
                if (node < 0) return -1;
            }
            return node;
        }

        /// <summary>
        /// Returns null for tiles that are not lowercase or not indexed, so OnPush leaves the trie
        /// state unchanged for them.
        /// </summary>
        private static string LowLetters(Tile t)
        {
            int i;
            if (t == null || _lowStr == null || !_index.TryGetValue(t, out i)
                || i >= _lowStr.Length) return null;
            return _lowStr[i];
        }

        // --- compact dictionary -------------------------------------------
        // The trie keeps 26 child slots per node. This swaps in a packed form:
        // a node's allowed-letter bits plus, for each set bit, one child
        // index. The old slots are dropped so the garbage collector takes them.
        private static void EnsureCompactTrie()
        {
            try
            {
                // The field lookup is cached, so later calls skip reflection.
                if (_trieField == null)
                {
                    Type t = typeof(Compat).Assembly.GetType("AutoSolver.Solver");
                    _trieField = t.GetField("_trieChildren",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                List<int[]> children = _trieField.GetValue(null) as List<int[]>;
                if (children == null || children.Count == 0) return;

                Stopwatch sw = Stopwatch.StartNew();
                int n = children.Count;
                int edges = 0;
                int[] mask = new int[n];
                int[] starts = new int[n];
                // First pass: build each node's 26-bit child mask and count all edges. A node with
                // children at a (0) and c (2) gets mask 0b101 = 5 and adds 2 edges.
                for (int i = 0; i < n; i++)
                {
                    int[] c = children[i];
                    int m = 0;
                    if (c != null)
                        for (int k = 0; k < 26 && k < c.Length; k++)
                            if (c[k] >= 0) { m |= 1 << k; edges++; }
                    mask[i] = m;
                }
                int[] kids = new int[edges];
                int p = 0;
                // Second pass: lay out every node's children in one array, in ascending letter
                // order, starting at starts[i]. Because of this order, the rank of a letter's bit
                // within the mask is its offset in the block.
                for (int i = 0; i < n; i++)
                {
                    starts[i] = p;
                    int[] c = children[i];
                    // A node with no children still gets a start offset, and skipping it avoids
                    // reading a child array that may be null.
                    if (mask[i] == 0) continue;
                    for (int k = 0; k < 26; k++)
                        if (c[k] >= 0) kids[p++] = c[k];
                }
                _cMask = mask;
                _cBase = starts;
                _cKids = kids;
                // The option cache is keyed by mask, so it is rebuilt together with the packed
                // arrays.
                _optCache = new Dictionary<int, List<string>>();
                _trieField.SetValue(null, null);    // drop the old slots before the collection
                Log("dictionary packed: " + n + " nodes in " + sw.ElapsedMilliseconds + "ms.");
                // The full collection runs only after the field has been cleared, so the old child
                // arrays can be freed.
                GC.Collect();
            }
            catch (Exception e) { Log("could not pack the dictionary (" + e.Message + ")."); }
        }

        /// <summary>
        /// Counts the set bits: sums of pairs, then nibbles, then bytes, and the multiply adds the
        /// byte sums into the top byte. For 0b1011 the result is 3. Callers pass masks below bit
        /// 26, so the sign bit is never set.
        /// </summary>
        private static int Bits(int v)
        {
            v -= (v >> 1) & 0x55555555;
            v = (v & 0x33333333) + ((v >> 2) & 0x33333333);
            return (((v + (v >> 4)) & 0x0F0F0F0F) * 0x01010101) >> 24;
        }

        // Child of a node by a letter (0..25), or -1. Same answer the trie
        // would give on the finished dictionary.
        public static int TrieChild(int node, int c)
        {
            // Packs lazily on first use. If packing fails, _cMask stays null and every lookup
            // returns -1.
            if (_cMask == null) EnsureCompactTrie();
            if (_cMask == null || node < 0 || node >= _cMask.Length || c < 0 || c >= 26) return -1;
            int m = _cMask[node];
            if (((m >> c) & 1) == 0) return -1;
            // The child's index is the node's base plus the number of its children with a lower
            // letter. For mask 0b10101 (a, c, e) and c = 4, the bits below are 0b101, giving 2, so
            // e is the node's third child.
            return _cKids[_cBase[node] + Bits(m & ((1 << c) - 1))];
        }

        // Letters allowed at a node's children, as one-letter strings.
        public static List<string> WildOptions(int node)
        {
            if (_cMask == null) EnsureCompactTrie();
            if (_cMask == null || node < 0 || node >= _cMask.Length) return new List<string>();
            int m = _cMask[node];
            List<string> cached;
            // Nodes with equal masks share one cached list instance, so a caller that changed the
            // list would change it for all of them.
            if (_optCache.TryGetValue(m, out cached)) return cached;
            List<string> r = new List<string>();
            for (int k = 0; k < 26; k++)
                if (((m >> k) & 1) != 0) r.Add(((char)('a' + k)).ToString());
            _optCache[m] = r;
            return r;
        }

        // --- short-word search with the fair slice ------------------------
        // Starts timing a new search slice.
        public static void SearchSliceBegin()
        {
            // Fold the previous slice's active time into the total, then start
            // timing this slice.
            _activeBefore += _lastInSlice;
            _lastInSlice = 0L;
            // Resetting means the stopwatch counts only this slice. Time between slices is never
            // read, so it adds nothing to the total.
            _sliceSw.Reset();
            _sliceSw.Start();
        }

        // Total active time so far, including the in-progress slice.
        private static long ActiveMs()
        {
            // The reading is stored so the next SearchSliceBegin can fold it into _activeBefore.
            // The active total counts each slice only up to its last reading.
            _lastInSlice = _sliceSw.ElapsedMilliseconds;
            return _activeBefore + _lastInSlice;
        }

        private static void ResetFairSearch()
        {
            _activeBefore = 0L;
            _lastInSlice = 0L;
            _startAt = 0L;
            // Until FairStartBegins computes a share, a start may use the whole search cap.
            _shareMs = SearchCapMs();
            _startsBegun = 0;
            _startsCut = 0;
            _fairTick = 0;
            _startCut = false;
            // With _startW null, the next FairStartBegins rebuilds the weights for the current
            // tiles.
            _startW = null;
            _started = null;
            _weightLeft = 0;
            _powerStarts = 0;
        }

        // Per start tile: 4 when another tile could be powered from it
        // through a wire, else 1.
        private static void SetupStartWeights()
        {
            int n = _tiles == null ? 0 : _tiles.Count;
            _startW = new int[n];
            _started = new bool[n];
            _weightLeft = 0;
            _powerStarts = 0;
            // Weighting applies only when the grid has a wire and _wireItems is set. Otherwise
            // every start gets weight 1.
            bool canPower = _gridHasWire && _wireItems;
            for (int i = 0; i < n; i++)
            {
                int w = 1;
                if (canPower)
                {
                    try
                    {
                        // Wire tiles and wire targets are skipped, and one viable target is enough
                        // to give weight 4. An exception leaves the weight as it was at that
                        // point.
                        if (_tiles[i].GetGlyphType() != GlyphType.Wire)
                        {
                            for (int j = 0; j < n; j++)
                            {
                                if (j == i || _tiles[j].GetGlyphType() == GlyphType.Wire) continue;
                                if (Wires.AreViablePowerSources(_tiles[i], _tiles[j])) { w = PowerStartWeight; break; }
                            }
                        }
                    }
                    catch (Exception) { }
                }
                if (w > 1) _powerStarts++;
                _startW[i] = w;
                // _weightLeft is the sum of all weights. With 10 tiles, 2 of them power sources,
                // it is 2*4 + 8*1 = 16.
                _weightLeft += w;
            }
            if (_powerStarts > 0)
                Log(_powerStarts + " tiles could start a powered word; they get " + PowerStartWeight +
                    "x the search time.");
        }

        // Called before each start tile's own backtracking.
        private static void FairStartBegins(Tile t)
        {
            // The cut flag from the previous start is counted before being cleared for this one.
            if (_startCut) _startsCut++;
            _startCut = false;
            if (_startW == null) SetupStartWeights();
            long now = ActiveMs();
            _startsBegun++;
            int w;
            int wMax = 1;
            // A tile not found in _index keeps weight 1 and consumes nothing from _weightLeft.
            if (t != null && _index.TryGetValue(t, out w) && w < _startW.Length)
            {
                wMax = _startW[w];
                if (_started[w]) wMax = 0;       // a later pass over a tile already started
                else _started[w] = true;
            }
            // The remaining budget is the cap minus the active time already spent, floored at 0.
            long budget = Math.Max(0L, SearchCapMs() - now);
            int left = Math.Max(wMax, _weightLeft);
            // A first-time start gets budget*weight/left. With budget 8000, wMax 4 and left 16
            // that is 2000ms. A repeat pass gets budget/25. Both are floored at 60ms.
            _shareMs = wMax <= 0 ? Math.Max(60L, budget / 25L)
                                 : Math.Max(60L, budget * wMax / left);
            _weightLeft = Math.Max(0, _weightLeft - wMax);
            if (_weightLeft == 0) _shareMs = budget;   // the last start gets everything left
            _startAt = now;
        }

        // Inside the backtracking; true to give up on the rest of this start.
        // The stopwatch is only asked every 128 calls.
        private static bool FairStartOver()
        {
            // Once cut, every later call for this start returns true until FairStartBegins clears
            // the flag.
            if (_startCut) return true;
            if ((++_fairTick & 127) != 0) return false;
            // The share is measured from _startAt, the active time when this start began.
            if (ActiveMs() - _startAt <= _shareMs) return false;
            _startCut = true;
            return true;
        }

        // Finds words powered through a wire, in slices of at most budgetMs
        // per call and PowCapMs() in all. Word lengths go from the longest
        // down to 3; each start tile's candidate words are tried in turn, and
        // a word with too many search steps is dropped. false when the slice
        // ran out before the search finished.
        private static bool StepPowered(int budgetMs)
        {
            // PowMatch reads this budget to abort a word that runs more than 120ms past the slice.
            _powBudgetNow = budgetMs;
            _powSlice.Reset();
            _powSlice.Start();
            // The first call builds the candidate lists. When nothing can be powered, the search
            // is marked done and reports finished.
            if (_powJobs == null && !SetupPowered()) { _powDone = true; return true; }
            // PowTryWord calls OnPush(0), which runs FairStartBegins, so the fair-search counters
            // are saved here and restored in the finally block.
            int beginsSaved = _startsBegun, cutSaved = _startsCut;
            bool cutSavedFlag = _startCut;
            bool capped = false;
            try
            {
                // _powLen, _powJob and _powPtr persist between calls, so a call that ran out of
                // slice resumes at the same word.
                while (_powLen >= 3 && !capped)
                {
                    while (_powJob < _powJobs.Count)
                    {
                        List<string> words = _powWords[_powJob];
                        int ti = _powJobs[_powJob];   // wire-reachable at setup
                        // Each list is ordered longest first, so this takes a tile's words down to
                        // the current length. Lowering _powLen by one each round then takes the
                        // next length group from every tile in turn.
                        while (_powPtr[_powJob] < words.Count
                               && words[_powPtr[_powJob]].Length >= _powLen)
                        {
                            // Returning false here keeps the position, and the finally block still
                            // adds this slice's time to _powMs.
                            if (_powSlice.ElapsedMilliseconds >= budgetMs) return false;
                            if (_powMs + _powSlice.ElapsedMilliseconds >= PowCapMs())
                            { capped = true; break; }     // publish what we have now
                            // Logs the first three words and then every 50th, to keep the record
                            // short.
                            if (_powTried < 3 || _powTried % 50 == 0)
                                Mark("word " + (_powTried + 1) + ": '" + words[_powPtr[_powJob]]
                                     + "' from tile " + ti);
                            // The step counter and abort flag are per word. An aborted word counts
                            // as dropped and is not retried.
                            _powWordNodes = 0;
                            _powAbort = false;
                            PowTryWord(ti, words[_powPtr[_powJob]]);
                            if (_powAbort) _powDropped++;
                            _powPtr[_powJob]++;
                            _powTried++;
                        }
                        if (capped) break;
                        _powJob++;
                    }
                    if (capped) break;
                    _powJob = 0;
                    _powLen--;
                }
            }
            finally
            {
                _powSlice.Stop();
                _powMs += _powSlice.ElapsedMilliseconds;
                _startsBegun = beginsSaved;       // powered scans do not count as word
                _startsCut = cutSaved;            // starts against the basic search
                _startCut = cutSavedFlag;
            }
            _powDone = true;
            Log("powered-word search: tried " + _powTried + " words from " + _powJobs.Count
                + " power-source tiles" + (_powWildStarts > 0 ? " (" + _powWildStarts + " of them ? tiles)" : "")
                + " in " + _powMs + "ms" + (!capped ? ""
                : ", down to " + _powLen + "-letter words (stopped at the " + PowCapMs() / 1000
                + "s cap)") + "; found " + _powFound + " new powered words"
                + (_powDropped > 0 ? " (" + _powDropped + " words with too many possible paths were skipped)" : "")
                + ".");
            // The move cache and word lists are released once the search has ended.
            _powMoves.Clear();
            _powWords = null;
            return true;
        }

        // Progress lines for the record, at most 60 per search.
        private static void Mark(string what)
        {
            // The counter is reset in SetupPowered, so each powered search logs at most 60 lines.
            if (_marks >= 60) return;
            _marks++;
            Record("  > " + what);
        }

        // Builds and orders the candidate words (ready to search, nothing
        // tried yet). false when there is no wire to use or no tile could
        // start a powered word.
        private static bool SetupPowered()
        {
            if (!_gridHasWire || !_wireItems || _cMask == null || _tiles == null) return false;
            _marks = 0;
            // Strong Signal limits words to 12 letters; otherwise up to 25.
            _powMaxWord = _strong ? 12 : MaxLen;
            Mark("wire-word search: setting up" + (_strong ? " (Strong Signal: short lists, short time)" : ""));
            Type t = typeof(Compat).Assembly.GetType("AutoSolver.Solver");
            // The word-end flags are read by reflection once and kept.
            if (_powIsWord == null)
                _powIsWord = t.GetField("_trieIsWord", BindingFlags.Static | BindingFlags.Public
                    | BindingFlags.NonPublic).GetValue(null) as List<bool>;
            if (_powIsWord == null) return false;
            try { GC.Collect(); } catch (Exception) { }    // packing the dictionary left garbage behind
            int n = _tiles.Count;
            _powJobs = new List<int>();
            _powWildStarts = 0;
            _powMoves.Clear();
            List<List<string>> all = new List<List<string>>();
            for (int i = 0; i < n; i++)
            {
                Tile t0 = _tiles[i];
                // Wire tiles, and tiles whose type cannot be read, never start a powered word.
                try { if (t0.GetGlyphType() == GlyphType.Wire) continue; } catch (Exception) { continue; }
                string starts = TileLetters(i, true);            // first lists only
                // A null from TileLetters means an empty first list, so any start letter fits and
                // the tile counts as a wild start.
                bool wild = starts == null;
                if (wild) starts = "abcdefghijklmnopqrstuvwxyz";
                // The letters that can end the word, from the other tiles this
                // one can power. A tile with an empty list there takes any
                // ending; with no such tile, this one is skipped.
                bool anyEnd = false;
                System.Text.StringBuilder ends = new System.Text.StringBuilder();
                for (int j = 0; j < n; j++)
                {
                    if (j == i) continue;
                    try
                    {
                        if (_tiles[j].GetGlyphType() == GlyphType.Wire
                            || !Wires.AreViablePowerSources(t0, _tiles[j])) continue;
                    }
                    catch (Exception) { continue; }
                    // Gathers, without repeats, the letters each powerable target can offer over
                    // all 25 positions. Targets offering "s" and "e, s" give "se". A null means
                    // some list is empty, so any ending is allowed.
                    string more = TileLetters(j, false);
                    if (more == null) { anyEnd = true; break; }
                    for (int k = 0; k < more.Length; k++)
                        if (ends.ToString().IndexOf(more[k]) < 0) ends.Append(more[k]);
                }
                if (!anyEnd && ends.Length == 0) continue;
                Mark("word list for tile " + i + " (starts '" + (wild ? "any" : starts)
                     + "', ends '" + (anyEnd ? "any" : ends.ToString()) + "')");
                List<string> words = PowCandidates(starts, anyEnd ? null : ends.ToString());
                Mark("  " + words.Count + " words");
                if (words.Count == 0) continue;
                // _powJobs and all are filled together, so job k's tile index and word list share
                // index k.
                _powJobs.Add(i);
                all.Add(words);
                if (wild) _powWildStarts++;
            }
            if (_powJobs.Count == 0) return false;
            int total = 0;
            for (int i = 0; i < all.Count; i++) total += all[i].Count;
            Mark("wire-word search: " + _powJobs.Count + " starting tiles, "
                 + total + " candidate words");
            _powWords = all.ToArray();
            _powPtr = new int[_powJobs.Count];
            // The search begins at the longest allowed length and works down to 3.
            _powLen = _powMaxWord;
            _powJob = 0;
            _powWord = 0;
            _powTried = 0;
            _powFound = 0;
            _powNodes = 0;
            _powMs = 0L;
            _powChecks = 0;
            _powAsks = 0;
            _powDropped = 0;
            return true;
        }

        // The lowercase first letters on a tile's option lists: its first
        // list only, or all 25. null when a list is empty (any letter fits).
        private static string TileLetters(int i, bool firstOnly)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int levels = firstOnly ? 1 : MaxLen;
            for (int k = 0; k < levels; k++)
            {
                List<string> L = _options[i][k];
                // A null list means the tile offers nothing at that position, so it is skipped
                // rather than taken as "any".
                if (L == null) continue;
                if (L.Count == 0) return null;     // an empty list takes any letter
                for (int j = 0; j < L.Count; j++)
                {
                    // Only the first character of each option counts, and only when it is a..z. A
                    // multi-letter option such as "qu" contributes just "q".
                    char c = L[j].Length > 0 ? L[j][0] : '\0';
                    if (c >= 'a' && c <= 'z' && sb.ToString().IndexOf(c) < 0) sb.Append(c);
                }
            }
            return sb.ToString();
        }

        // Dictionary words of 3.._powMaxWord letters that start with one of
        // `starts` and end with one of `ends` (null: any ending), at most
        // _powCap per length.
        private static List<string> PowCandidates(string starts, string ends)
        {
            List<string> result = new List<string>();
            char[] buf = new char[26];
            // _powCap limits words per length in PowWalk and also the final list size.
            _powCap = _strong ? PowStrongWordsPerStart : PowMaxWordsPerStart;
            // Clears the per-length counts from the previous tile's walk.
            for (int b = 0; b < _powBucket.Length; b++) _powBucket[b] = 0;
            for (int i = 0; i < starts.Length; i++)
            {
                // Each start letter is walked from its child of the root. Letters with no words
                // are skipped.
                int child = TrieChild(0, starts[i] - 'a');
                if (child < 0) continue;
                buf[0] = starts[i];
                PowWalk(child, buf, 1, ends, result);
            }
            // Longest first, at most _powCap words in all.
            List<string> capped = new List<string>(Math.Min(result.Count, _powCap));
            // Rebuilds the list longest first and stops at _powCap words. With a cap of 200, 150
            // eight-letter words and 300 words of shorter lengths, the 150 come first and 50
            // shorter ones fill the rest.
            for (int L = MaxLen; L >= 3 && capped.Count < _powCap; L--)
                for (int k = 0; k < result.Count && capped.Count < _powCap; k++)
                    if (result[k].Length == L) capped.Add(result[k]);
            return capped;
        }

        // Depth-first over extensions from a wire-able start. `ends` null
        // takes any extension, else only the letters listed.
        private static void PowWalk(int node, char[] buf, int len, string ends, List<string> result)
        {
            // A prefix of at least 3 letters is kept when its node ends a word, its last letter is
            // an allowed ending, and its length bucket is not full.
            if (len >= 3 && node < _powIsWord.Count && _powIsWord[node] && (ends == null
                || ends.IndexOf(buf[len - 1]) >= 0) && _powBucket[len] < _powCap)
            {
                result.Add(new string(buf, 0, len));
                _powBucket[len]++;
            }
            // Stops at _powMaxWord, which never exceeds the 25 slots in _powBucket and buf.
            if (len >= _powMaxWord) return;
            int mask = _cMask[node];
            if (mask == 0) return;
            for (int v = 0; v < 26; v++)
            {
                if ((mask >> v & 1) == 0) continue;
                buf[len] = (char)('a' + v);
                // Finds the child the same way TrieChild does. Visiting letters in ascending order
                // keeps each length's results alphabetical.
                PowWalk(_cKids[_cBase[node] + Bits(mask & ((1 << v) - 1))], buf, len + 1, ends, result);
            }
        }

        // Tries to lay a word along the game's moves, starting with tile `si`.
        // Moves for the first few tiles are cached by path, so words that
        // share a start ask the game once.
        private static void PowTryWord(int si, string word)
        {
            Tile t0 = _tiles[si];
            List<string> o0 = _options[si][0];
            if (o0 == null) return;
            // The path buffers are shared across words and cleared for each one, so every word
            // starts from a single-tile path.
            List<Tile> tiles = _powTiles;
            List<TileSelection> sels = _powSels;
            tiles.Clear();
            sels.Clear();
            tiles.Add(t0);
            sels.Add(NewSel(t0, TileSelectionMethod.RandomChoice, false, null, 0));
            // Runs the depth-0 hooks, including FairStartBegins, whose counters StepPowered
            // restores afterwards.
            OnPush(0, t0);
            // The path key starts at si+1 so each start tile has its own keys, and every step
            // extends it as key*64+m+1. For si = 3 and move 2, the key goes from 4 to 4*64+3 =
            // 259.
            long start = si + 1;
            // An empty first list takes any letter, so the word's own first letter is used as the
            // tile's choice.
            if (o0.Count == 0) { OnPushOpt(0, t0, word.Substring(0, 1)); PowMatch(word, 1, tiles, sels, start); return; }
            for (int k = 0; k < o0.Count; k++)
            {
                string o = o0[k];
                // An option must match the word at this point, so a two-letter option such as "qu"
                // uses two letters of the word.
                if (o.Length == 0 || o.Length > word.Length || string.CompareOrdinal(word, 0, o, 0, o.Length) != 0) continue;
                OnPushOpt(0, t0, o);
                PowMatch(word, o.Length, tiles, sels, start);
            }
        }

        private static void PowMatch(string word, int j, List<Tile> tiles,
            List<TileSelection> sels, long key)
        {
            if (_powAbort) return;
            _powNodes++;
            // Caps the steps spent on one word. When the cap is hit, _powAbort unwinds the whole
            // recursion and the word counts as dropped.
            if (++_powWordNodes > (_strong ? PowWordStepsStrong : PowWordSteps))
            { _powAbort = true; return; }
            // Reads the clock every 32 steps. It aborts past the slice budget plus 120ms, or once
            // the total reaches the powered-search cap.
            if ((_powWordNodes & 31) == 0)
            {
                long ms = _powSlice.ElapsedMilliseconds;
                if (ms >= _powBudgetNow + 120 || _powMs + ms >= PowCapMs()) { _powAbort = true; return; }
            }
            if (j == word.Length)
            {
                // The whole word is laid; keep it when it is powered and the
                // path holds.
                bool logIt = _powChecks < 3;
                if (logIt) { _powChecks++; Mark("checking whether '" + word + "' (" + tiles.Count + " tiles) is powered"); }
                // A powered word needs at least 3 tiles, as well as PoweredWord and PathOk both
                // passing.
                bool open = tiles.Count >= 3 && PoweredWord(tiles);
                if (logIt) Mark("powered: " + open);
                if (open && PathOk(tiles))
                {
                    List<string> sofar = new List<string>();
                    sofar.Add(word);
                    // Copies are needed because the shared buffers keep changing as the search
                    // backtracks.
                    List<Tile> tcopy = new List<Tile>(tiles);
                    List<TileSelection> scopy = new List<TileSelection>(sels);
                    long val = long.MinValue;
                    bool logv = _powFound < 3;
                    if (logv) Mark("scoring powered word '" + word + "'");
                    // If the estimate throws, val stays at long.MinValue and the word is still
                    // collected.
                    try { val = Estimate(_state, tcopy, scopy, sofar); }
                    catch (Exception) { }    // the real estimator failed on this set
                    if (logv) Mark("scored " + val + "; keeping it");
                    Collect(val, tcopy, scopy, sofar);
                    if (logv) Mark("kept");
                    _powFound++;
                }
                return;
            }
            int len = tiles.Count;
            // Stops at 25 tiles, or when the stretch position reaches the length limit, which is
            // doubled while lowercase words are tracked.
            if (len >= MaxLen || StretchPos(len) >= (_lowOn ? 2 * _maxWordLen : _maxWordLen)) return;
            List<TileSelection> nexts = null;
            // Moves are cached only for paths of at most 5 tiles. The key encodes the path by its
            // move indices, so words sharing a start reuse the game's answer.
            bool shallow = len <= PowMemoDepth;       // cheap to keep and useful when they repeat
            if (!shallow || !_powMoves.TryGetValue(key, out nexts))
            {
                bool logIt = _powAsks < 4;
                if (logIt) { _powAsks++; Mark("asking the game for moves after " + len + " tiles"); }
                try
                {
                    nexts = NextTiles(GridUtility.Singleton, _grid, tiles, _tsm, false, sels);
                }
                catch (Exception ex)
                {
                    nexts = null;
                    if (logIt) Mark("game error: " + ex.GetType().Name + " " + ex.Message);
                }
                if (logIt) Mark("got " + (nexts == null ? 0 : nexts.Count) + " moves");
                // A null result is cached as well, so a failed request is not repeated for the
                // same path.
                if (shallow) _powMoves[key] = nexts;
            }
            if (nexts == null) return;
            for (int m = 0; m < nexts.Count; m++)
            {
                TileSelection ns = nexts[m];
                Tile nt = ns == null ? null : ns.SelectedTile;
                int ny;
                // Skips tiles already on the path and tiles missing from _index.
                if (nt == null || tiles.Contains(nt) || !_index.TryGetValue(nt, out ny))
                    continue;
                // A tile that StretchDrop drops is added without using any letters of the word,
                // and the search continues at the same position j.
                if (StretchDrop(len, nt))
                {
                    tiles.Add(nt);
                    sels.Add(ns);
                    OnPush(len, nt);
                    OnPushOpt(len, nt, "");
                    PowMatch(word, j, tiles, sels, key * 64 + m + 1);
                    // Each recursion is undone right after it returns, so the buffers always hold
                    // exactly the current path.
                    tiles.RemoveAt(len);
                    sels.RemoveAt(len);
                    continue;
                }
                // Uses the option list for the tile's stretch position, capped at the last of the
                // 25 lists.
                List<string> L = _options[ny][Math.Min(StretchPos(len), 24)];
                if (L == null) continue;
                // An empty list takes any letter, so exactly one letter of the word is used.
                if (L.Count == 0)
                {
                    tiles.Add(nt);
                    sels.Add(ns);
                    OnPush(len, nt);
                    OnPushOpt(len, nt, word.Substring(j, 1));
                    PowMatch(word, j + 1, tiles, sels, key * 64 + m + 1);
                    tiles.RemoveAt(len);
                    sels.RemoveAt(len);
                    continue;
                }
                // Every matching option is tried as its own branch, since options of different
                // lengths can lead to different paths.
                for (int k = 0; k < L.Count; k++)
                {
                    string o = L[k];
                    if (o.Length == 0 || j + o.Length > word.Length
                        || string.CompareOrdinal(word, j, o, 0, o.Length) != 0) continue;
                    tiles.Add(nt);
                    sels.Add(ns);
                    OnPush(len, nt);
                    OnPushOpt(len, nt, o);
                    PowMatch(word, j + o.Length, tiles, sels, key * 64 + m + 1);
                    tiles.RemoveAt(len);
                    sels.RemoveAt(len);
                }
            }
        }

        // Under a word-length boss rule, the lowercase and the uppercase
        // tiles each have to fit the allowed length.
        private static bool CaseLengthsOk(List<Tile> tiles)
        {
            // The defaults 1 and 999 mean there is no length rule.
            if (_minWordLen <= 1 && _maxWordLen >= 999) return true;
            int lower = 0;
            int upper = 0;
            for (int i = 0; i < tiles.Count; i++)
            {
                // Tile i is not counted when the kept count after i tiles equals the count after
                // i+1, meaning it added no letter. The first tile always counts.
                if (_stretch > 0 && i > 0 && StretchKeptAt(i) == StretchKeptAt(i + 1)) continue;
                if (tiles[i].IsLowerCase) lower++; else upper++;
            }
            // A case with no tiles passes. With a minimum of 4, three lowercase tiles fail.
            if (lower > 0 && (lower < _minWordLen || lower > _maxWordLen)) return false;
            if (upper > 0 && (upper < _minWordLen || upper > _maxWordLen)) return false;
            return true;
        }

        // Whether a trail of `pathLen` tiles meets the boss word-length
        // rules; always true while lowercase words are tracked.
        public static bool SearchLengthOk(int pathLen, List<BossModifier> bosses)
        {
            // While lowercase words are tracked, length is checked elsewhere (CaseLengthsOk), so
            // this always passes.
            if (_lowOn) return true;
            return Vocabulary.IsWordLengthValid(StretchPos(pathLen), bosses);
        }

        private static int StretchKeptAt(int len)
        {
            // Lengths outside _kept map to themselves.
            return len < 0 || len >= _kept.Length ? len : _kept[len];
        }
    // --- Min/Max Word Length always applies -------------------------------

        private static void SetupWordLength()
        {
            // 1 and 999 mean no limit, and other code tests for these exact values.
            _minWordLen = 1;
            _maxWordLen = 999;
            try
            {
                for (int i = 0; i < _bosses.Count; i++)
                {
                    // If several bosses of the same type are present, the last one sets the limit.
                    if (_bosses[i] is MinWordLength) _minWordLen = _bosses[i].FloorAdjustedModification;
                    else if (_bosses[i] is MaxWordLength) _maxWordLen = _bosses[i].FloorAdjustedModification;
                }
            }
            catch (Exception) { }
            if (_minWordLen > 1 || _maxWordLen < 999)
                Log("boss rule: words must be "
                    + (_maxWordLen >= 999 ? ("at least " + _minWordLen)
                       : _minWordLen <= 1 ? ("at most " + _maxWordLen)
                       : (_minWordLen + " to " + _maxWordLen)) + " letters long.");
        }

        // --- bracket pairing --------------------------------------------------

        private static void SetupBrackets()
        {
            _brOn = false;
            // Depth 0 starts with an empty bracket stack.
            _brStack[0] = "";
            try
            {
                int n = _tiles.Count;
                int found = 0;
                _brk = new string[n][];
                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        // Only BracketUntracked tiles with at least one glyph are tracked. A tile
                        // that throws is skipped.
                        if (_tiles[i].GetGlyphType() != GlyphType.BracketUntracked) continue;
                        List<string> br = _tiles[i].GetBrackets();
                        if (br == null || br.Count == 0) continue;
                        string[] arr = new string[br.Count];
                        // Null glyphs become empty strings, which BrApply pushes as opens.
                        for (int j = 0; j < br.Count; j++) arr[j] = br[j] ?? "";
                        _brk[i] = arr;
                        found++;
                    }
                    catch (Exception) { }
                }
                _brOn = found > 0;
                if (_brOn)
                    Log(found + " bracket tiles; words only use them when every bracket is paired.");
            }
            catch (Exception e) { _brOn = false; Log("bracket tracking off (" + e.Message + ")."); }
        }

        private static string[] BracketsOf(Tile t)
        {
            int i;
            if (t == null || _brk == null || !_index.TryGetValue(t, out i) || i >= _brk.Length)
                return null;
            return _brk[i];
        }

        // Bracket stack after a tile is added; null when a close bracket
        // has no matching open one.
        private static string BrApply(string stack, string[] br)
        {
            // The stack is a string of open glyphs, each followed by BrSep.
            string s = stack ?? "";
            for (int k = 0; k < br.Length; k++)
            {
                string g = br[k];
                if (Brackets.IsCloseBracket(g))
                {
                    if (s.Length == 0) return null;
                    // Finds the separator just before the top entry. For "(\x01[\x01" and close
                    // "]", q is 1, the open is "[", and the stack becomes "(\x01".
                    int q = s.Length < 2 ? -1 : s.LastIndexOf(BrSep, s.Length - 2);
                    string open = s.Substring(q + 1, s.Length - q - 2);
                    if (open != Brackets.GetOpenFromClose(g)) return null;
                    s = s.Substring(0, q + 1);
                }
                else s += g + BrSep;
            }
            return s;
        }

        private static bool BracketsClosed(int len)
        {
            // With tracking off, or the depth out of range, brackets count as closed.
            if (!_brOn || len < 0 || len >= _brStack.Length) return true;
            string s = _brStack[len];
            return s == null || s.Length == 0;
        }

        // --- combined move filtering ------------------------------------------

        public static bool LowOk(int pos, Tile t)
        {
            // Rejects any move past the length limit, which is doubled while lowercase words are
            // tracked.
            if (StretchPos(pos) >= (_lowOn ? 2 * _maxWordLen : _maxWordLen)) return false;
            // The fair-share cut is checked only after the first tile, so a start always begins.
            if (pos >= 1 && FairStartOver()) return false;
            if (_brOn && pos >= 0 && pos <= MaxLen)
            {
                string[] br = BracketsOf(t);
                // Rejects a tile whose close bracket does not match the open bracket on top of the
                // stack.
                if (br != null && BrApply(_brStack[pos], br) == null) return false;
            }
            if (_ngOn && pos >= 0 && pos <= MaxLen)
            {
                float v = NumOf(t);
                // Numbers along a path must rise strictly. A tile with no number (NaN) is not
                // checked.
                if (!float.IsNaN(v) && !(v > _lastNum[pos])) return false;
            }
            if (_lenOn && pos >= 0 && pos < MaxLen)
            {
                int[] m = NumMaskOf(t);
                // Rejects the tile when the running length mask, the tile's mask at this position
                // and AtLeast(pos + 1) have no bit in common.
                if (m != null && (_lenMask[pos] & m[pos] & AtLeast(pos + 1)) == 0) return false;
            }
            if (!_lowOn || pos < 0 || pos > MaxLen) return true;
            // A tile that StretchDrop drops adds no letters, so the lowercase check does not apply
            // to it.
            if (StretchDrop(pos, t)) return true;
            string letters = LowLetters(t);
            if (letters == null) return true;
            // Only a dead end (-1) rejects. An unknown state (-2) passes.
            return LowNext(_low[pos], letters) != -1;
        }

        // Trie + bracket + numbers + lengths update after a tile is picked.
        // The depth-0 hook starts a new word-search share (see FairStartBegins).
        public static void OnPush(int depth, Tile t)
        {
            if (depth == 0) FairStartBegins(t);
            bool dropped = StretchPush(depth, t);
            // Each depth's state is derived from the one below it, so backtracking just overwrites
            // depth+1 on the next push.
            if (_brOn && depth >= 0 && depth + 1 < _brStack.Length)
            {
                string[] br = BracketsOf(t);
                string s = br != null ? BrApply(_brStack[depth], br) : _brStack[depth];
                // A bracket mismatch leaves the stack unchanged.
                _brStack[depth + 1] = s ?? _brStack[depth];
            }
            if (_lenOn && depth >= 0 && depth + 1 < _lenMask.Length)
            {
                int[] m = NumMaskOf(t);
                // A tile's options hold for the word's first 25 letters.
                _lenMask[depth + 1] = (m == null || depth >= MaxLen) ? _lenMask[depth]
                                                                 : (_lenMask[depth] & m[depth]);
            }
            if (_ngOn && depth >= 0 && depth + 1 < _lastNum.Length)
            {
                float v = NumOf(t);
                // A tile with no number carries the last number forward.
                _lastNum[depth + 1] = !float.IsNaN(v) ? v : _lastNum[depth];
            }
            if (!_lowOn || depth < 0 || depth + 1 >= _low.Length) return;
            // A dropped tile adds no letters; the trie state carries over.
            string letters = !dropped ? LowLetters(t) : null;
            _low[depth + 1] = letters != null ? LowNext(_low[depth], letters) : _low[depth];
        }

        private static bool LowWordOk(int len)
        {
            // Out-of-range lengths pass.
            if (len < 0 || len >= _low.Length) return true;
            int s = _low[len];
            if (s == 0 || s == -2) return true;          // no lowercase rule / unknown
            if (s < 0) return false;                      // dead end
            return s < _trieIsWord.Count && _trieIsWord[s];               // only a node that ends a word
        }

        // Multiplies up the player's Gold Star items once, in the turn setup.
        private static void SetupGoldStar(Player player)
        {
            // 0 means no Gold Star. It stays 0 if there are no items or the check fails.
            _goldMult = 0;
            try
            {
                List<Item> items = player.GetUnpackedItemsOfType(typeof(GoldStar), false);
                if (items == null || items.Count == 0) return;
                double m = 1;
                for (int i = 0; i < items.Count; i++)
                {
                    // Each item multiplies by 2 by default, or by its first upgradeable value,
                    // floored at 1. Items worth 2 and 3 give x6.
                    double per = 2;
                    try
                    {
                        Item it = items[i];
                        if (it.UpgradeableComponents != null && it.UpgradeableComponents.Count > 0)
                            per = it.UpgradeableComponents[0].VariableValue;
                    }
                    catch (Exception) { }
                    if (per < 1) per = 1;
                    m *= per;       // each item multiplies again
                }
                _goldMult = m;
                Log("Gold Star x" + m + ": words that start and end on the same zodiac sign are scored first.");
            }
            catch (Exception e)
            {
                Log("Gold Star check failed (" + e.Message + ").");
            }
        }

        // True when a trail's first and last tiles are the same zodiac sign.
        private static bool GoldStarWord(List<Tile> tiles)
        {
            try
            {
                // An empty or null trail is never a Gold Star word, and any exception gives false.
                if (tiles == null || tiles.Count == 0) return false;
                Tile a = tiles[0];
                Tile b = tiles[tiles.Count - 1];
                // Both ends must be zodiac tiles with the same Letter.
                if (a.GetGlyphType() != GlyphType.Zodiac || b.GetGlyphType() != GlyphType.Zodiac) return false;
                return a.Letter == b.Letter;
            }
            catch (Exception) { return false; }
        }
    }
}
