/*
 * Runs a time-sliced greedy search that places consumable tiles on the top-ranked plain words,
 * keeps the best plan found, and at finalize time either applies that plan to the live grid and
 * rewrites the solver result through reflection, or leaves the plain result alone.
 * StepSubstitutions is called repeatedly, resuming from the static queue, current word and plan,
 * until it returns true. ConsiderPlan then holds the winner in the _bestPlan* fields, which
 * FinalizeCore reads. PlayClick feeds a word's tiles into the selection manager one click at a
 * time and replays the word from its first tile when a click is refused. The rest builds a
 * screen-space "Solving" overlay: title tiles, a procedurally drawn spinner ring and per-letter
 * labels.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AutoSolver
{
	public static partial class Compat
	{
		// --- consumable tiles ------------------------------------------------
		// try consumable tiles on the best plain words, one placement at a time
		private static bool StepSubstitutions(object state, int budgetMs)
		{
			// The slice stopwatch restarts on every call, so it measures only this frame's work;
			// _subMs carries the running total across calls.
			_subSlice.Reset(); _subSlice.Start();
			// The queue is built lazily on the first call; each entry pairs a word index with its
			// rank position s, so _bestRank[s] can supply that word's plain score later.
			if (_subQueue == null)
			{
				_subQueue = new List<int[]>();
				// At most SubTop words are tried, or all of _bestIdx if it is shorter.
				int lim = Math.Min(SubTop, _bestIdx.Count);
				for (int s = 0; s < lim; s++) _subQueue.Add(new int[] { _bestIdx[s], s });
				// _gCand = -1 means no word has a plan in progress, so the first loop pass starts
				// a fresh plan.
				_subNext = 0; _gCand = -1;
			}
			if (!SnapshotStillCurrent()) _snapTaken = false;   // stale snapshot: don't restore it
			bool stopped = false;
			while (_subNext < _subQueue.Count)
			{
				// Running out of this frame's budget breaks without setting stopped, so the method
				// returns false and resumes on the same word with its partial plan intact.
				if (_subSlice.ElapsedMilliseconds >= budgetMs) break;
				// The overall cap spans all frames; hitting it sets stopped, which makes the
				// method finish with the best plan so far instead of yielding.
				if (_subMs + _subSlice.ElapsedMilliseconds >= SubCapMs()) { stopped = true; break; }
				int widx = _subQueue[_subNext][0];
				List<Tile> ct = _cTiles[widx];
				// A new word starts with every tile unassigned (-1), and its baseline is the plain
				// word's own rank, so only placements that beat the word without consumables are
				// taken.
				if (_gCand != widx)
				{
					_gCand = widx;
					_gPlan = new int[ct.Count];
					for (int k = 0; k < _gPlan.Length; k++) _gPlan[k] = -1;
					_gRank = _bestRank[_subQueue[_subNext][1]];
				}
				// bestR starts at the current plan's rank and the comparison below is strict, so a
				// placement that only ties is ignored.
				int bestPos = -1, bestC = -1; long bestR = _gRank;
				string bestW = null;
				// One greedy step: every tile without a placement is paired with every consumable
				// not yet in the plan, and only the single best addition is kept.
				for (int i = 0; i < ct.Count; i++)
				{
					if (_gPlan[i] >= 0) continue;
					// Tiles missing from _index, or marked not replaceable, never receive a
					// consumable.
					int t; if (!_index.TryGetValue(ct[i], out t) || !_replaceable[t]) continue;
					for (int c = 0; c < _cons.Count; c++)
					{
						bool used = false;
						// Each consumable may appear at most once per plan; this linear scan of
						// _gPlan enforces that.
						for (int k = 0; k < _gPlan.Length; k++) if (_gPlan[k] == c) { used = true; break; }
						if (used) continue;
						// The trial is a clone, so _gPlan stays unchanged until a winner is
						// committed below.
						int[] trial = (int[])_gPlan.Clone(); trial[i] = c;
						// The cache key combines the tile sequence with the plan signature, so
						// reaching the same placement set in a different greedy order reuses the
						// earlier evaluation.
						string tk = Key(ct) + PlanSig(trial);
						long p; bool ok; string xw = null;
						if (_exactCache != null && _exactCache.TryGetValue(tk, out p)) ok = p != long.MinValue;
						else
						{
							p = ExactPlan(state, ct, _cSels[widx], _cWords[widx], trial, out ok, out _, out xw);
							if (_exactCache != null) _exactCache[tk] = p;
							// _subTried counts real evaluations only; cache hits are not counted.
							_subTried++;
						}
						if (!ok) continue;
						// In _twoWrongs mode a lower raw score is better, so it is negated to keep
						// "higher rank wins": p=40 gives -40 and p=10 gives -10, so 10 wins.
						// long.MinValue maps to long.MaxValue.
						long r0 = _twoWrongs ? (p != long.MinValue ? -p : long.MaxValue) : p;
						if (r0 > bestR) { bestR = r0; bestPos = i; bestC = c; bestW = xw; }
					}
				}
				// With no improving placement, the loop falls through and moves to the next word.
				if (bestPos >= 0)
				{
					_gPlan[bestPos] = bestC; _gRank = bestR;
					// The word reported is the one from a fresh evaluation if there was one,
					// otherwise the word's first candidate word, otherwise an empty string.
					ConsiderPlan(ct, _gPlan, bestR, bestW ?? (_cWords[widx].Count > 0 ? _cWords[widx][0] : ""));
					// continue leaves _subNext unchanged, so the next pass adds one more
					// consumable to the same word; this stops once every consumable is in the
					// plan.
					if (PlanCount(_gPlan) < _cons.Count) continue;   // another placement -> keep going
				}
				_subNext++; _gCand = -1;
			}
			_subSlice.Stop();
			_subMs += _subSlice.ElapsedMilliseconds;
			// Words are left only when the slice ran out or the cap was hit.
			if (_subNext < _subQueue.Count)
			{
				if (!stopped) return false;   // ran out of slice -> yield to next frame
				// stopped by the cap; fall through and use what we've got
			}
			// true tells the caller the search is over; after this, FinalizeResult may consume
			// _bestPlan*.
			_subDone = true;
			Log("tried " + _subTried + " consumable placements on the best words in " + _subMs + "ms"
				+ (!stopped ? "" : " (stopped at the " + (SubCapMs() / 1000) + "s cap)")
				+ (_bestPlanTiles == null ? "; none beat the plain words" : "; best play with consumables uses " + PlanCount(_bestPlanPlan) + " and scores " + _bestPlanRank) + ".");
			return true;
		}

		private static void ConsiderPlan(List<Tile> tiles, int[] plan, long rank, string word)
		{
			// The first plan is always accepted. After that a plan must strictly beat the stored
			// rank, so on ties the earlier plan is kept.
			if (_bestPlanTiles != null && rank <= _bestPlanRank) return;
			// The plan is cloned because _gPlan keeps changing during the search; the tile list is
			// stored as is.
			_bestPlanRank = rank; _bestPlanTiles = tiles; _bestPlanPlan = (int[])plan.Clone(); _bestPlanWord = word;
		}

		// --- dispatch result back to the game's own play path -----------------
		public static object FinalizeResult(object result)
		{
			// FinalizeCore may replace the plain result with one that plays the consumable plan.
			object res = FinalizeCore(result);
			try
			{
				// SolverResult is reached through reflection, by its field names Words, Tiles and
				// Score.
				Type srt = typeof(Compat).Assembly.GetType("AutoSolver.SolverResult");
				if (res != null)
				{
					List<string> w = (List<string>)srt.GetField("Words").GetValue(res);
					List<Tile> bt = (List<Tile>)srt.GetField("Tiles").GetValue(res);
					// Under _twoWrongs the stored score is negated, so the log flips it back to
					// real points.
					long psc = (long)srt.GetField("Score").GetValue(res);
					SetPlayHint(bt, w);
					Log("picked '" + (w != null && w.Count > 0 ? w[0] : "?") + "' (" + (bt == null ? 0 : bt.Count) + " tiles) for a predicted " + (!_twoWrongs ? psc : -psc) + " points.");
				}
				else Log("no playable word found on this grid.");
			}
			catch (Exception) { }   // best-effort only; never disturb the play path
			return res;
		}

		/// <summary>
		/// Picks between the plain solver result and the best consumable plan, and applies the plan
		/// to the grid when it wins.
		/// </summary>
		private static object FinalizeCore(object result)
		{
			try
			{
				// if the best plan with consumable tiles beats the plain result, place
				// those tiles for real and play that plan's word instead
				if (_consMode && _bestPlanTiles != null)
				{
					Type srt = typeof(Compat).Assembly.GetType("AutoSolver.SolverResult");
					FieldInfo fScore = srt.GetField("Score"), fTiles = srt.GetField("Tiles"), fWords = srt.GetField("Words");
					long baseS = 0;
					if (result != null)
					{
						// Score and _bestPlanRank are on the same rank scale, so they compare
						// directly; ties keep the plain word.
						baseS = (long)fScore.GetValue(result);
						if (_bestPlanRank <= baseS)
						{
							Log("no consumable placement beats the best plain word (" + baseS + ").");
							return result;
						}
					}
					// A null return means the grid or a needed tile could not be reached, and the
					// plain result is kept.
					List<Tile> ct = ApplyPlanForReal(_bestPlanTiles, _bestPlanPlan);
					if (ct == null) return result;
					// With no plain result at all, a fresh SolverResult is made so the plan can
					// still be played.
					if (result == null) result = Activator.CreateInstance(srt);
					fTiles.SetValue(result, ct);
					List<string> w2 = new List<string>();
					// The plan's word is lowercased; a null word becomes an empty string.
					w2.Add((_bestPlanWord ?? "").ToLowerInvariant());
					fWords.SetValue(result, w2);
					fScore.SetValue(result, _bestPlanRank);
					return result;
				}
			}
			catch (Exception ex)
			{
				// Any exception here falls back to returning the result as it stood.
				Log("could not use a consumable tile (" + ex.Message + "); playing the best plain word.");
			}
			return result;
		}

		// Execute a winning plan's consumable placements for real. Each one marks the
		// tile safe from destruction, then calls grid.ApplyConsumableTile. Afterwards the
		// returned tiles are re-read from the grid so the word play is built over tile
		// objects that are actually placed.
		private static List<Tile> ApplyPlanForReal(List<Tile> tiles, int[] plan)
		{
			// Only the first GridLayoutController found is used.
			GridLayoutController[] lc = UnityEngine.Object.FindObjectsByType<GridLayoutController>(FindObjectsSortMode.None);
			if (lc == null || lc.Length == 0) { Log("grid not reachable; playing the best plain word."); return null; }
			GridLayoutController glc = lc[0];
			List<int> placing = new List<int>();
			// A first pass checks that every planned consumable's rack object and every target
			// tile object exist before anything is changed, so a missing object aborts with the
			// grid untouched.
			for (int i = 0; i < plan.Length; i++)
			{
				if (plan[i] < 0) continue;
				if (FindRackObject(_cons[plan[i]]) == null || glc.GetTileObjectFromTile(tiles[i]) == null)
				{
					Log("a consumable tile or grid tile isn't on screen; playing the best plain word.");
					return null;
				}
				placing.Add(i);
			}
			// The second pass looks up the rack object and the grid tile by coordinates again for
			// each placement, because earlier placements and RefreshRack can replace those
			// objects.
			for (int p = 0; p < placing.Count; p++)
			{
				int i = placing[p];
				Tile consTile = _cons[plan[i]];
				TileConsumableObject rackObj = FindRackObject(consTile);
				Tile liveTile = _grid.GetTileAtCoordinates(tiles[i].GetCoordinates());
				TileObject targetObj = liveTile != null ? glc.GetTileObjectFromTile(liveTile) : null;
				// Breaking here keeps the placements already made, and the tiles are still re-read
				// and returned below.
				if (rackObj == null || targetObj == null) { Log("lost track of a consumable tile while placing; stopping after " + p + "."); break; }
				// The safe-from-destruction flag is set before applying and read back afterwards;
				// only if it is still set does the rack object survive.
				try { consTile.SetSafeFromDestruction(); } catch (Exception) { }
				glc.ApplyConsumableTile(targetObj, rackObj);
				// single-use unless the tile stayed safe from destruction
				bool keep = false;
				try { keep = consTile.SafeFromDestruction; } catch (Exception) { }
				if (!keep) { try { UnityEngine.Object.Destroy(rackObj.gameObject); } catch (Exception) { } }
				// The rack is repopulated after each placement so the next FindRackObject sees its
				// current objects.
				RefreshRack();
				Vector2Int at = tiles[i].GetCoordinates();
				Log("used consumable tile '" + SafeStr(consTile) + "' at " + at.x + "," + at.y + (keep ? " (Piece of Cake kept it in your rack)" : "") + ".");
			}
			// Every tile is re-read from the grid by coordinates, falling back to the planned tile
			// where the grid has none.
			List<Tile> res = new List<Tile>();
			for (int i = 0; i < tiles.Count; i++)
			{
				Tile live = _grid.GetTileAtCoordinates(tiles[i].GetCoordinates());
				res.Add(live != null ? live : tiles[i]);
			}
			return res;
		}

		private static TileConsumableObject FindRackObject(Tile consTile)
		{
			// Matching is by reference on MyTile, so only the rack object that holds this exact
			// Tile instance is found.
			TileConsumableObject[] objs = UnityEngine.Object.FindObjectsByType<TileConsumableObject>(FindObjectsSortMode.None);
			if (objs == null) return null;
			for (int k = 0; k < objs.Length; k++)
				if (objs[k] != null && object.ReferenceEquals(objs[k].MyTile, consTile)) return objs[k];
			return null;
		}

		private static void RefreshRack()
		{
			try
			{
				InventoryVisualController inv = CharacterInfoPanel.SingletonInventoryVisualController;
				if (inv != null) inv.PopulateTiles();
			}
			catch (Exception ex) { Log("could not refresh the consumable rack: " + ex.Message); }
		}

		private static int SelCount(TileSelectionManager tsm)
		{
			// Returns -1 when reading the selection throws, so that case never counts as a growing
			// selection.
			try { List<Tile> l = tsm.GetTilesFromSelectedTiles(); return l != null ? l.Count : 0; } catch (Exception) { return -1; }
		}

		public static void PlayClick(TileSelectionManager tsm, Tile tile, List<Tile> all)
		{
			// A click counts as taken only if the selected-tile count rises, for example from 2 to
			// 3.
			int before = SelCount(tsm);
			tsm.TileClickedCallback(tile, false, null);
			int after = SelCount(tsm);
			if (after > before) return;
			int idx = all != null ? all.IndexOf(tile) : -1;
			int total = all != null ? all.Count : 0;
			Log("the game didn't take click " + (idx + 1) + " of " + total + " ('" + SafeStr(tile) + "'): selection went " + before + " -> " + after + ". Replaying the word from its first tile...");
			// Without the word's tile list, or with the tile missing from it, the refusal is only
			// logged.
			if (all == null || idx < 0) return;
			try
			{
				// The selection is cleared and the word is clicked again from its first tile
				// through the refused one, and every click must grow the selection.
				tsm.CancelSelection();
				for (int i = 0; i <= idx; i++)
				{
					int pre = SelCount(tsm);
					tsm.TileClickedCallback(all[i], false, null);
					if (SelCount(tsm) <= pre)
					{
						Log("replay stopped at tile " + (i + 1) + " of " + total + " ('" + SafeStr(all[i]) + "'); the game won't accept this path. Word was: " + WordOf(all) + ".");
						return;
					}
				}
				Log("replay worked; carrying on.");
			}
			catch (Exception ex) { LogFailure("play-out", ex); }
		}

		// "A[C] C[C] R[C] T[C]" - each tile's letters plus its glyph type
		private static string Describe(List<Tile> tiles)
		{
			// A tile whose glyph type can't be read shows "?" in its brackets.
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			for (int i = 0; i < tiles.Count; i++)
			{
				if (i > 0) sb.Append(' ');
				string g = "?";
				try { g = tiles[i].GetGlyphType().ToString(); } catch (Exception) { }
				sb.Append(SafeStr(tiles[i])).Append('[').Append(g).Append(']');
			}
			return sb.ToString();
		}

		private static string WordOf(List<Tile> tiles)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Tiles whose text can't be read add "?" via SafeStr.
			for (int i = 0; i < tiles.Count; i++) sb.Append(SafeStr(tiles[i]));
			return sb.ToString();
		}

		public static void NothingToPlay()
		{
			Log("solve finished with nothing to play (no result, or the grid closed while solving).");
		}

		/// <summary>
		/// Falls back to "?" whenever the tile's string form throws.
		/// </summary>
		private static string SafeStr(Tile t) { try { return t.GetStringRepresentation(false); } catch (Exception) { return "?"; } }

		// --- "Solving" loading overlay ----------------------------------------
		public static void LoaderShow(Canvas canvas, TMP_Text fontTemplate)
		{
			// _ldFailed is cleared on each show and set only when building or showing the overlay
			// throws.
			_ldFailed = false;
			try { LoaderShowCore(fontTemplate); }
			catch (Exception ex) { _ldFailed = true; Log("could not show the loading panel: " + ex.GetType().Name + ": " + ex.Message); }
		}

		private static void LoaderShowCore(TMP_Text fontTemplate)
		{
			// The overlay is rebuilt whenever any key object is gone; destroyed Unity objects
			// compare equal to null, so a torn-down overlay is caught here.
			bool need = _ldOwnRoot == null || _rgRoot == null || _rgFace == null || _rgBox == null;
			if (need)
			{
				// The old root is destroyed before the rebuild so no second overlay lingers.
				if (_ldOwnRoot != null) UnityEngine.Object.Destroy(_ldOwnRoot);
				_ldOwnRoot = null; _rgRoot = null; _rgFace = null; _rgBox = null; _lbl = null;
				// _spTexPx = 0 makes EnsureSpinTexture rebuild the ring texture for the new image.
				_spRt = null; _spImg = null; _spTex = null; _spTexPx = 0;
				LoaderBuild(fontTemplate);
			}
			Canvas c = _ldOwnRoot.GetComponent<Canvas>();
			// If screen-overlay mode can't be restored, the root is hidden and the throw is caught
			// by LoaderShow.
			if (c == null || c.renderMode != RenderMode.ScreenSpaceOverlay)
			{
				if (c != null) c.renderMode = RenderMode.ScreenSpaceOverlay;
				if (c == null || c.renderMode != RenderMode.ScreenSpaceOverlay) { _ldOwnRoot.SetActive(false); throw new Exception("overlay canvas lost its screen-overlay mode"); }
			}
			_ldOwnRoot.SetActive(true);

			// tile size follows screen height so it fits and stays legible
			_rgUnit = Math.Max(12f, Screen.height / 1080f * 58f);
			if (_rgTxt != null)
			{
				for (int i = 0; i < RingTiles; i++)
				{
					// Letters are 0.62 of the tile unit, so about 36 at a unit of 58.
					try { if (_rgTxt[i] != null) _rgTxt[i].fontSize = _rgUnit * 0.62f; } catch (Exception) { }
				}
			}
			// Unscaled time keeps the animation clock running even while the game's time scale is
			// 0.
			_ldStart = Time.unscaledTime;
			_gridNextCheck = 0f;   // grid/queue state can have changed since the last solve
			LoaderTickCore();   // place it right away
		}

		private static void LoaderBuild(TMP_Text fontTemplate)
		{
			_ldOwnRoot = new GameObject("AutoSolverOverlay");
			// The root survives scene loads, so later shows reuse it unless a key part is gone.
			UnityEngine.Object.DontDestroyOnLoad(_ldOwnRoot);
			Canvas c = _ldOwnRoot.AddComponent<Canvas>();
			c.renderMode = RenderMode.ScreenSpaceOverlay;
			// 32767 is the largest sorting order a canvas accepts, so the overlay draws above the
			// game's other canvases.
			c.sortingOrder = 32767;
			// Building is abandoned, with the root destroyed, if the render mode didn't take.
			if (c.renderMode != RenderMode.ScreenSpaceOverlay) { UnityEngine.Object.Destroy(_ldOwnRoot); _ldOwnRoot = null; throw new Exception("overlay canvas unavailable"); }

			GameObject rows = new GameObject("AutoSolverLoadingRing");  // name reads as the loading visual
			_rgRoot = rows.AddComponent<RectTransform>();
			_rgRoot.SetParent(_ldOwnRoot.transform, false);
			_rgRoot.anchorMin = new Vector2(0.5f, 0.5f);
			_rgRoot.anchorMax = new Vector2(0.5f, 0.5f);
			_rgRoot.pivot     = new Vector2(0.5f, 0.5f);
			// The root has zero size and sits at the canvas centre; children are placed relative
			// to that centre point.
			_rgRoot.sizeDelta = new Vector2(0f, 0f);
			_rgRoot.anchoredPosition = new Vector2(0f, 0f);

			// dim backdrop
			GameObject boxGo = new GameObject("Backdrop");
			_rgBox = boxGo.AddComponent<RectTransform>();
			_rgBox.SetParent(_rgRoot, false);
			_rgBox.anchorMin = new Vector2(0.5f, 0.5f);
			_rgBox.anchorMax = new Vector2(0.5f, 0.5f);
			_rgBox.pivot     = new Vector2(0.5f, 0.5f);
			_rgBox.anchoredPosition = new Vector2(0f, 0f);
			_rgBoxImg = boxGo.AddComponent<RawImage>();
			// The backdrop starts fully transparent and never takes raycasts, so it can't block
			// input.
			_rgBoxImg.color = new Color(BoxR, BoxG, BoxB, 0f);
			_rgBoxImg.raycastTarget = false;

			// 8 title tiles: an edge behind a face, each face holding one letter
			_rgFace = new RectTransform[RingTiles]; _rgEdge = new RectTransform[RingTiles];
			_rgFaceImg = new Image[RingTiles]; _rgEdgeImg = new Image[RingTiles];
			_rgTxt = new TMP_Text[RingTiles];
			for (int i = 0; i < RingTiles; i++)
			{
				GameObject edgeGo = new GameObject("TileEdge" + i);
				_rgEdge[i] = edgeGo.AddComponent<RectTransform>(); _rgEdge[i].SetParent(_rgRoot, false);
				_rgEdge[i].anchorMin = new Vector2(0.5f, 0.5f); _rgEdge[i].anchorMax = new Vector2(0.5f, 0.5f); _rgEdge[i].pivot = new Vector2(0.5f, 0.5f);
				_rgEdgeImg[i] = edgeGo.AddComponent<Image>(); _rgEdgeImg[i].color = new Color(EdgeR, EdgeG, EdgeB, 0f); _rgEdgeImg[i].raycastTarget = false;

				GameObject faceGo = new GameObject("TileFace" + i);
				_rgFace[i] = faceGo.AddComponent<RectTransform>();
				_rgFace[i].SetParent(_rgRoot, false);
				_rgFace[i].anchorMin = new Vector2(0.5f, 0.5f);
				_rgFace[i].anchorMax = new Vector2(0.5f, 0.5f);
				_rgFace[i].pivot     = new Vector2(0.5f, 0.5f);
				_rgFaceImg[i] = faceGo.AddComponent<Image>(); _rgFaceImg[i].color = new Color(FaceR, FaceG, FaceB, 0f); _rgFaceImg[i].raycastTarget = false;
                // per-tile letter label
                if (fontTemplate != null)
                {
                    try
                    {
                        GameObject rowGo = new GameObject("Letter" + i);
                        RectTransform rrt = rowGo.AddComponent<RectTransform>();
                        rrt.SetParent(_rgFace[i], false);
                        // The letter stretches over the whole face, so centring places it in the
                        // middle of the tile.
                        rrt.anchorMin = new Vector2(0f, 0f); rrt.anchorMax = new Vector2(1f, 1f);
                        rrt.pivot = new Vector2(0.5f, 0.5f); rrt.sizeDelta = new Vector2(0f, 0f); rrt.anchoredPosition = new Vector2(0f, 0f);
                        TextMeshProUGUI trg = rowGo.AddComponent<TextMeshProUGUI>();
                        // Font and material are copied from the template; if that fails, the label
                        // keeps its default font.
                        try { trg.font = fontTemplate.font; trg.fontSharedMaterial = fontTemplate.fontSharedMaterial; } catch (Exception) { }
                        try { trg.enableAutoSizing = false; } catch (Exception) { }
                        trg.fontSize = 18f;
                        trg.alignment = TextAlignmentOptions.Center;  // single letter, centered on the tile
                        trg.color = new Color(0.12f, 0.1f, 0.09f, 0f);
                        trg.raycastTarget = false;
                        // RingWord must have at least RingTiles characters; otherwise Substring
                        // throws and this tile is left without a label.
                        trg.text = RingWord.Substring(i, 1);
                        _rgTxt[i] = trg;
                    }
                    catch (Exception) { _rgTxt[i] = null; }
                }
			}

			// BuildSpinner hides the face and edge objects just created, leaving the spinner as
			// the visible loading element.
			BuildSpinner();
		}

        // pick a rounded/bubbly TMP font asset from whatever's loaded (best effort)
        private static TMP_FontAsset PickBubblyFont(TMP_FontAsset fallback)
        {
            // The outer loop runs over the preferences, so an earlier keyword wins even when a
            // later keyword's font appears first in the asset list.
            string[] prefer = { "bubble", "fredoka", "baloo", "chewy", "luckiest", "rounded", "round", "comic", "nunito", "poppins" };
            try
            {
                // Resources.FindObjectsOfTypeAll is reached through reflection and also finds
                // loaded font assets that are not in the scene.
                Type ro = typeof(UnityEngine.Object).Assembly.GetType("UnityEngine.Resources");
                MethodInfo fm = ro == null ? null : ro.GetMethod("FindObjectsOfTypeAll", new Type[] { typeof(Type) });
                UnityEngine.Object[] all = fm == null ? null : (fm.Invoke(null, new object[] { typeof(TMP_FontAsset) }) as UnityEngine.Object[]);
                if (all != null)
                {
                    for (int p = 0; p < prefer.Length; p++)
                    for (int k = 0; k < all.Length; k++)
                    {
                        TMP_FontAsset f = all[k] as TMP_FontAsset;
                        if (f == null) continue;
                        string nm = (f.name ?? "").ToLowerInvariant();
                        // Matching is a case-insensitive substring test on the asset name, done by
                        // lowercasing both sides.
                        if (nm.IndexOf(prefer[p], StringComparison.Ordinal) >= 0) { Log("'Solving' label font: " + f.name + "."); return f; }
                    }
                }
            }
            catch (Exception) { }
            if (fallback != null) Log("'Solving' label font: " + fallback.name + " (no rounded font found).");
            return fallback;
        }

        // set a public instance property by name; coerces enums by int and Color32 from {r,g,b,a}
        private static void SetProp(object target, string name, object value)
        {
            try
            {
                PropertyInfo pi = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                if (pi == null || !pi.CanWrite) return;
                object v = value;
                // Enum values are built from the given int; for example fontStyle 1 becomes the
                // enum member with value 1.
                if (pi.PropertyType.IsEnum) v = Enum.ToObject(pi.PropertyType, value);
                else if (pi.PropertyType.Name == "Color32" && value is byte[])
                {
                    byte[] b = (byte[])value;
                    v = Activator.CreateInstance(pi.PropertyType, new object[] { b[0], b[1], b[2], b[3] });
                }
                // A missing, read-only or mistyped property is silently skipped, so callers can
                // set optional properties without checks.
                pi.SetValue(target, v, null);
            }
            catch (Exception) { }
        }

        // hide the title tiles and add an empty, transparent image for the spinning ring
        private static void BuildSpinner()
        {
            try
            {
                if (_rgFace != null)
                {
                    for (int i = 0; i < _rgFace.Length; i++)
                    {
                        try { if (_rgFace[i] != null) _rgFace[i].gameObject.SetActive(false); } catch (Exception) { }
                        try { if (_rgEdge[i] != null) _rgEdge[i].gameObject.SetActive(false); } catch (Exception) { }
                    }
                }

                GameObject go = new GameObject("Spinner");
                _spRt = go.AddComponent<RectTransform>();
                _spRt.SetParent(_rgRoot, false);
                _spRt.anchorMin = new Vector2(0.5f, 0.5f);
                _spRt.anchorMax = new Vector2(0.5f, 0.5f);
                _spRt.pivot = new Vector2(0.5f, 0.5f);
                _spRt.anchoredPosition = new Vector2(0f, 0f);
                _spImg = go.AddComponent<RawImage>();
                // Transparent white; EnsureSpinTexture supplies the texture later.
                _spImg.color = new Color(1f, 1f, 1f, 0f);
                _spImg.raycastTarget = false;
            }
            catch (Exception) { _spRt = null; _spImg = null; }
        }

        // build/resize the ring texture: white, alpha fading around the ring from its
        // start, with a round head on one side of the top, anti-aliased edges
        private static void EnsureSpinTexture(int px)
        {
            // The size is clamped to 24..512 pixels.
            if (px < 24) px = 24;
            if (px > 512) px = 512;
            // An existing texture of the same size is reused.
            if (_spTex != null && _spTexPx == px) return;
            byte[] data = new byte[px * px * 4];
            float c = px / 2f;
            // Example with px=100: c=50, outer=49, thick=11.76, inner=37.24, mid=43.12,
            // headR=5.88.
            float outer = c - 1f;            // ring outer radius
            float thick = outer * 0.24f;     // ring thickness
            float inner = outer - thick;     // ring inner radius
            float mid = (outer + inner) / 2f;
            float headR = thick / 2f;        // radius of the round head
            for (int y = 0; y < px; y++)
            {
                for (int x = 0; x < px; x++)
                {
                    float dx = (x + 0.5f) - c, dy = (y + 0.5f) - c;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    // band is the distance to the nearer ring edge plus half a pixel, clamped to
                    // 0..1, which gives a one-pixel soft edge on both rims.
                    float band = Math.Min(outer - dist + 0.5f, dist - inner + 0.5f);
                    if (band < 0f) band = 0f; else if (band > 1f) band = 1f;

                    // The angle is measured from the +dy axis toward +dx and wrapped to 0..2π;
                    // frac runs 0..1 around the ring and smoothstep turns it into the fade, for
                    // example frac 0.5 gives 0.5.
                    double ang = Math.Atan2(dx, dy); if (ang < 0d) ang += 2.0 * Math.PI;
                    float frac = (float)(ang / (2.0 * Math.PI));
                    float fade = frac * frac * (3f - 2f * frac);
                    float alpha = band * fade;

                    float hx = dx, hy = dy - mid;
                    float hd = (float)Math.Sqrt(hx * hx + hy * hy);
                    float head = headR - hd + 0.5f;
                    // The head is a disc of radius headR centred at dx=0, dy=mid on the ring's
                    // midline. Only its dx ≥ -0.5 half is drawn, and it only ever raises alpha.
                    if (head > 0f && dx >= -0.5f)
                    {
                        if (head > 1f) head = 1f;
                        if (head > alpha) alpha = head;
                    }
                    int ii = (y * px + x) * 4;
                    // Every pixel is white; alpha alone carries the ring's shape, rounded to the
                    // nearest byte.
                    data[ii + 0] = 255; data[ii + 1] = 255; data[ii + 2] = 255; data[ii + 3] = (byte)(alpha * 255f + 0.5f);
                }
            }
            Texture2D t = new Texture2D(px, px, TextureFormat.RGBA32, false);
            // LoadRawTextureData is found by reflection. If it is missing, the new texture is
            // destroyed and the previous one stays in place.
            MethodInfo ld = typeof(Texture2D).GetMethod("LoadRawTextureData", new Type[] { typeof(byte[]) });
            if (ld == null) { UnityEngine.Object.Destroy(t); return; }
            ld.Invoke(t, new object[] { data });
            // Apply uploads the raw pixel data to the GPU.
            t.Apply();
            // Wrap-mode enum value 1 is Clamp in UnityEngine's TextureWrapMode; failures here are
            // ignored.
            try { PropertyInfo prWrap = typeof(Texture).GetProperty("wrapMode"); if (prWrap != null && prWrap.PropertyType.IsEnum) prWrap.SetValue(t, Enum.ToObject(prWrap.PropertyType, 1), null); } catch (Exception) { }
            // The old texture is destroyed only after the new one is ready.
            if (_spTex != null) UnityEngine.Object.Destroy(_spTex);
            _spTex = t; _spTexPx = px;
            _spImg.texture = t;
        }

        // one bold, outlined TMP label per letter of the "Solving" text, in a rounded font if one is loaded
        private static void BuildSolvingLabel(TMP_Text fontTemplate)
        {
            try
            {
                if (_rgFace != null)
                {
                    for (int i = 0; i < _rgFace.Length; i++)
                    {
                        try { if (_rgFace[i] != null) _rgFace[i].gameObject.SetActive(false); } catch (Exception) { }
                        try { if (_rgEdge[i] != null) _rgEdge[i].gameObject.SetActive(false); } catch (Exception) { }
                    }
                }

                TMP_FontAsset font = PickBubblyFont(fontTemplate != null ? fontTemplate.font : null);
                // One label is made per character of LabelText, each positioned on its own.
                int n = LabelText.Length;
                _lbl = new TextMeshProUGUI[n];
                _lblRt = new RectTransform[n];
                _lblW = new float[n];
                // The outline colour is passed as bytes so SetProp turns it into a Color32.
                byte[] outline = new byte[] { 28, 22, 20, 255 };
                for (int i = 0; i < n; i++)
                {
                    GameObject go = new GameObject("Solving" + i);
                    RectTransform rt = go.AddComponent<RectTransform>();
                    rt.SetParent(_rgRoot, false);
                    rt.anchorMin = new Vector2(0.5f, 0.5f);
                    rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    TextMeshProUGUI txt = go.AddComponent<TextMeshProUGUI>();
                    if (font != null) { try { txt.font = font; } catch (Exception) { } }
                    txt.alignment = TextAlignmentOptions.Center;
                    txt.raycastTarget = false;
                    txt.color = new Color(1f, 1f, 1f, 0f);
                    SetProp(txt, "fontStyle", 1);   // bold
                    // Both wrapping properties are tried; whichever the text component exposes is
                    // set and the other is skipped by SetProp.
                    SetProp(txt, "enableWordWrapping", false);
                    SetProp(txt, "textWrappingMode", 0);
                    try { txt.enableAutoSizing = false; } catch (Exception) { }
                    txt.text = LabelText.Substring(i, 1);
                    SetProp(txt, "outlineWidth", 0.24f);
                    SetProp(txt, "outlineColor", outline);
                    _lbl[i] = txt;
                    _lblRt[i] = rt;
                }
                _lblLaidUnit = -1f;   // force a re-layout
            }
            catch (Exception) { _lbl = null; }
        }

    }
}
