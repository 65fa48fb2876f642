/*
 * Keeps the solver's path search in line with the game's word, challenge and scoring rules. While
 * paths are collected, PathOk applies cheap length, bracket, duplicate and challenge filters, and
 * Collect stores each survivor with an estimate that may be filled in later. Once exact scoring
 * starts, Validate asks the game's own word check and ExactCore runs the game's scorer, restoring
 * the snapshot, selections and Unity's random state after every trial. Validation results and
 * exact scores are cached by the tile key from Key, and ResetCandidates must run before each new
 * search to replace those caches and reset the cursors and counters. An optional Harmony prefix
 * lets the game check the play just searched against a tiny trie, and SafeStep keeps any search
 * exception away from the game thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using Random = UnityEngine.Random;

namespace AutoSolver
{
    /// <summary>
    /// Makes the mod agree with the game's own word and score rules.
    /// </summary>
    public static partial class Compat
    {
        /// <summary>
        /// Reads which wire-related items the player owns, along with the Flashlight and
        /// Mischievous Imp multipliers. Estimate and GoldStarFirst both read these fields, so this
        /// must run before either of them.
        /// </summary>
        private static void SetupWireItems(Player player)
        {
            // The flag is cleared first, so the early return at the end leaves the wire boost off
            // when none of these items is owned.
            _wireItems = false;
            Type[] types = new Type[] {
                typeof(Saw), typeof(LightBulb), typeof(FuelPump), typeof(Electrician),
                typeof(DeadBattery), typeof(Flashlight), typeof(Rocket), typeof(Selfie),
                typeof(Zap), typeof(Megaphone), typeof(NutAndBolt), typeof(SafetyGoggles),
                typeof(StrongSignal), typeof(PowerOfFriendship), typeof(PowerOfLove),
                typeof(ElectricPlug)
            };
            List<string> seen = new List<string>();
            for (int i = 0; i < types.Length; i++)
            {
                // If the lookup for one type fails, that type is skipped and the remaining types
                // are still checked.
                try
                {
                    if (player.GetUnpackedItemsOfType(types[i], false).Count > 0) seen.Add(types[i].Name);
                }
                catch (Exception) { }
            }
            // This is read even when no wire item is owned, but Estimate applies the Flashlight
            // factor only to powered words, so it has an effect only when _wireItems is true.
            _flashMult = ItemMult(player, typeof(Flashlight));
            _impMult = ItemMult(player, typeof(MischievousImp));
            if (_impMult > 1.0) Log("Mischievous Imp x" + _impMult + ": words made only of cursed tiles are scored first.");
            if (seen.Count == 0) return;
            _wireItems = true;
            Log("wire items (" + string.Join(", ", seen.ToArray()) + "): powered wire words are scored first.");
        }

        /// <summary>
        /// The multiplier the owned items of this type give together: 2.0 per item with no
        /// upgradeable setting, otherwise the item's own setting (at least 1.0). 0.0 when the
        /// item isn't owned or can't be read.
        /// </summary>
        private static double ItemMult(Player player, Type type)
        {
            try
            {
                List<Item> items = player.GetUnpackedItemsOfType(type, false);
                if (items == null || items.Count == 0) return 0.0;
                // The factors multiply together. Two items with no upgradeable component give 2.0
                // × 2.0 = 4.0. Callers treat anything at or below 1.0, including the 0.0 failure
                // value, as "no boost".
                double factor = 1.0;
                for (int i = 0; i < items.Count; i++)
                {
                    Item it = items[i];
                    double mult = 2.0;
                    // Only the first upgradeable component's value is read.
                    if (it.UpgradeableComponents != null && it.UpgradeableComponents.Count > 0) mult = it.UpgradeableComponents[0].VariableValue;
                    // An item whose value is below 1.0, for example 0.5, is raised to 1.0, so it
                    // leaves the product unchanged rather than lowering it.
                    if (mult < 1.0) mult = 1.0;
                    factor *= mult;
                }
                return factor;
            }
            catch (Exception) { return 0.0; }
        }

        /// <summary>Every tile of this path is cursed.</summary>
        private static bool AllCursed(List<Tile> tiles)
        {
            try
            {
                // An empty path never counts as all-cursed, so the Imp boost never applies to it.
                if (tiles == null || tiles.Count == 0) return false;
                // Each tile is asked whether it is cursed with the whole path passed in as
                // context.
                for (int i = 0; i < tiles.Count; i++) if (!tiles[i].IsCursed(tiles)) return false;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>This path's letters can light its own tiles when switched on.</summary>
        private static bool LitWord(List<Tile> tiles)
        {
            try { return Wires.ContainsLITWires(tiles); }
            catch (Exception) { return false; }
        }

        /// <summary>This path includes wire tiles and is wired together.</summary>
        private static bool PoweredWord(List<Tile> tiles)
        {
            // Paths shorter than three tiles are never treated as powered, so neither
            // GoldStarFirst nor Estimate boosts them.
            try { return tiles != null && tiles.Count >= 3 && Wires.IsConnected(tiles, _grid); }
            catch (Exception) { return false; }
        }

        /// <summary>With items that multiply what they're placed on, put the words worth most first.</summary>
        private static void GoldStarFirst()
        {
            // There is nothing to reorder when no Gold Star, wire or Imp multiplier is active.
            if (_goldMult <= 1.0 && !_wireItems && _impMult <= 1.0) return;
            if (_order == null) return;
            List<int> first = new List<int>();
            List<int> rest = new List<int>();
            int goldN = 0, wireN = 0, impN = 0;
            // This is a stable partition: boosted and other words each keep their relative order.
            // For example, the order [4,1,7,2] with only 7 boosted becomes [7,4,1,2].
            for (int k = 0; k < _order.Length; k++)
            {
                int idx = _order[k];
                bool gold = _goldMult > 1.0 && GoldStarWord(_cTiles[idx]);
                bool wire = _wireItems && PoweredWord(_cTiles[idx]);
                bool imp = _impMult > 1.0 && AllCursed(_cTiles[idx]);
                if (gold) goldN++;
                if (wire) wireN++;
                if (imp) impN++;
                if (gold || wire || imp) first.Add(idx); else rest.Add(idx);
            }
            if (_goldMult > 1.0) Log(goldN > 0 ? goldN + " Gold Star words moved to the front of exact scoring." : "no Gold Star words on this grid.");
            if (_wireItems) Log(wireN > 0 ? wireN + " powered wire words moved to the front of exact scoring." : "no powered wire words on this grid.");
            if (_impMult > 1.0) Log(impN > 0 ? impN + " all-cursed words moved to the front of exact scoring." : "no all-cursed words on this grid.");
            // The order is left untouched when no word qualifies, and the log lines above still
            // report the zero counts.
            if (first.Count == 0) return;
            first.AddRange(rest);
            _order = first.ToArray();
        }

        /// <summary>
        /// Can the player spell these tiles, in this order? Before the exact phase this applies the
        /// enabled word-length, case and bracket rules, skips paths already seen, and checks the
        /// challenge and boss rules; once the exact phase has started it asks the game.
        /// </summary>
        public static bool PathOk(List<Tile> tiles)
        {
            // An empty or null path is never spellable.
            if (tiles == null || tiles.Count == 0) return false;
            // Once exact scoring has started, the cheap filters below are skipped and the game's
            // own check decides. Validate caches its answer by tile key.
            if (_phaseStarted) return Validate(tiles) != null;
            if (_lowOn && !LowWordOk(tiles.Count)) return false;
            if (_lowOn && !CaseLengthsOk(tiles)) return false;
            if (_brOn && !BracketsClosed(tiles.Count)) return false;
            // _lenMask is indexed by path length, and then the bit at that same length is tested.
            // For example, a 5-tile path passes only if bit 5 of _lenMask[5] is set. Lengths at or
            // beyond the mask's size are not filtered here.
            if (_lenOn && tiles.Count < _lenMask.Length && ((_lenMask[tiles.Count] >> tiles.Count) & 1) == 0) return false;
            // HashSet.Add returns false when the key is already present, so each distinct tile
            // sequence passes at most once per search. In consumable mode, duplicates are instead
            // handled in Collect, which keys on the tiles plus their plan.
            if (!_consMode && _seenPaths != null && !_seenPaths.Add(Key(tiles))) return false;
            return ChallengeAllows(tiles);
        }

        /// <summary>
        /// Asks the game which words the player would make from these tiles, in order. Returns the
        /// game's answer, or null if it doesn't spell a valid word. Words are cached by tiles.
        /// </summary>
        public static SubmittedWords Validate(List<Tile> tiles)
        {
            // _lastWhy is preset so that every return path leaves a reason string behind.
            _lastWhy = "rejected";
            if (tiles == null || tiles.Count == 0) return null;
            string key = Key(tiles);
            SubmittedWords v;
            // Rejections are cached as null, so a rejected path gets the cached null back instead
            // of being checked again.
            if (_validCache != null && _validCache.TryGetValue(key, out v))
            {
                if (v == null) _lastWhy = "rejected (same path as an earlier rejected word)";
                return v;
            }
            SubmittedWords r = null;
            List<string> cand = null;
            // The quick check runs only during exact scoring and outside the special modes. Its
            // candidate words come from _wordsFor for this key, or otherwise from _pendingWords.
            if (_tFastCheck && _phaseStarted && !_michaelFinal && !_hasHoneypot && !_lowOn)
                if ((_wordsFor != null && _wordsFor.TryGetValue(key, out cand)) || (cand = _pendingWords) != null)
                {
                    // FastValidate runs the game's own check against a trie holding only the
                    // candidate words, so a hit is still the game's ruling. Challenge rules are
                    // applied on top of it just below.
                    r = FastValidate(tiles, cand);
                    if (r != null)
                    {
                        _fastChecks++;
                        if (!ChallengeAllows(tiles)) { r = null; _lastWhy = "a challenge/boss rule blocks it"; }
                        if (_validCache != null) _validCache[key] = r;
                        return r;
                    }
                    _fastMisses++;
                    // In LOW MODE the check isn't the game's rule (it also accepts words of any other
                    // length), so a miss there is not "not a word" – ask the game.
                    if (!_lowOn)
                    {
                        _lastWhy = "the game's word check said it isn't a word";
                        if (_validCache != null) _validCache[key] = null;
                        return null;
                    }
                }
            try
            {
                // In this mode, r is set only for paths of 25 or more tiles that are all
                // wildcards. Every other path leaves r null and is rejected.
                if (_michaelFinal)
                {
                    // A path of 25 or more wildcards reads as a random 25-letter word.
                    bool multi = tiles.Count >= 25;
                    if (multi)
                    {
                        InventoryCache inv = new InventoryCache(tiles, _grid);
                        // The loop stops at the first tile that is not a wildcard. Each tile is
                        // asked with its index, the whole path, one shared InventoryCache and the
                        // grid.
                        for (int j = 0; j < tiles.Count && multi; j++)
                            if (!tiles[j].IsWildcard(j, tiles, inv, _grid)) multi = false;
                    }
                    if (multi)
                    {
                        r = new SubmittedWords();
                        // The word is drawn at random, so the cache write at the end keeps the
                        // first draw for this path and later calls return that same answer.
                        r.Words.Add(Vocabulary.GetRandomTwentyFiveLetterWord());
                        r.WordTiles.Add(new List<Tile>(tiles));
                    }
                }
                else if (_hasHoneypot) r = Vocabulary.GetConcatenatedValidWordsFromTiles(tiles, _bosses, _grid);
                else r = Vocabulary.GetValidUpperAndLowerCaseWordsFromTiles(tiles, _bosses, _grid, null);
            }
            catch (Exception e)
            {
                r = null;
                _lastWhy = "the game's word check threw " + e.GetType().Name + ": " + e.Message;
                _checkErrors++;
                // Only the first two errors are logged in full, but every error is counted and
                // cached as a rejection.
                if (_checkErrors <= 2)
                {
                    string st = e.StackTrace ?? "";
                    if (st.Length > 1200) st = st.Substring(0, 1200);
                    Log("the game's word check threw an error on '" + WordOf(tiles) + "': " + e.GetType().Name + ": " + e.Message + "\n" + st);
                }
                if (_validCache != null) _validCache[key] = null;
                return null;
            }
            // A word the game accepts can still be turned down by the challenge and boss rules,
            // and that rejection is cached like any other.
            if (r == null) _lastWhy = "the game's word check said it isn't a word";
            else if (!ChallengeAllows(tiles)) { r = null; _lastWhy = "a challenge/boss rule blocks it"; }
            if (_validCache != null) _validCache[key] = r;
            return r;
        }

        /// <summary>The game's validation against a tiny word list.</summary>
        private static SubmittedWords FastValidate(List<Tile> tiles, List<string> words)
        {
            // Temporarily swaps the vocabulary's per-length tries for a tiny set built from the
            // candidate words, then runs the game's usual check. The finally block puts the
            // original tries back even if the check throws.
            LanguageVocabulary lv = Vocabulary.ActiveLanguageVocabulary;
            if (lv == null || lv.TriesByLength == null) return null;
            Dictionary<int, WordTrie> was = lv.TriesByLength;
            Dictionary<int, WordTrie> tiny = new Dictionary<int, WordTrie>();
            // Each word is inserted as given, and again in lower case if that differs. For the
            // candidates ['Cat'], the tiny tries hold 'Cat' and 'cat' under length 3.
            for (int i = 0; i < words.Count; i++)
            {
                string w = words[i];
                if (string.IsNullOrEmpty(w)) continue;
                AddTiny(tiny, w);
                string lo = w.ToLowerInvariant();
                if (lo != w) AddTiny(tiny, lo);
            }
            // With no usable word there is nothing to check against, and the null return counts as
            // a miss in Validate.
            if (tiny.Count == 0) return null;
            SubmittedWords r = null;
            try
            {
                lv.TriesByLength = tiny;
                r = Vocabulary.GetValidUpperAndLowerCaseWordsFromTiles(tiles, _bosses, _grid, null);
            }
            catch (Exception) { r = null; }
            finally { lv.TriesByLength = was; }
            return r;
        }

        /// <summary>
        /// Tries are grouped by word length, matching the layout of TriesByLength. The first word
        /// of a given length creates the trie for that length.
        /// </summary>
        private static void AddTiny(Dictionary<int, WordTrie> tiny, string w)
        {
            WordTrie t;
            if (!tiny.TryGetValue(w.Length, out t)) { t = new WordTrie(); tiny[w.Length] = t; }
            t.Insert(w);
        }

        /// <summary>
        /// Arms the quick check for the next play: remembers these tiles, their letters and a small
        /// trie of the words they spell. Only done when the hook is installed, outside the special
        /// modes, and when all words share one length; otherwise no hint is armed.
        /// </summary>
        private static void SetPlayHint(List<Tile> tiles, List<string> words)
        {
            // Any earlier hint is dropped first, so every early return below leaves no hint armed.
            _hintTiles = null;
            _hintTrie = null;
            try
            {
                if (!_tFastCheck || !_hookOn || tiles == null || tiles.Count == 0 || words == null || words.Count == 0) return;
                if (_michaelFinal || _hasHoneypot) return;
                if (_lowOn) return;
                // length holds the first non-empty word's length, and any later word of another
                // length abandons the hint. For example, ['CAT','DOG'] arms a hint, but
                // ['CAT','CATS'] does not.
                int length = -1;
                WordTrie trie = new WordTrie();
                for (int i = 0; i < words.Count; i++)
                {
                    string w = words[i];
                    if (string.IsNullOrEmpty(w)) continue;
                    if (length < 0) length = w.Length;
                    else if (w.Length != length) return;
                    trie.Insert(w);
                    string lo = w.ToLowerInvariant();
                    if (lo != w) trie.Insert(lo);
                }
                if (length < 0) return;
                // Each tile's current letter text is stored so WordCheckPrefix can tell whether a
                // tile has changed since the hint was armed.
                string[] reps = new string[tiles.Count];
                for (int i = 0; i < tiles.Count; i++)
                {
                    // A null tile cancels the hint.
                    if (tiles[i] == null) return;
                    reps[i] = tiles[i].GetStringRepresentation(true);
                }
                _hintReps = reps;
                _hintTiles = new List<Tile>(tiles);
                _hintTrie = trie;
                // Unscaled time is used, so the game's time scale does not stretch or shrink the
                // 15-second window checked in WordCheckPrefix.
                _hintAt = UnityEngine.Time.unscaledTime;
            }
            catch (Exception) { _hintTiles = null; _hintTrie = null; }
        }

        /// <summary>
        /// Harmony prefix on the game's word check: hands it the small trie armed by SetPlayHint, but
        /// only when the tiles being checked are the ones the hint was made for (same tiles, same order,
        /// same letters). Otherwise it leaves <c>limitedTrie</c> alone and the game checks as usual.
        /// </summary>
        public static void WordCheckPrefix(List<Tile> tilesInWord, List<Tile> allSelectedTiles, ref WordTrie limitedTrie)
        {
            try
            {
                // A trie the game already passed in is never replaced, and without an armed hint
                // nothing changes.
                if (limitedTrie != null || _hintTrie == null || _hintTiles == null) return;
                // When no separate selection is passed, the word's own tiles stand in as the
                // selection.
                List<Tile> selected = allSelectedTiles ?? tilesInWord;
                if (selected == null || tilesInWord == null || selected.Count == 0 || selected.Count > _hintTiles.Count) return;
                // A partial selection is only trusted shortly after the hint was armed.
                bool whole = selected.Count == _hintTiles.Count;
                // A partial selection is accepted only within 15 unscaled seconds of SetPlayHint.
                if (!whole && UnityEngine.Time.unscaledTime - _hintAt > 15f) return;
                // A whole selection must also be a word that spans every hinted tile.
                if (whole && tilesInWord.Count != _hintTiles.Count) return;
                // The selection must be the hinted tiles, in order, still showing the same letters.
                for (int i = 0; i < selected.Count; i++)
                {
                    // The tiles must be the very same objects, not just tiles that look equal.
                    if (!ReferenceEquals(selected[i], _hintTiles[i])) return;
                    string rep = null;
                    try { rep = selected[i].GetStringRepresentation(true); }
                    catch (Exception) { return; }
                    if (rep != _hintReps[i]) return;
                }
                // Every tile of the word must be among the hinted tiles. The order is checked
                // above only for the selection.
                for (int i = 0; i < tilesInWord.Count; i++)
                    if (!_hintTiles.Contains(tilesInWord[i])) return;
                // Assigning through the ref parameter replaces the game's argument, so the game's
                // check then runs against the small trie.
                limitedTrie = _hintTrie;
            }
            catch (Exception) { /* fail closed: behave exactly as the game */ }
        }

        /// <summary>
        /// Installs the Harmony prefix on Vocabulary.IsWordContainedInList so the game's own check can
        /// be answered from a tiny word list for the play we've just searched. Tried at most once. If
        /// anything about it can't be set up (Harmony missing, method missing, signature changed), the
        /// quick check stays off and every play is checked by the game as usual.
        /// </summary>
        private static void InstallWordCheckHook()
        {
            // _hookTried is set before any work, so a failed setup is never retried.
            if (_hookTried) return;
            _hookTried = true;
            try
            {
                Type harmonyT = null, hmT = null;
                // Harmony's types are looked up by name across the loaded assemblies, so when
                // Harmony is absent the quick check simply stays off.
                Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    if (harmonyT == null) harmonyT = asms[i].GetType("HarmonyLib.Harmony");
                    if (hmT == null) hmT = asms[i].GetType("HarmonyLib.HarmonyMethod");
                }
                if (harmonyT == null || hmT == null) { Log("quick check for the played word is off (Harmony not found)."); return; }
                MethodInfo orig = typeof(Vocabulary).GetMethod("IsWordContainedInList", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                Type myT = MethodBase.GetCurrentMethod().DeclaringType;
                MethodInfo pre = myT.GetMethod("WordCheckPrefix", BindingFlags.Static | BindingFlags.Public);
                if (orig == null || pre == null) { Log("quick check for the played word is off (method not found)."); return; }
                ParameterInfo[] ps = orig.GetParameters();
                bool hasLimited = false;
                // Harmony binds the prefix's ref limitedTrie argument to a target parameter of the
                // same name, so the hook is installed only when the game's method has one.
                for (int i = 0; i < ps.Length; i++) if (ps[i].Name == "limitedTrie") hasLimited = true;
                if (!hasLimited) { Log("quick check for the played word is off (the game's check changed)."); return; }
                object inst = Activator.CreateInstance(harmonyT, new object[] { "ZalreVan.AutoSolver.QuickCheck" });
                object hm = Activator.CreateInstance(hmT, new object[] { pre });
                MethodInfo patch = null;
                MethodInfo[] hMethods = harmonyT.GetMethods();
                // The Patch overload is chosen by its first two parameter types. Any further
                // parameters are left null in args.
                for (int i = 0; i < hMethods.Length; i++)
                {
                    if (hMethods[i].Name != "Patch") continue;
                    ParameterInfo[] pp = hMethods[i].GetParameters();
                    if (pp.Length >= 2 && pp[0].ParameterType == typeof(MethodBase) && pp[1].ParameterType == hmT) { patch = hMethods[i]; break; }
                }
                if (patch == null) { Log("quick check for the played word is off (Harmony.Patch not found)."); return; }
                object[] args = new object[patch.GetParameters().Length];
                args[0] = orig; args[1] = hm;
                patch.Invoke(inst, args);
                // SetPlayHint checks _hookOn, so hints are armed only after patching has
                // succeeded.
                _hookOn = true;
            }
            catch (Exception e)
            {
                Log("quick check for the played word is off (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        /// <summary>
        /// The boss and daily-run rules that don't live inside word validation. A board must
        /// pass both this and Validate before it is kept or scored.
        /// </summary>
        private static bool ChallengeAllows(List<Tile> tiles)
        {
            try
            {
                // Without a player or run progress, the run challenges are skipped, but the boss
                // rule below still applies.
                RunProgress progress = (_player == null) ? null : _player.CurrentRunProgress;
                if (progress != null)
                {
                    // Up And Up: every word must use the middle tile of the grid.
                    if (progress.IsChallengeActive(typeof(UpAndUp)))
                    {
                        // Integer division picks the middle tile. A 5×5 grid gives (2,2), and a
                        // 4×4 grid also gives (2,2), one of its four centre tiles.
                        Vector2Int dims = _grid.GetDimensions();
                        Vector2Int middle = new Vector2Int(dims.x / 2, dims.y / 2);
                        bool usesMiddle = false;
                        for (int i = 0; i < tiles.Count; i++)
                            if (tiles[i].GetCoordinates() == middle) { usesMiddle = true; break; }
                        if (!usesMiddle) return false;
                    }
                    // Chromaphobia allows only basic tiles; Chromaphilia allows no basic tiles.
                    if (progress.IsChallengeActive(typeof(Chromaphobia)))
                        for (int i = 0; i < tiles.Count; i++) if (tiles[i].GetTileType() != TileType.BASIC) return false;
                    // Cursophobia: no cursed tiles.
                    if (progress.IsChallengeActive(typeof(Cursophobia)))
                        for (int i = 0; i < tiles.Count; i++) if (tiles[i].IsCursed(new List<Tile>())) return false;
                    if (progress.IsChallengeActive(typeof(Chromaphilia)))
                        for (int i = 0; i < tiles.Count; i++) if (tiles[i].GetTileType() == TileType.BASIC) return false;
                    // HumanBoyUnlock: every required tile on the grid must be used.
                    if (progress.IsChallengeActive(typeof(DLCHumanBoyUnlock)))
                    {
                        // Of the grid's available tiles, only those flagged IsRequiredTile have to
                        // appear in the path.
                        List<Tile> required = _grid.GetAvailableTiles();
                        for (int i = 0; i < required.Count; i++)
                            if (required[i].IsRequiredTile && !tiles.Contains(required[i])) return false;
                    }
                }
                // Cactus: a played word must include every one of the boss's currently active consumable tiles.
                for (int b = 0; b < _bosses.Count; b++)
                {
                    SandySaguaroBoss cactus = _bosses[b] as SandySaguaroBoss;
                    if (cactus == null || cactus.CurrentlyActiveConsumableTiles == null) continue;
                    List<Tile> active = cactus.CurrentlyActiveConsumableTiles;
                    for (int t = 0; t < active.Count; t++)
                    {
                        bool used = false;
                        // A path tile counts as using an active tile when IsCopy reports it as a
                        // copy of that tile, not only when it is the same object.
                        for (int u = 0; u < tiles.Count; u++) if (tiles[u].IsCopy(active[t])) { used = true; break; }
                        if (!used) return false;
                    }
                }
            }
            catch (Exception) { /* behave as before on any unexpected error */ }
            // Any exception above lands here, so a rule check that throws lets the path through.
            return true;
        }

        /// <summary>
        /// Builds the key used for caching and de-duplication. Each tile becomes its id from
        /// _index, or '?' if it is null, or otherwise 'c' plus its coordinates plus the object's
        /// identity hash, and each entry is followed by a comma. For example, ids 3, 12 and 4 give
        /// "3,12,4,", and the commas keep the sequence 1,23 distinct from 12,3.
        /// </summary>
        private static string Key(List<Tile> tiles)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(tiles.Count * 3);
            for (int i = 0; i < tiles.Count; i++)
            {
                int id;
                if (_index != null && _index.TryGetValue(tiles[i], out id)) sb.Append(id);
                else if (tiles[i] == null) sb.Append('?');
                else
                {
                    Vector2Int c = tiles[i].GetCoordinates();
                    sb.Append('c').Append(c.x).Append('_').Append(c.y).Append('_')
                      .Append(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(tiles[i]));
                }
                sb.Append(',');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The game's own score for this path.
        /// </summary>
        public static long ExactScore(object state, List<Tile> tiles,
            List<TileSelection> sels, List<string> words)
        {
            // The cache also holds Int64.MinValue for invalid paths, so a rejected path is not
            // scored again.
            string key = Key(tiles);
            long cached;
            if (_exactCache != null && _exactCache.TryGetValue(key, out cached)) return cached;
            // Once the exact scorer has used up its time budget, fall back to the estimate.
            if (_exactMs >= ExactBudgetMs) { _exactFallbacks++; return Estimate(state, tiles, sels, words); }
            long score = ExactCore(state, tiles, sels, words, out _);
            // Whatever ExactCore returns is cached, including the estimate it falls back to when
            // scoring fails. A budget fallback from the line above is not cached.
            if (_exactCache != null) _exactCache[key] = score;
            return score;
        }

        /// <summary>The game's score for this path. Invalid paths score Int64.MinValue.</summary>
        private static long ExactCore(object state, List<Tile> tiles,
            List<TileSelection> sels, List<string> words,
            out bool valid)
        {
            // _wsw times the whole call for the per-step breakdown in _lastValMs, _lastCalcMs and
            // _lastRestMs. _sw covers only the scoring after validation and feeds the budget total
            // _exactMs.
            valid = false;
            _wsw.Reset(); _wsw.Start();
            SubmittedWords submitted = Validate(tiles);
            _lastValMs = _wsw.ElapsedMilliseconds; _lastCalcMs = 0; _lastRestMs = 0;
            if (submitted == null) return long.MinValue;
            valid = true;
            _sw.Reset(); _sw.Start();
            // Unity's random state is saved here and restored after scoring, so random draws made
            // during a trial score do not shift the game's own later draws.
            Random.State rng = Random.state;
            bool changed = false;
            try
            {
                // The snapshot is taken on the first exact score, while _snapTaken is still false,
                // before any Cable Car upgrade below touches the items.
                if (!_snapTaken) { TakeSnapshot(); _snapTaken = true; }
                List<Item> items = new List<Item>();
                // Items scattered on this path's tiles come first in the list, followed by all of
                // the player's items.
                for (int j = 0; j < tiles.Count; j++)
                    if (tiles[j].GetGlyphType() == GlyphType.SCATTER && tiles[j].ScatteredItem != null)
                        items.Add(tiles[j].ScatteredItem);
                items.AddRange(_player.GetAllItems(false));
                // Cable Car: each one upgrades the stickers scattered on this path's tiles before scoring.
                int cable = 0;
                try { cable = _player.GetUnpackedItemsOfType(typeof(CableCar), false).Count; }
                catch (Exception) { }
                // Each Cable Car upgrades every sticker on the path once, so two Cable Cars
                // upgrade each sticker twice before the scorer runs.
                for (int c = 0; c < cable; c++)
                    for (int t = 0; t < tiles.Count; t++)
                    {
                        Item it = (tiles[t].GetGlyphType() == GlyphType.SCATTER) ? tiles[t].ScatteredItem : null;
                        if (it != null && it.IsSticker() && it.UpgradeableComponents != null && it.UpgradeableComponents.Count > 0)
                            it.UpgradeableComponents[0].Upgrade();
                    }
                // A new list is built, so the caller's sels list is not the one passed on to
                // CaptureSelections and the scorer.
                List<TileSelection> s = (sels == null) ? new List<TileSelection>() : new List<TileSelection>(sels);
                CaptureSelections(s);
                List<string> wordStrings = submitted.GetAllSubmittedWords();
                long t1 = _wsw.ElapsedMilliseconds;
                List<ScoreCalcVizInfo> info = ScoreCalculation.CalculateOverallScore(
                    s, wordStrings, items, _prev, _bosses, _grid, _gridNumber, submitted);
                ScorePacket p = ScoreCalculation.GetScoreFromScoreCalcInfo(info);
                long t2 = _wsw.ElapsedMilliseconds; _lastCalcMs = t2 - t1;
                // The snapshot, selections and random state are restored before any return below,
                // so the result is read only after the game is put back.
                RestoreSnapshot();
                RestoreSelections();
                Random.state = rng;
                // changed records that the restores have already run, so the catch block does not
                // run them a second time.
                changed = true;
                _lastRestMs = _wsw.ElapsedMilliseconds - t2;
                _exactCount++;
                if (p == null) return Estimate(state, tiles, sels, words); // scorer gave no answer
                // An infinite score maps to the extremes: positive infinity becomes
                // Int64.MaxValue, and negative infinity becomes MinValue + 1, which still ranks
                // above the invalid marker MinValue.
                if (p.IsInfinite) return p.IsNegative ? long.MinValue + 1 : long.MaxValue;
                return p.Score;
            }
            catch (Exception e)
            {
                if (!_loggedScoreError) { _loggedScoreError = true; Log("exact score failed (" + e.GetType().Name + ": " + e.Message + "), using the estimate."); }
                _exactFallbacks++;
                // If the failure came before the restores, they are run here. An error inside them
                // is ignored, and the random state is put back regardless.
                if (!changed) { try { RestoreSnapshot(); RestoreSelections(); } catch (Exception) { } Random.state = rng; }
                return Estimate(state, tiles, sels, words);
            }
            finally
            {
                // The finally block adds the scoring time to _exactMs on every path, failures
                // included, and ExactScore compares that total with ExactBudgetMs.
                _sw.Stop();
                _exactMs += _sw.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Logs the exact-scoring summary unless the phase is already marked done.
        /// </summary>
        public static void ReportExact()
        {
            if (_phaseDone) return;
            Log("scored " + _exactCount + " shortlisted words with the game's own scorer in " + _exactMs + "ms"
                + (_exactFallbacks > 0 ? " (" + _exactFallbacks + " used the estimate)" : "") + ".");
        }

        /// <summary>
        /// The game's own FastScore, raised by the Gold Star, powered-wire, Flashlight and
        /// Mischievous Imp multipliers where they apply. Used whenever the exact scorer is unavailable.
        /// </summary>
        private static long Estimate(object state, List<Tile> tiles,
            List<TileSelection> sels, List<string> words)
        {
            try
            {
                // FastScore is found by reflection on the state's type only once, and the cached
                // method is reused for later states.
                if (_fastScore == null) _fastScore = state.GetType().GetMethod("FastScore",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object r = _fastScore.Invoke(state, new object[] { tiles, sels, words });
                // The unboxing cast needs FastScore to return a long. Any failure in the lookup,
                // the call or the cast falls through to the catch and gives 0.
                long est = (long)r;
                // The Gold Star multiplier applies to any estimate. The other multipliers below
                // apply only to positive ones.
                if (_goldMult > 1.0 && GoldStarWord(tiles)) est = (long)(est * _goldMult);
                if (est > 0)
                {
                    bool powered = _wireItems && PoweredWord(tiles);
                    // For example, a powered estimate of 100 becomes 300. If the path is also lit
                    // and _flashMult is 2.0, it becomes 600, and if it is all-cursed with _impMult
                    // 2.0, it reaches 1200.
                    if (powered) est *= 3;
                    if (powered && _flashMult > 1.0 && LitWord(tiles)) est = (long)(est * _flashMult);
                    if (_impMult > 1.0 && AllCursed(tiles)) est = (long)(est * _impMult);
                }
                return est;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// One step of the search under the game's thread. Any mod exception is caught
        /// here so it can NEVER be rethrown through a game thread.
        /// The search reports its result to the game itself; nothing is rethrown.
        /// </summary>
        public static bool SafeStep(object state, int budgetMs)
        {
            // Once the search has thrown for this same state, every later step goes straight to
            // exact scoring of the remaining queue.
            if (_searchFailed && ReferenceEquals(_searchFailedFor, state))
            {
                // The search died but the next step must not: finish the remaining ranked queue
                // with the exact scorer, one step at a time.
                try { return StepExact(state, budgetMs); }
                catch (Exception e) { LogFailure("scoring", e); return true; }
            }
            try
            {
                // Solver.StepSearch is found by reflection once and kept in _stepMi, and its bool
                // result is returned as this step's answer.
                if (_stepMi == null) _stepMi = typeof(Compat).Assembly.GetType("AutoSolver.Solver")
                    .GetMethod("StepSearch", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // An exception thrown inside the invoked method arrives wrapped in a
                // TargetInvocationException, and LogFailure unwraps it.
                return (bool)_stepMi.Invoke(null, new object[] { state, budgetMs });
            }
            catch (Exception e)
            {
                LogFailure("search", e);
                // Never base a submission on a broken search.
                _searchFailed = true;
                // The failure is tied to this state object, so a different search state goes back
                // to running the search.
                _searchFailedFor = state;
                return false;
            }
        }

        private static void LogFailure(string what, Exception e)
        {
            // Walks down to the innermost exception, so reflection wrappers do not hide the real
            // cause. Its stack trace is cut to 600 characters and joined onto one line.
            Exception inner = e;
            while (inner.InnerException != null) inner = inner.InnerException;
            string st = inner.StackTrace ?? "";
            if (st.Length > 600) st = st.Substring(0, 600);
            Log(what + " step failed (" + inner.GetType().Name + ": " + inner.Message
                + "); continuing with the words found so far. Where: " + st.Replace("\n", " | "));
        }

        private static int SpecialTiles(List<Tile> tiles)
        {
            // Counts the tiles whose glyph is neither WILDCARD nor BLANK. A tile whose glyph
            // cannot be read is not counted.
            int n = 0;
            for (int i = 0; i < tiles.Count; i++)
            {
                try
                {
                    GlyphType g = tiles[i].GetGlyphType();
                    if (g != GlyphType.WILDCARD && g != GlyphType.BLANK) n++;
                }
                catch (Exception) { }
            }
            return n;
        }

        private static void ResetCandidates()
        {
            // Clears the candidate lists, ranking and queue cursors, best-plan tracking, timing
            // counters and failure flags, and replaces the score and path caches with new
            // instances. This must run before a new search, because PathOk, Collect and ExactScore
            // all read these.
            _cTiles.Clear(); _cSels.Clear(); _cWords.Clear(); _cEst.Clear();
            _cPlan.Clear();
            _cHasEst.Clear(); _backfill = 0; _ranking = false; _rankDone = false; _rankNext = 0; _rankTotal = 0; _rankMs = 0; _orderChecked = false;
            _subQueue = null; _subNext = 0; _subDone = false; _subMs = 0; _subTried = 0;
            _searchFailed = false; _searchFailedFor = null;
            _bestPlanIdx = -1; _bestPlanRank = long.MinValue; _bestPlanTiles = null; _bestPlanPlan = null; _bestPlanWord = null;
            _order = null;
            _next = 0; _phaseStarted = false; _phaseDone = false; _phaseCapped = false; // reset for a new exact phase
            _powDone = false; _powJobs = null;
            _phaseMs = 0; _phaseScored = 0; _phaseInvalid = 0; _pruned = 0;
            _skippedSlow = 0; _slowWords = 0; _slowSpentMs = 0;
            _sumValMs = 0; _sumCalcMs = 0; _sumRestMs = 0; _paceUntil = 0;
            _fastChecks = 0; _fastMisses = 0;
            _slowHadSpecial = false; _slowHadPlain = false; _slowCapped = false;
            _exactCache = new Dictionary<string, long>();
            _seenPaths = new HashSet<string>();
            _bestIdx.Clear(); _bestRank.Clear(); _poweredScored = 0; _bestPoweredIdx = -1; _bestPoweredRank = 0; _bestPoweredScore = 0;
            // The Two Wrongs challenge is read once here, so the sign used for estimates stays
            // fixed for the whole search.
            _twoWrongs = ActiveChallenge(typeof(TwoWrongs)) != null;
        }
        public static long DeferEstimate(object state, List<Tile> tiles,
            List<TileSelection> sels, List<string> words)
        {
            // The state is kept so BackfillEstimates can call Estimate later without being passed
            // a state.
            _state = state;
            // Until enough candidates are collected the estimate is deferred; it is filled in
            // later by BackfillEstimates.
            if (_cTiles.Count < InlineEstimateFrom) return long.MinValue;
            // Past that point, fill in a few deferred estimates per call, in a fixed order,
            // then estimate this path directly.
            BackfillEstimates(2);
            return Estimate(state, tiles, sels, words);
        }

        /// <summary>
        /// Computes the deferred cheap estimates forward from the start of the queue, for at most
        /// <paramref name="count"/> entries that still lack one. The cursor only moves forward, so
        /// every caller produces the same values whatever the sequence of calls.
        /// </summary>
        private static void BackfillEstimates(int count)
        {
            // Entries that already have an estimate are stepped over without using up count. For
            // example, with count 2 and flags [true,false,true,false] from the cursor, entries 1
            // and 3 get estimates and the cursor ends at 4.
            while (count > 0 && _backfill < _cTiles.Count)
            {
                if (!_cHasEst[_backfill])
                {
                    long est = Estimate(_state, _cTiles[_backfill], _cSels[_backfill], _cWords[_backfill]);
                    // Under Two Wrongs the estimate is negated, so the highest-first sort puts the
                    // lowest real estimates first.
                    _cEst[_backfill] = _twoWrongs ? -est : est;
                    _cHasEst[_backfill] = true;
                    count--;
                }
                _backfill++;
            }
        }

        public static long Collect(long estimate, List<Tile> tiles,
            List<TileSelection> sels, List<string> words)
        {
            try
            {
                // Returns the estimate it was given on every path, including rejections and caught
                // exceptions.
                int[] plan = null;
                if (_consMode)
                {
                    // Plan which consumable tiles this path spends, from its first word.
                    string first = (words != null && words.Count > 0) ? words[0] : "";
                    // A null plan means the path cannot spend consumables as required, so it is
                    // not collected.
                    plan = PlanConsumables(tiles, first);
                    if (plan == null) return estimate;
                    // The same tiles under a different plan count as a different candidate.
                    string key = Key(tiles) + PlanSig(plan);
                    // In consumable mode this set does the de-duplication that PathOk skips, keyed
                    // on tiles plus plan.
                    if (!_seenPaths.Add(key)) return estimate;
                    if (PlanCount(plan) == 0) plan = null; // no consumables spent
                }
                _cTiles.Add(tiles); _cSels.Add(sels); _cWords.Add(words);
                _cPlan.Add(plan);
                // Without an estimate here, one is filled in later by BackfillEstimates.
                bool has = estimate != long.MinValue;
                _cHasEst.Add(has);
                // Stored estimates take the same Two Wrongs sign as in BackfillEstimates. A
                // missing estimate is held as 0, with its flag false, until it is backfilled.
                _cEst.Add(has ? (_twoWrongs ? -estimate : estimate) : 0);
                // Amortized pruning: keep the list from growing huge on boards with very
                // many legal words, so memory and per-path cost stay bounded.
                if (_cTiles.Count >= MaxCollect() * 2) { BackfillEstimates(int.MaxValue); Prune(MaxCollect()); }
            }
            catch (Exception) { }
            return estimate;
        }

        // Highest estimate first; entries holding Int64.MinValue go last.
        private static int[] SortedByEstimate()
        {
            // Sorting the negated keys in ascending order gives the highest estimate first. For
            // example, estimates [5, MinValue, 9] give keys [-5, MaxValue, -9] and the order
            // [2,0,1]. Array.Sort is not stable, so equal estimates may come out in any order.
            int n = _cEst.Count;
            long[] key = new long[n]; int[] idx = new int[n];
            for (int i = 0; i < n; i++) { key[i] = (_cEst[i] != long.MinValue) ? -_cEst[i] : long.MaxValue; idx[i] = i; }
            Array.Sort(key, idx);
            return idx;
        }
        private static int[] SortedByLength()
        {
            // Uses the same negated-key sort on tile count, and paths of equal length have no
            // fixed order among themselves.
            int n = _cTiles.Count;
            int[] key = new int[n]; int[] idx = new int[n];
            for (int i = 0; i < n; i++) { key[i] = -_cTiles[i].Count; idx[i] = i; }
            Array.Sort(key, idx); // longest path first
            return idx;
        }
    }
}
