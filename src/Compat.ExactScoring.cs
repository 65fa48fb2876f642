/*
 * Runs the exact-scoring phase of the word search a slice at a time, each call getting a
 * millisecond budget and returning false until the phase is finished. StepExact wraps
 * StepExactCore, which first finishes the powered-word pass, then prunes and orders the candidates
 * once, then scores them in that order through ExactPlan, the game's own check and scorer, while
 * keeping the best ranks in a top-25 list. If the pass looks set to overrun its cap, StepRanking
 * re-sorts the rest by estimate. When scoring ends, the consumable substitution pass runs and
 * InjectBest writes the winners into the state's Top list. All methods share static state: the
 * parallel candidate lists (_cTiles, _cSels, _cWords, _cEst, _cPlan, _cHasEst), the _order
 * permutation with its _next cursor, and the consumable tables that BuildConsumables fills for
 * PlanRec and the search hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace AutoSolver
{
    public static partial class Compat
    {
        /// <summary>
        /// Resumable across calls. It estimates every still-unscored candidate in _order from _next
        /// on until the budget runs out, then sorts that tail by estimate, highest first. It
        /// returns true only once the sort is done. StepExactCore does not advance _next while
        /// _ranking is set, so every resumed call walks the same tail.
        /// </summary>
        static bool StepRanking(int budgetMs)
        {
            _slice.Reset(); _slice.Start();
            int total = _order.Length - _next;
            // The tail size is fixed on the first call; later calls continue from _rankNext
            // without resetting it.
            if (!_ranking) { _ranking = true; _rankNext = 0; _rankTotal = total; }
            while (_rankNext < _rankTotal && _slice.ElapsedMilliseconds < budgetMs)
            {
                int i = _order[_next + _rankNext++];
                // Candidates that already have an estimate keep their stored value, which the sort
                // below still uses.
                if (_cHasEst[i]) continue;
                long v = Estimate(_state, _cTiles[i], _cSels[i], _cWords[i]);
                // With _twoWrongs set, the estimate is negated, so the descending sort puts the
                // lowest real estimates first.
                _cEst[i] = _twoWrongs ? -v : v;
                _cHasEst[i] = true;
            }
            _slice.Stop(); _rankMs += _slice.ElapsedMilliseconds;
            if (_rankNext < _rankTotal) return false;

            int todo = _order.Length - _next;
            long[] keys = new long[todo];
            int[] idx = new int[todo];
            // Keys are negated because Array.Sort orders ascending and moves idx along with keys:
            // estimates 10, 30, 20 give keys -10, -30, -20, sorted to -30, -20, -10, so the order
            // becomes 30, 20, 10.
            for (int k = 0; k < todo; k++) { int i = _order[_next + k]; keys[k] = -_cEst[i]; idx[k] = i; }
            Array.Sort(keys, idx);
            for (int k = 0; k < todo; k++) _order[_next + k] = idx[k];
            _ranking = false; _rankDone = true;
            Log("exact scoring would pass its cap, so the remaining " + todo + " words were ranked by estimate first (" + _rankMs + "ms).");
            return true;
        }

        /// <summary>
        /// Keeps only the first keep candidates in SortedByEstimate order and rebuilds all six
        /// parallel lists together, so a candidate index still means the same word in every list.
        /// Candidate indices change here, so _order and the best list must be built after this
        /// call, as StepExactCore does.
        /// </summary>
        static void Prune(int keep)
        {
            int[] est = SortedByEstimate();
            int n = Math.Min(keep, est.Length);
            var tiles = new List<List<Tile>>(n); var sels = new List<List<TileSelection>>(n);
            var words = new List<List<string>>(n); var ests = new List<long>(n);
            var plans = new List<int[]>(n); var has = new List<bool>(n);
            for (int k = 0; k < n; k++)
            {
                int i = est[k];
                tiles.Add(_cTiles[i]); sels.Add(_cSels[i]); words.Add(_cWords[i]); ests.Add(_cEst[i]);
                plans.Add(_cPlan[i]); has.Add(_cHasEst[i]);
            }
            // _pruned counts the dropped candidates so the log can still report the full number
            // found.
            _pruned += _cTiles.Count - n;
            _cTiles = tiles; _cSels = sels; _cWords = words; _cEst = ests; _cPlan = plans; _cHasEst = has;
            _backfill = 0;
        }

        /// <summary>
        /// Public per-frame entry. Any exception from the core is logged, and the phase is closed
        /// so the caller stops stepping. Returning true means the result has been handed over.
        /// </summary>
        public static bool StepExact(object state, int budgetMs)
        {
            try { return StepExactCore(state, budgetMs); }
            catch (Exception e)
            {
                LogFailure("scoring", e);
                if (!_phaseDone)
                {
                    // Clearing _snapTaken makes any later scoring take a fresh snapshot instead of
                    // repairing from a stale one.
                    _phaseDone = true; _snapTaken = false;
                    // InjectBest returns at once when nothing has been scored, which leaves the
                    // game's own list in place.
                    try { InjectBest(state); } catch (Exception) { } // let the game use its normal list
                }
                return true; // hand over
            }
        }

        static bool StepExactCore(object state, int budgetMs)
        {
            // Once the phase is done, further calls cost nothing and keep reporting completion.
            if (_phaseDone) return true;

            // The powered-word pass goes first.
            if (!_powDone && !_phaseStarted)
            {
                // The first state seen is kept because StepRanking passes _state to Estimate.
                if (_state == null) _state = state;
                bool poweredDone;
                // The powered pass gets at least 4ms per call, even when the caller's budget is
                // smaller.
                try { poweredDone = StepPowered(Math.Max(4, budgetMs)); }
                catch (Exception e) { LogFailure("powered-word search", e); poweredDone = true; _powDone = true; }
                // Scoring waits until the powered pass has finished, because its candidates feed
                // the lists ordered below.
                if (!poweredDone) return false;
            }

            _slice.Reset(); _slice.Start();
            try
            {
                // One-time setup for the scoring pass: cap the list, choose the order, and index
                // word lists by tile path.
                if (!_phaseStarted)
                {
                    _phaseStarted = true;
                    // Pruning needs an estimate for every candidate, so all missing estimates are
                    // filled in first with no limit.
                    if (_cTiles.Count > MaxCollect())
                    {
                        BackfillEstimates(int.MaxValue);
                        Prune(MaxCollect());
                    }
                    bool allEst = true;
                    for (int i = 0; i < _cHasEst.Count && allEst; i++) if (!_cHasEst[i]) allEst = false;
                    // Estimate order is used only when every candidate has an estimate; otherwise
                    // candidates are taken by length.
                    _order = (allEst && _cTiles.Count > 0) ? SortedByEstimate() : SortedByLength();
                    GoldStarFirst();
                    // Maps each tile-path key to the first non-empty word list seen for it; later
                    // duplicates of the same path do not overwrite it.
                    _wordsFor = new Dictionary<string, List<string>>();
                    for (int i = 0; i < _cTiles.Count; i++)
                    {
                        if (_cWords[i] == null || _cWords[i].Count == 0) continue;
                        string key = Key(_cTiles[i]);
                        if (!_wordsFor.ContainsKey(key)) _wordsFor[key] = _cWords[i];
                    }
                    // _rankDone is true when the order already comes from estimates, so the
                    // mid-pass re-rank check is skipped.
                    _rankDone = allEst; _next = 0;
                    if (_startCut) { _startsCut++; _startCut = false; }
                    if (_startsCut > 0) Log("the search shared its time across " + _startsBegun + " starting tiles; " + _startsCut + " were cut short to give every tile a turn.");
                    Log("search found " + (_cTiles.Count + _pruned) + " playable words"
                        + (_pruned > 0 ? " (kept the best " + _cTiles.Count + " estimates)" : "")
                        + "; scoring them with the game's own scorer...");
                }
                // Per-call budget never drops below 4ms, so every call makes some progress.
                if (budgetMs < 4) budgetMs = 4;

                if (_ranking)
                {
                    // Finishes a re-rank started by the order check before any more scoring; the
                    // slice is then restarted so ranking time does not eat the scoring budget.
                    if (!StepRanking(budgetMs)) return false;
                    _slice.Reset(); _slice.Start();
                }

                // After a slow word, when pacing is enabled, whole calls are skipped until
                // _paceUntil so the frame rate can recover; the little time spent still counts
                // toward the phase.
                if (_paceUntil > 0f && Time.unscaledTime < _paceUntil)
                { _slice.Stop(); _phaseMs += _slice.ElapsedMilliseconds; return false; }

                // A snapshot that no longer matches the game state is dropped, and ExactPlan takes
                // a new one before the next score.
                if (!SnapshotStillCurrent()) _snapTaken = false;

                while (_next < _order.Length)
                {
                    // Order check: after a sample, if this pass is on track to run past its cap,
                    // rank what is left by estimate (fast) and carry on, so the likeliest winners
                    // are scored before the time runs out.
                    if (!_rankDone && !_orderChecked && _phaseScored + _phaseInvalid >= 60)
                    {
                        // This check runs at most once, after 60 words have been tried, scored or
                        // rejected.
                        _orderChecked = true;
                        long now = _phaseMs + _slice.ElapsedMilliseconds;
                        // Average milliseconds per tried word, projected over the words left. For
                        // example, 60 words in 120ms is 2ms each; with 3000 left that projects
                        // 6000ms more, and if 120 + 6000 exceeds 90% of the cap, the rest is
                        // re-ranked.
                        double usPer = (double)now / Math.Max(1, _phaseScored + _phaseInvalid);
                        double proj = usPer * (_order.Length - _next);
                        if (now + proj > ExactPhaseCapMs() * 0.9)
                        {
                            // Time so far is added to _phaseMs before StepRanking resets the
                            // shared stopwatch. The ranking gets what is left of this call's
                            // budget, and the next call resumes it through the _ranking branch.
                            _slice.Stop(); _phaseMs += _slice.ElapsedMilliseconds;
                            StepRanking(Math.Max(1, budgetMs - (int)_slice.ElapsedMilliseconds));
                            return false;
                        }
                    }
                    // The per-call budget only pauses scoring; the phase cap below ends it, and
                    // the unscored rest is reported in the summary.
                    if (_slice.ElapsedMilliseconds >= budgetMs) break;
                    if (_phaseMs + _slice.ElapsedMilliseconds >= ExactPhaseCapMs()) { _phaseCapped = true; break; }
                    int idx = _order[_next++];

                    // A score is remembered per (word, which tiles were replaced), never per
                    // selection, so every other route to it scored exactly the same thing.
                    int[] plan = _cPlan[idx];
                    string skey = Key(_cTiles[idx]) + PlanSig(plan);
                    // A cached key is skipped without reaching AddBest, so only the first route
                    // scored for a word and plan can enter the best list.
                    if (_exactCache != null && _exactCache.ContainsKey(skey)) continue;

                    // Once slow words have used up their time budget, slow words of a kind that
                    // is no longer worth trying are skipped.
                    int sp = _tSkipFreeze ? SpecialTiles(_cTiles[idx]) : 0;
                    // Once slow words have used their budget: if any slow word had no special
                    // tiles, the whole pass stops; if only special-tile words were slow,
                    // candidates with special tiles are skipped and the rest are still scored.
                    if (_tSkipFreeze && _slowSpentMs >= _tFreezeBudgetMs && _phaseScored > 0)
                    {
                        if (sp > 0 && _slowHadSpecial && !_slowHadPlain) { _skippedSlow++; continue; }
                        if (_slowHadPlain) { _phaseCapped = true; _slowCapped = true; break; }
                    }

                    bool valid;
                    List<TileSelection> playedSels;
                    string scoredWord;
                    long t0 = _slice.ElapsedMilliseconds;
                    long score = ExactPlan(state, _cTiles[idx], _cSels[idx], _cWords[idx], plan, out valid, out playedSels, out scoredWord);
                    // Cost is the wall time of this one ExactPlan call, read from the shared
                    // stopwatch.
                    long cost = _slice.ElapsedMilliseconds - t0;
                    if (cost > _tFreezeMs)
                    {
                        _slowSpentMs += cost; _slowWords++;
                        // The timing parts come from fields the last ExactPlan and its helpers
                        // left behind; the word check counts whichever of the two check timings is
                        // larger.
                        _sumValMs += Math.Max(_lastPlanValMs, _lastValMs); _sumCalcMs += _lastCalcMs; _sumRestMs += _lastRestMs;
                        if (_slowWords <= 3) Log("slow word '" + WordOf(_cTiles[idx]) + "' (" + cost + "ms): click replay " + _lastReplayMs + "ms, game's word check " + Math.Max(_lastPlanValMs, _lastValMs) + "ms, game's scorer " + _lastCalcMs + "ms, putting things back " + _lastRestMs + "ms.");
                        // The pause follows the word's cost and is capped at 0.12s: a 50ms word
                        // pauses 0.05s, and a 300ms word pauses 0.12s.
                        if (_tPace) _paceUntil = Time.unscaledTime + Math.Min(0.12f, cost / 1000f);
                        // This split into slow special and slow plain words is what the freeze
                        // rule above acts on.
                        if (sp > 0) _slowHadSpecial = true; else _slowHadPlain = true;
                        if (_slowWords == 1) Log("one word took " + cost + "ms to score with the game's own scorer" + (sp > 0 ? " (it has " + sp + " number/symbol/hypercurse tile(s), which the game tries every letter for)" : "") + "; slow words get " + (_tFreezeBudgetMs / 1000.0).ToString("0.#") + "s in total, best guesses first, then that kind is skipped.");
                    }
                    // Rejections are cached too, as long.MinValue, so a rejected word and plan
                    // pair is never checked again.
                    if (_exactCache != null) _exactCache[skey] = score;
                    if (!valid)
                    {
                        _phaseInvalid++;
                        if (_phaseInvalid <= 4) Log("rejected example " + _phaseInvalid + ": " + Describe(_cTiles[idx]) + " -> " + (_lastWhy ?? "rejected"));
                        continue;
                    }
                    _phaseScored++;
                    // Rank is the score, or with _twoWrongs its negation. long.MinValue, the
                    // rejection value, maps to long.MaxValue because negating it would overflow
                    // back to long.MinValue.
                    long rank = _twoWrongs ? (score == long.MinValue ? long.MaxValue : -score) : score;
                    // Powered words (ones the power source / wire path can fire) are tracked as
                    // their own champion for the summary below.
                    if (_gridHasWire && PoweredWord(_cTiles[idx]))
                    {
                        _poweredScored++;
                        if (_bestPoweredIdx < 0 || rank > _bestPoweredRank) { _bestPoweredIdx = idx; _bestPoweredRank = rank; _bestPoweredScore = score; }
                    }
                    // Words without a plan go straight to the top list; planned words go through
                    // ConsiderPlan instead.
                    if (plan == null)
                    {
                        // Keep the selections the game itself replayed for this word.
                        if (playedSels != null) _cSels[idx] = playedSels;
                        AddBest(idx, rank);
                    }
                    else
                    {
                        ConsiderPlan(_cTiles[idx], plan, rank, scoredWord);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception inside the loop ends scoring as if capped, so the substitution pass
                // and the handover still run.
                Log("exact scoring pass stopped: " + e.Message);
                _phaseCapped = true;
            }

            _slice.Stop(); _phaseMs += _slice.ElapsedMilliseconds;
            // Returning false asks for another call; a capped pass falls through with words left
            // unscored.
            if (_order != null && _next < _order.Length && !_phaseCapped) return false;

            // Substitutions second pass on top of whatever the search found.
            if (_consMode && !_subDone)
            {
                // _subQueue is still null only before the first substitution step, so this message
                // is logged once.
                if (_subQueue == null) Log("scored the search's words; now trying your consumable tiles on the best ones...");
                bool subDone;
                try { subDone = StepSubstitutions(state, budgetMs); }
                catch (Exception e) { LogFailure("consumable", e); _subDone = true; subDone = true; }
                if (!subDone) return false;
            }

            // The snapshot is dropped so a later solve starts from fresh original values.
            _snapTaken = false;
            _phaseDone = true;
            // Per-word time is shown in microseconds: _phaseMs times 1000 over words tried, so
            // 500ms for 250 words reads 2000us.
            Log("scored " + _phaseScored + " words exactly in " + _phaseMs + "ms"
                + (_phaseScored > 0 ? " (" + (_phaseMs * 1000 / Math.Max(1, _phaseScored + _phaseInvalid)) + "us per word, " + _sObj.Count + " fields restored each time)" : "")
                + (_phaseInvalid > 0 ? ", " + _phaseInvalid + " rejected by the game's word check" : "")
                + (_slowWords > 0 ? ", " + _slowWords + " slow words took " + _slowSpentMs + "ms (word check " + _sumValMs + "ms, scorer " + _sumCalcMs + "ms, cleanup " + _sumRestMs + "ms)" : "")
                + (_skippedSlow > 0 ? ", " + _skippedSlow + " more of that kind skipped to stop the stutter" : "")
                + (_slowCapped ? ", stopped early because every word was slow to score" : "")
                + ((_fastChecks + _fastMisses) > 0 ? ", " + _fastChecks + " quick word checks" + (_fastMisses > 0 ? " (" + _fastMisses + " turned down by the game's rules)" : "") : "")
                + (_phaseCapped && _order != null ? ", stopped at the " + (ExactPhaseCapMs() / 1000) + "s cap with " + (_order.Length - _next) + " lower-estimate words unscored" : "")
                + ".");
            if (_gridHasWire)
            {
                string best = _bestIdx.Count > 0 ? WordOf(_cTiles[_bestIdx[0]]) : "nothing";
                if (_poweredScored == 0) Log("no powered words (power source, wire, matching power source) were found on this grid.");
                else Log(_poweredScored + " powered words scored; best powered '" + WordOf(_cTiles[_bestPoweredIdx]) + "' = " + _bestPoweredScore + " pts, against the top word '" + best + "'.");
            }
            // The best list is handed over only after every pass has finished.
            InjectBest(state);
            return true;
        }

        /// <summary>
        /// Inserts into a top-25 list kept in descending rank order, with _bestIdx parallel to
        /// _bestRank. The position walks back past lower ranks only, so equal ranks keep the
        /// earlier entry first. For example, ranks 90, 70, 50 plus 60 give 90, 70, 60, 50. A rank
        /// that would land at position 25 is dropped.
        /// </summary>
        static void AddBest(int idx, long rank)
        {
            int pos = _bestRank.Count;
            while (pos > 0 && _bestRank[pos - 1] < rank) pos--;
            if (pos >= KeepBest) return;
            _bestRank.Insert(pos, rank); _bestIdx.Insert(pos, idx);
            if (_bestRank.Count > KeepBest) { _bestRank.RemoveAt(KeepBest); _bestIdx.RemoveAt(KeepBest); }
        }

        /// <summary>
        /// Writes the best candidates into the state's Top list through reflection. Top must be a
        /// generic list whose element type has Words, Tiles, Selections and Score fields. Score
        /// receives the rank, which is the negated score under _twoWrongs.
        /// </summary>
        static void InjectBest(object state)
        {
            // With nothing scored, the game's existing list is left untouched.
            if (_bestIdx.Count == 0) return;
            try
            {
                FieldInfo topFi = state.GetType().GetField("Top", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                IList top = (IList)topFi.GetValue(state);
                Type pairType = topFi.FieldType.GetGenericArguments()[0];
                FieldInfo wordFi = pairType.GetField("Words"), tileFi = pairType.GetField("Tiles"), selFi = pairType.GetField("Selections"), scoreFi = pairType.GetField("Score");
                top.Clear();
                for (int k = 0; k < _bestIdx.Count; k++)
                {
                    int i = _bestIdx[k];
                    // Passing true lets Activator use a non-public parameterless constructor.
                    object pair = Activator.CreateInstance(pairType, true);
                    wordFi.SetValue(pair, _cWords[i]);
                    tileFi.SetValue(pair, _cTiles[i]);
                    selFi.SetValue(pair, _cSels[i]);
                    scoreFi.SetValue(pair, _bestRank[k]);
                    top.Add(pair);
                }
            }
            catch (Exception e)
            {
                Log("could not hand over the exact shortlist (" + e.Message + "); using the estimate shortlist.");
            }
        }

        /// <summary>
        /// Rebuilds the click sequence for a tile path by asking the game which next selections are
        /// valid after each step, then picking the one whose SelectedTile is the same object as the
        /// next path tile. It returns null when any step is not offered or the game's call throws.
        /// </summary>
        static List<TileSelection> Replay(List<Tile> tiles)
        {
            if (tiles == null || tiles.Count == 0) return null;
            var selections = new List<TileSelection>();
            // The first tile is always entered as a plain grid click.
            selections.Add(NewSel(tiles[0], TileSelectionMethod.GridClick, false, null, 0));
            var so = new List<Tile>(); so.Add(tiles[0]);
            for (int k = 1; k < tiles.Count; k++)
            {
                List<TileSelection> valid = null;
                // The current selections are pushed only for the game's query and popped in
                // finally, even when the query throws and the method returns null.
                object save = PushSelection(_tsm, selections);
                // Fresh copies of both lists are passed in, so the game's call cannot change the
                // lists built here.
                try { valid = GridUtility.Singleton.GetValidNextTiles(_grid, new List<Tile>(so), _tsm, false, new List<TileSelection>(selections)); }
                catch (Exception) { return null; }
                finally { PopSelection(_tsm, save); }
                TileSelection chosen = null;
                if (valid != null) for (int j = 0; j < valid.Count; j++)
                    if (valid[j] != null && object.ReferenceEquals(valid[j].SelectedTile, tiles[k])) { chosen = valid[j]; break; }
                if (chosen == null) return null;
                selections.Add(chosen); so.Add(tiles[k]);
            }
            return selections;
        }

        /// <summary>
        /// Replay is needed when every tile counts as special, when a plan swaps in consumables, or
        /// when any tile is unindexed or special. Otherwise the search's own selections are reused
        /// as they are.
        /// </summary>
        static bool NeedsReplay(List<Tile> tiles, int[] plan)
        {
            if (_allSpecial || PlanCount(plan) > 0) return true;
            for (int k = 0; k < tiles.Count; k++)
            {
                int gi;
                if (!_index.TryGetValue(tiles[k], out gi) || _special[gi]) return true;
            }
            return false;
        }

        // Scores the word the game would actually play from this path: tiles and selections say
        // which squares were walked; plan (or null) says which of them bring a consumable in,
        // and its tiles stand in for the grid tiles in the word check and the scorer. Returns
        // long.MinValue when the game would not accept the play. playedSels is the selection
        // list used for the check, and word the word the game submitted.
        static long ExactPlan(object state, List<Tile> tiles, List<TileSelection> sels, List<string> words, int[] plan, out bool valid, out List<TileSelection> playedSels, out string word)
        {
            // The out values are set first, so every early return reports a rejection with nothing
            // played.
            valid = false; playedSels = null; word = null;
            // The snapshot is taken once and then reused until something clears _snapTaken.
            if (!_snapTaken) { TakeSnapshot(); _snapTaken = true; } // original values for the repairs below

            List<Tile> pt = tiles;
            Tile[] grid = null; List<int> cells = null; List<Tile> original = null;
            try
            {
                if (PlanCount(plan) > 0)
                {
                    // The consumable's copy is written into the grid's own tile array for the
                    // check, and the original tiles are put back afterwards.
                    grid = _grid.GridTiles;
                    pt = new List<Tile>(tiles);
                    cells = new List<int>(); original = new List<Tile>();
                    for (int k = 0; k < plan.Length; k++)
                    {
                        if (plan[k] < 0) continue;
                        Tile copy = _consCopy[plan[k]];
                        // An early return still runs the finally block, which restores any cells
                        // already replaced.
                        if (copy == null || CrossedOutBySupplyAndDemand(copy)) return long.MinValue; // the game rejects that tile outright
                        int pos = Array.IndexOf(grid, tiles[k]);
                        if (pos < 0) return long.MinValue; // that tile is not on the grid
                        // The shared consumable copy takes the replaced tile's coordinates; this
                        // is set again on every use.
                        copy.SetCoordinates(tiles[k].GetCoordinates());
                        cells.Add(pos); original.Add(grid[pos]);
                        grid[pos] = copy;
                        pt[k] = copy;
                    }
                }

                List<TileSelection> selN = sels;
                _psw.Reset(); _psw.Start();
                if (NeedsReplay(pt, plan))
                {
                    selN = Replay(pt);
                    if (selN == null) { _lastReplayMs = _psw.ElapsedMilliseconds; _lastWhy = "the game would refuse a click when replaying the path"; return long.MinValue; }
                }
                // The _psw stopwatch times replay, then the word check, as consecutive parts of
                // one run.
                _lastReplayMs = _psw.ElapsedMilliseconds;
                // _pendingWords is visible only while Validate runs and is cleared in finally,
                // even when Validate throws.
                _pendingWords = (words != null && words.Count > 0) ? words : null;
                SubmittedWords sw;
                try { sw = Validate(pt); } finally { _pendingWords = null; }
                _lastPlanValMs = _psw.ElapsedMilliseconds - _lastReplayMs;
                // A null result from the word check means the game would not accept the play.
                if (sw == null) return long.MinValue;
                // The submitted word is all submitted words joined; if this fails, word stays null
                // and the score still counts.
                try { word = string.Join("", sw.GetAllSubmittedWords().ToArray()); } catch (Exception) { }

                bool validC;
                // The scorer gets the replayed selections when a replay ran, otherwise the
                // search's own.
                long core = ExactCore(state, pt, selN, words, out validC);
                if (!validC && _lastWhy == null) _lastWhy = "rejected at scoring";
                valid = validC; playedSels = selN; return core;
            }
            catch (Exception e)
            { valid = false; _lastWhy = "error while checking: " + e.GetType().Name + ": " + e.Message; return long.MinValue; }
            finally
            {
                // Original tiles are put back in reverse order of writing, so the grid is restored
                // whether the method returned, rejected or threw.
                if (cells != null)
                    for (int k = cells.Count - 1; k >= 0; k--) grid[cells[k]] = original[k];
            }
        }

        // ---- consumable tiles ----
        // A consumable tile (player.ConsumableTiles[i]) may stand in for a grid tile that allows
        // it (Tile.IsConsumableTileReplacementAllowed). Consumables that work as wildcards are
        // used inside the search, up to the configured limit.

        // Collects the player's consumable tiles and the letters each can stand for at each
        // word position.
        static void BuildConsumables()
        {
            // Resets all consumable state first, so an early return leaves consumable mode off
            // with empty tables.
            _cons.Clear(); _consCopy.Clear(); _consMode = false; _optionsCons = null; _wildCap = 0;
            _subUsed[0] = 0; for (int q = 0; q < MaxLen; q++) _wildAtPos[q] = false;
            try
            {
                Tile[] raw = _player.ConsumableTiles;
                if (raw != null) for (int c = 0; c < raw.Length; c++)
                {
                    // Null and empty slots are skipped; if reading the player's tiles throws, no
                    // consumables are used.
                    if (raw[c] != null && !raw[c].IsEmpty()) _cons.Add(raw[c]);
                }
            }
            catch (Exception) { }
            if (_cons.Count > 0 && !UseConsumables()) { Log("you have " + _cons.Count + " consumable tile(s), but using them is turned off in the settings."); _cons.Clear(); return; }
            // At most 8 consumables are planned with; PlanRec tracks them as bits of one int mask.
            if (_cons.Count == 0 || _cons.Count > 8) { if (_cons.Count > 8) Log("more than 8 consumable tiles; not planning with them."); return; }

            int n = _tiles.Count;
            _replaceable = new bool[n];
            // A tile whose check throws stays not replaceable.
            for (int i = 0; i < n; i++) { try { _replaceable[i] = _tiles[i].IsConsumableTileReplacementAllowed(); } catch (Exception) { } }

            _consOpt = new List<string>[_cons.Count][];
            _consWild = new bool[_cons.Count];
            for (int c = 0; c < _cons.Count; c++)
            {
                // A consumable whose copy fails has no options at any position, so PlanRec and the
                // merging below never use it.
                Tile copy = null; try { copy = _cons[c].GetCopy(true); } catch (Exception) { }
                _consCopy.Add(copy);
                _consOpt[c] = new List<string>[MaxLen];
                if (copy == null) continue;
                List<string> letters = ConsumableLetters(copy);
                for (int p = 0; p < MaxLen; p++)
                {
                    // A position counts as wildcard when the copy is a wildcard there for any word
                    // length from p + 1 to 25. An empty option list means any letter, and null
                    // means the position cannot be filled.
                    bool wild = false; for (int len = p + 1; len <= MaxLen && !wild; len++) wild = IsWildcardAt(copy, p, len);
                    if (wild) { _consWild[c] = true; _consOpt[c][p] = new List<string>(); }
                    else _consOpt[c][p] = (letters.Count > 0) ? letters : null; // null: this consumable cannot fill that word position
                }
            }

            // For each replaceable tile and position, the tile's own options are merged with the
            // letters of non-wildcard consumables. Only tiles that gain at least one new letter
            // get an entry; the rest stay null.
            _optionsCons = new List<string>[n][];
            int add = 0;
            for (int i = 0; i < n; i++)
            {
                if (!_replaceable[i]) continue;
                var arr = new List<string>[MaxLen];
                bool any = false;
                for (int p = 0; p < MaxLen; p++)
                {
                    List<string> baseOpts = _options[i][p];
                    if (baseOpts != null && baseOpts.Count == 0) { arr[p] = baseOpts; continue; } // takes any letter already
                    List<string> merged = (baseOpts == null) ? new List<string>() : new List<string>(baseOpts);
                    for (int c = 0; c < _cons.Count; c++)
                    {
                        if (_consWild[c] || _consOpt[c][p] == null) continue;
                        for (int q = 0; q < _consOpt[c][p].Count; q++)
                            if (!merged.Contains(_consOpt[c][p][q])) { merged.Add(_consOpt[c][p][q]); any = true; }
                    }
                    // An empty merge becomes null, keeping empty lists for any-letter positions
                    // only.
                    arr[p] = (merged.Count > 0) ? merged : null;
                }
                if (any) { _optionsCons[i] = arr; add++; }
            }
            _consMode = true;
            // Remember at which word positions a wildcard consumable can stand in.
            int wildCount = 0;
            for (int c = 0; c < _cons.Count; c++)
            {
                if (!_consWild[c]) continue;
                wildCount++;
                // A position is marked when any wildcard consumable has an empty, any-letter list
                // there.
                for (int q = 0; q < MaxLen; q++) if (_consOpt[c][q] != null && _consOpt[c][q].Count == 0) _wildAtPos[q] = true;
            }
            // The number of wildcard substitutions the search may make is the wildcard count,
            // bounded by the configured limit.
            _wildCap = Math.Min(wildCount, MaxWildInSearch());
            Log("you have " + _cons.Count + " consumable tile(s); " + add + " grid tiles can take one" + (wildCount > 0 ? "; " + wildCount + " work as wildcards, so the search may use one in any word." : "."));
        }

        // ---- search hooks: wildcard consumables inside the word search ----
        // The options a wildcard consumable adds for tile t at this position, or null when none
        // apply.
        public static List<string> ConsWild(int pos, Tile t, int node)
        {
            // Offers wildcard options only in consumable mode, at marked positions in range, for a
            // replaceable indexed tile, and while the path's running substitution count, kept by
            // OnPushOpt, is below _wildCap.
            if (!_consMode || _wildCap <= 0 || pos < 0 || pos >= MaxLen || !_wildAtPos[pos]) return null;
            int gi;
            if (t == null || !_index.TryGetValue(t, out gi) || !_replaceable[gi]) return null;
            if (_subUsed[pos] >= _wildCap) return null;
            List<string> letters = LetterOptions(t, StretchPos(pos));
            if (letters != null && letters.Count == 0) return null; // the tile already takes any letter here
            List<string> wilds = WildOptions(node);
            if (letters == null) return wilds;
            bool more = false;
            // If every one of the tile's own options is a single letter, the wildcard options
            // alone are returned. Otherwise its longer options are merged in so the search can
            // still take them.
            for (int q = 0; q < letters.Count; q++) if (letters[q].Length != 1) { more = true; break; }
            if (!more) return wilds;
            var all = new List<string>(wilds);
            for (int q = 0; q < letters.Count; q++) if (!all.Contains(letters[q])) all.Add(letters[q]);
            return all;
        }

        /// <summary>
        /// Keeps a running count of substitutions along the search path. Entry depth + 1 adds 1
        /// when the tile's own options at that position are null, or non-empty without opt. For
        /// example, with _subUsed[2] = 0, options a and e, and opt x, _subUsed[3] becomes 1.
        /// </summary>
        public static void OnPushOpt(int depth, Tile t, string opt)
        {
            // Depths whose next slot would fall outside _subUsed are ignored.
            if (!_consMode || depth < 0 || depth + 1 >= _subUsed.Length) return;
            int add = 0;
            int gi;
            if (t != null && _index.TryGetValue(t, out gi) && depth < MaxLen)
            {
                // The stretched position is clamped to 24, the last of the 25 option slots.
                List<string> allowed = _options[gi][Math.Min(StretchPos(depth), 24)];
                if (allowed == null) add = 1;
                else if (allowed.Count > 0 && !allowed.Contains(opt ?? "")) add = 1;
            }
            _subUsed[depth + 1] = _subUsed[depth] + add;
        }

        // The letters a consumable tile can stand for.
        private static List<string> ConsumableLetters(Tile t)
        {
            // Collects the tile's own text, lowercased, when it is a-z, plus qu for a Q with the
            // queen in play, plus every letter a to z the game's matcher accepts for it.
            var letters = new List<string>();
            string raw = null; try { raw = t.GetStringRepresentation(true); } catch (Exception) { }
            if (raw == null) raw = "";
            string s = raw.ToLowerInvariant();
            if (s.Length > 0 && IsAz(s)) letters.Add(s);
            // With the queen in play a Q also counts as qu.
            try { if (s == "q" && _cacheAll != null && _cacheAll.HasQueen && !letters.Contains("qu")) letters.Add("qu"); } catch (Exception) { }
            // Every other letter the game's own matcher accepts for the tile.
            if (_cacheAll != null && GetMatchChar() != null)
            {
                for (char ch = 'a'; ch <= 'z'; ch++)
                    if (MatchChar(t, raw, ch, 0, false) && !letters.Contains(ch.ToString())) letters.Add(ch.ToString());
            }
            else if (s.Length == 1 && IsAz(s) && !letters.Contains(s)) letters.Add(s); // fallback: single letters only

            return letters;
        }

        /// <summary>
        /// Under the SupplyAndDemand challenge, a consumable whose text matches any tile of the
        /// last submitted word is rejected. With no challenge, no history or any error, the
        /// consumable is allowed.
        /// </summary>
        private static bool CrossedOutBySupplyAndDemand(Tile copy)
        {
            try
            {
                var progress = _player.CurrentRunProgress;
                if (progress == null || !progress.IsChallengeActive(typeof(SupplyAndDemand))) return false;
                var history = progress.CurrentRunStatistics.WordsSubmittedThisRun;
                if (history == null || history.Count == 0) return false;
                var prev = history[history.Count - 1].Tiles;
                string raw = copy.GetStringRepresentation(true);
                for (int k = 0; k < prev.Count; k++)
                    if (prev[k] != null && prev[k].GetStringRepresentation(true) == raw) return true;
            }
            catch (Exception) { }
            return false;
        }

        // How many grid tiles a plan replaces with a consumable tile.
        static int PlanCount(int[] plan)
        {
            if (plan == null) return 0;
            int n = 0; for (int k = 0; k < plan.Length; k++) if (plan[k] >= 0) n++;
            return n;
        }

        // Key for a plan, appended to the word key when scores are remembered.
        static string PlanSig(int[] plan)
        {
            // Builds the plan part of the cache key, for example #1:2;3:0; for plan -1, 2, -1, 0.
            // A plan with no substitutions gives an empty string, so it shares its key with a null
            // plan.
            if (PlanCount(plan) == 0) return "";
            var sb = new StringBuilder("#");
            for (int k = 0; k < plan.Length; k++) if (plan[k] >= 0) sb.Append(k).Append(':').Append(plan[k]).Append(';');
            return sb.ToString();
        }

        // Which path positions need a consumable tile so the path spells word, using as few
        // consumables as possible. Returns a consumable index per path position (-1 where the
        // grid tile stays) or null when the word cannot be made that way.
        private static int[] PlanConsumables(List<Tile> tiles, string word)
        {
            // Every path tile must be indexed on the grid, or there is no plan. _planSteps is
            // reset so each word gets its own step budget in PlanRec.
            int k = tiles.Count;
            var gi = new int[k];
            for (int i = 0; i < k; i++) { if (!_index.TryGetValue(tiles[i], out int x)) return null; gi[i] = x; }
            int[] best = null; int bestCount = int.MaxValue;
            var cur = new int[k];
            _planSteps = 0;
            // best stays null when no assignment spells the word. bestCount starts at int.MaxValue
            // so the first complete plan is always taken.
            PlanRec(gi, word, 0, 0, 0, 0, cur, ref best, ref bestCount);
            return best;
        }

        // Walks the path: each position takes either the grid tile's own options or, where the
        // tile is replaceable, those of a consumable not used yet in this word. A branch stops
        // once it cannot use fewer consumables than the best plan found so far.
        private static void PlanRec(int[] gi, string word, int i, int j, int mask, int used, int[] cur, ref int[] best, ref int bestCount)
        {
            // i is the path position, j the word position, mask the consumables used, and used
            // their count. A branch with as many substitutions as the best plan is cut, so once a
            // plan with none is found, nothing else can replace it.
            if (used >= bestCount) return;            // not fewer substitutions than the best so far
            if (++_planSteps > MaxPlanSteps) return;  // bounded work per word
            // A plan is complete only when the path and the word end together. For example, for
            // cat on three tiles whose middle lacks a, a consumable c offering a gives -1, c, -1
            // with count 1.
            if (i == gi.Length) { if (j == word.Length) { best = (int[])cur.Clone(); bestCount = used; } return; }
            // Option tables hold 25 positions, so longer paths are dropped.
            if (i >= MaxLen) return;
            List<string> own = _options[gi[i]][i];
            cur[i] = -1;
            if (own != null)
            {
                // An empty own list takes any single character.
                if (own.Count == 0) { if (j < word.Length) PlanRec(gi, word, i + 1, j + 1, mask, used, cur, ref best, ref bestCount); }
                else
                    for (int m = 0; m < own.Count; m++)
                    {
                        string o = own[m];
                        // CompareOrdinal checks the option against the word at j; the length guard
                        // keeps the option inside the word.
                        if (string.CompareOrdinal(word, j, o, 0, o.Length) == 0 && j + o.Length <= word.Length)
                            PlanRec(gi, word, i + 1, j + o.Length, mask, used, cur, ref best, ref bestCount);
                    }
            }
            if (!_replaceable[gi[i]]) return;
            for (int order = 0; order < 2; order++)   // plain (exact) letters first, the wildcard consumables after
                for (int c = 0; c < _cons.Count; c++)
                {
                    // Each consumable can be used once per word, tracked as bit c of mask.
                    if ((mask & (1 << c)) != 0) continue; // each consumable once per word
                    if (_consWild[c] != (order == 1)) continue;
                    List<string> lets = _consOpt[c][i];
                    if (lets == null) continue;
                    cur[i] = c;
                    // A wildcard consumable, whose list is empty, covers exactly one character.
                    if (lets.Count == 0) { if (j < word.Length) PlanRec(gi, word, i + 1, j + 1, mask | (1 << c), used + 1, cur, ref best, ref bestCount); }
                    else
                        for (int m = 0; m < lets.Count; m++)
                        {
                            string o = lets[m];
                            if (j + o.Length <= word.Length && string.CompareOrdinal(word, j, o, 0, o.Length) == 0)
                                PlanRec(gi, word, i + 1, j + o.Length, mask | (1 << c), used + 1, cur, ref best, ref bestCount);
                        }
                    // cur is reset after each consumable so a failed branch leaves no stale index
                    // behind.
                    cur[i] = -1;
                }
        }
    }
}
