/*
 * Runs the on-screen loader, the snapshot of game state, and the logging around a solve. Each
 * frame, LoaderTick fades in, sizes and spins the pop-up, re-centres it over the board's tiles,
 * and rebuilds the shield texture only when its pixel size changes. StatusParts turns the solve's
 * progress fields into the label and counts the loader shows. Before trial plays, TakeSnapshot
 * walks a bounded graph of game objects into parallel lists of fields, lists, arrays and
 * dictionaries, which SnapshotStillCurrent compares against and RestoreSnapshot writes back.
 * StartReport mutes the game's log and hooks Unity's log event; LoaderHide ends the solve,
 * releases its memory and unmutes.
 */
using MelonLoader;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using TMPro;

namespace AutoSolver
{
    public static partial class Compat
    {
        /// <summary>
        /// Per-frame animation. Does nothing if the animation cannot be shown.
        /// </summary>
        public static void LoaderTick(bool searching)
        {
            // Only ticks while a solve is searching; once the pop-up is hidden, LoaderTickCore
            // also returns early because the root is inactive.
            if (!searching) return;
            // _ldFailed is a one-way latch: after the first exception the animation stays off for
            // the rest of the session instead of throwing every frame.
            if (_ldFailed) return;
            try { LoaderTickCore(); }
            catch (Exception) { _ldFailed = true; }
        }

        private static void LoaderTickCore()
        {
            if (_ldOwnRoot == null || _rgFace == null
                || (!_ldOwnRoot.activeSelf)) return;
            // Unity's implicit bool is false for a destroyed object, so a spinner that has been
            // destroyed hides the whole pop-up rather than leaving a bare shield.
            if (!_tSpinner) { _ldOwnRoot.SetActive(false); return; }

            float now = Time.unscaledTime;
            float age = now - _ldStart;
            // Fade in over the first quarter second, eased.
            float frac = Math.Min(1f, age / 0.25f);
            // Smoothstep easing of the linear fraction. At 0.125 s the linear value is 0.5 and
            // stays 0.5; at 0.0625 s it is 0.25 and becomes 0.25*0.25*2.5 = 0.156, so the fade
            // starts slowly.
            frac = frac * frac * (3f - 2f * frac);

            // The game re-lays-out its board when the window is resized, so
            // re-centre the pop-up on it now and then.
            if (now >= _gridNextCheck)
            {
                // Throttled to five checks a second, because PlaceOverGrid searches the scene and
                // walks every tile.
                _gridNextCheck = now + 0.2f;
                PlaceOverGrid();
            }

            // Everything is sized from _rgUnit. With _rgUnit 50 the spinner is 80 px and the
            // shield 144 px square, so the shield texture is built at 144x144.
            float size = _rgUnit * 1.6f;
            // The rounded shield behind the spinner.
            if (_rgBox != null && _rgBoxImg != null)
            {
                float sw = size * 1.8f, sh = size * 1.8f;
                // Rounded up so the texture never has fewer pixels than the rect it fills;
                // EnsureBoxTexture returns at once when the size is unchanged.
                EnsureBoxTexture((int)Math.Ceiling(sw),
                    (int)Math.Ceiling(sh));
                _rgBox.sizeDelta = new Vector2(sw, sh);
                // Alpha is scaled by frac, so the shield fades in together with the spinner.
                _rgBoxImg.color = new Color(BoxR, BoxG, BoxB,
                    BoxA * frac);
            }

            // The spinner itself, turning steadily.
            if (_spRt != null && _spImg != null)
            {
                EnsureSpinTexture((int)Math.Ceiling(size));
                _spRt.sizeDelta = new Vector2(size, size);
                _spImg.color = new Color(1f, 1f, 1f, frac);
                // 1.1 turns per second. At one second, 1.1 % 1 = 0.1 of a turn, or 36 degrees; the
                // minus sign makes it turn clockwise.
                float spinAngle = (now - _ldStart) * 1.1f % 1f * 360f;
                _spRt.localEulerAngles = new Vector3(0, 0, -spinAngle);
            }
        }

        // The shield's texture: as big as the shield is, drawn in real pixels
        // so its edge stays smooth at any size. Clear colour outside a rounded
        // rectangle, with antialiased corners.
        private static void EnsureBoxTexture(int pw, int ph)
        {
            // Clamped to 16..2048 so a tiny or huge layout cannot make a degenerate or oversized
            // texture.
            if (pw < 16) pw = 16; if (pw > 2048) pw = 2048;
            if (ph < 16) ph = 16; if (ph > 2048) ph = 2048;
            // Packs both sides into one int to compare against the cached size; this is unique
            // because ph stays below 4096. For example, 144x144 gives 144*4096+144 = 589968.
            int key = pw * 4096 + ph;
            if (_rgBoxTex != null && _rgBoxTexSize == key) return;
            var pix = new byte[pw * ph * 4];

            float halfW = pw / 2f;
            float halfH = ph / 2f;
            // Corner radius is 32% of the shorter side, so at 100x100 the corners are 32 px.
            float radius = Math.Min(pw, ph) * 0.32f;
            int j, o;
            float s, t, v, w, x, y;
            int m;
            for (j = 0; j < ph; j++)
            {
                for (o = 0; o < pw; o++)
                {
                    // Signed distance to the rounded rectangle, turned into
                    // coverage over one pixel.
                    s = Math.Abs(o + 0.5f - halfW) - (halfW - radius);
                    // s and t are how far the pixel centre lies beyond the straight inner part of
                    // the box, horizontally and vertically. Both are negative inside that core.
                    t = Math.Abs(j + 0.5f - halfH) - (halfH - radius);
                    v = Math.Max(s, 0f);
                    w = Math.Max(t, 0f);
                    // Rounded-box distance: the outside part is the Euclidean length of the
                    // positive s and t, the inside part is the larger of s and t capped at zero,
                    // and the radius is subtracted. In a 100x100 corner pixel, s = t = 31.5, so x
                    // = 44.55 - 32 = 12.55 and the pixel is clear. At the middle of the left edge,
                    // s = 31.5, t = -17.5 and x = -0.5, so the pixel is fully opaque.
                    x = (float)Math.Sqrt(v * v + w * w) + Math.Min(Math.Max(s, t), 0f) - radius;
                    // Coverage falls from 1 to 0 across one pixel around the edge, which gives the
                    // antialiasing.
                    y = 0.5f - x;
                    if (y < 0f) y = 0f; else if (y > 1f) y = 1f;
                    m = (j * pw + o) * 4;
                    // The pixels are white, so the colour set on _rgBoxImg in LoaderTickCore
                    // decides the hue; only alpha carries the shape.
                    pix[m] = 255; pix[m + 1] = 255; pix[m + 2] = 255;
                    pix[m + 3] = (byte)(y * 255f + 0.5f);
                }
            }
            var tex = new Texture2D(pw, ph, TextureFormat.RGBA32, false);
            // Reached by reflection rather than called directly.
            MethodInfo mi = typeof(Texture2D).GetMethod("LoadRawTextureData", new Type[] { typeof(byte[]) });
            // If the method is missing, the new texture is discarded and nothing is cached, so the
            // next tick tries again and the old texture stays in use.
            if (mi == null) { UnityEngine.Object.Destroy(tex); return; }
            mi.Invoke(tex, new object[] { pix });
            // Apply uploads the raw bytes to the GPU; without it the image would show the
            // texture's initial contents.
            tex.Apply();
            // Clamp, so the edge does not pick up pixels from the opposite side.
            try
            {
                PropertyInfo pcw = typeof(Texture).GetProperty("wrapMode");
                if (pcw != null && pcw.PropertyType.IsEnum)
                    pcw.SetValue(tex, Enum.ToObject(pcw.PropertyType, 1), null);
            }
            catch (Exception) { }
            // The old texture is destroyed only after the new one is built, so the image never
            // points at a destroyed texture.
            if (_rgBoxTex != null) UnityEngine.Object.Destroy(_rgBoxTex);
            _rgBoxTex = tex;
            _rgBoxTexSize = key;
            _rgBoxImg.texture = tex;
        }

        // Centres the loader on the game's board, or on the screen when the
        // board cannot be found.
        private static void PlaceOverGrid()
        {
            float sw = Screen.width;
            float sh = Screen.height;
            // Defaults to the screen centre; this is replaced only by a board centre that lies
            // strictly inside the screen.
            float cx = sw / 2f;
            float cy = sh / 2f;
            try
            {
                GridLayoutController[] grids =
                    UnityEngine.Object.FindObjectsByType<GridLayoutController>(FindObjectsSortMode.None);
                if (grids != null && grids.Length > 0 && grids[0] != null)
                {
                    // The FieldInfo for the grid's private tile list is looked up once and cached
                    // in _tileObjField.
                    if (_tileObjField == null)
                        _tileObjField = typeof(GridLayoutController).GetField("_tileObjects",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Only the first grid found is used; when the field is missing or is not an
                    // IList, no tiles are counted and the screen centre is kept.
                    IList tileObjs = _tileObjField != null ? _tileObjField.GetValue(grids[0]) as IList : null;
                    float minX = float.MaxValue, maxX = float.MinValue;
                    float minY = float.MaxValue, maxY = float.MinValue;
                    int found = 0;
                    if (tileObjs != null)
                    {
                        for (int i = 0; i < tileObjs.Count; i++)
                        {
                            Component c = tileObjs[i] as Component;
                            // Inactive tiles and tiles that cannot be projected are left out, so
                            // hidden or off-camera tiles do not stretch the bounding box.
                            if (c == null || !c.gameObject.activeInHierarchy) continue;
                            Vector3 p;
                            if (!ToScreen(c, out p)) continue;
                            if (p.x < minX) minX = p.x;
                            if (p.x > maxX) maxX = p.x;
                            if (p.y < minY) minY = p.y;
                            if (p.y > maxY) maxY = p.y;
                            found++;
                        }
                    }
                    if (found > 0)
                    {
                        // The centre of the bounding box of the tiles' screen positions, not of
                        // their mean, so a board with more tiles on one side is still centred on
                        // its outline.
                        float mx = (minX + maxX) / 2f;
                        float my = (minY + maxY) / 2f;
                        if (mx > 0f && mx < sw && my > 0f && my < sh)
                        {
                            cx = mx;
                            cy = my;
                        }
                    }
                }
            }
            catch (Exception) { }
            if (_rgRoot != null && sw > 0f && sh > 0f)
            {
                // The anchor is a fraction of the screen. A board centred at (960, 600) on a
                // 1920x1080 screen gives an anchor of (0.5, 0.556); min and max are the same
                // point, so the pop-up keeps its own size.
                Vector2 anchor = new Vector2(cx / sw, cy / sh);
                _rgRoot.anchorMin = anchor;
                _rgRoot.anchorMax = anchor;
            }
        }

        private static void LayoutLabel(float fontSize)
        {
            if (_lbl == null) return;
            // _lbl, _lblW, _lblRt and the characters of LabelText are parallel by index; LabelText
            // must have at least as many characters as _lbl has entries.
            for (int i = 0; i < _lbl.Length; i++)
            {
                if (_lbl[i] == null) continue;
                _lbl[i].fontSize = fontSize;
                // The width TMP laid the letter out at, where it can be read.
                float w = 0f;
                try
                {
                    PropertyInfo p = _lbl[i].GetType().GetProperty("preferredWidth",
                        BindingFlags.Public | BindingFlags.Instance);
                    // Read by reflection, and any failure leaves w at 0, so the estimate below is
                    // used instead.
                    if (p != null) w = Convert.ToSingle(p.GetValue(_lbl[i], null));
                }
                catch (Exception) { }
                // Or an estimate from the letter itself.
                char c = LabelText[i];
                float est = c == '.' ? 0.36f : c == 'i' || c == 'l' ? EdgeG
                    : c == 'S' ? 0.74f : 0.7f;
                est *= fontSize;
                // The measured width is kept only when it is positive, no more than twice the font
                // size, and no narrower than the estimate. At font size 20, an 'S' measured at 12
                // px is raised to its 14.8 px estimate.
                if (w <= 0f || w > fontSize * 2f || w < est) w = est;
                // and a touch either side of its own width
                w += fontSize * (c == '.' ? 0.02f : 0.07f);
                _lblW[i] = w;
                // The rect is a further 0.2 font sizes wider than the stored width and 1.4 font
                // sizes tall. In the 'S' example, the width becomes 14.8 + 1.4 = 16.2, the rect
                // 20.2 by 28.
                _lblRt[i].sizeDelta = new Vector2(w + fontSize * 0.2f, fontSize * 1.4f);
            }
        }

        private static bool ToScreen(Component c, out Vector3 sp)
        {
            sp = default(Vector3);
            Vector3 wp = c.transform.position;
            Canvas parent = c.GetComponentInParent<Canvas>();
            Camera cam = null;
            if (parent != null)
            {
                // Render mode is read from the root canvas, because a nested canvas follows its
                // root's mode.
                Canvas root = parent.rootCanvas != null ? parent.rootCanvas : parent;
                // On an overlay canvas a UI element's world position is already in screen pixels,
                // so no camera is needed.
                if (root.renderMode == RenderMode.ScreenSpaceOverlay) { sp = wp; return true; }
                cam = root.worldCamera;
            }
            // With no canvas camera, the main camera is used; with neither, the tile is skipped by
            // PlaceOverGrid.
            if (cam == null) cam = Camera.main;
            if (cam == null) return false;
            sp = cam.WorldToScreenPoint(wp);
            // A negative z means the point is behind the camera, where the projected x and y are
            // not usable.
            return sp.z >= 0f;
        }

        // What the loader should show right now: the phase's own name, the
        // number of steps done in it, and the number it will come to (-1 when
        // it cannot be known).
        private static void StatusParts(out string label, out long target, out long total, out int phase)
        {
            // A null _solveTimer means no solve is running; LoaderHide sets it back to null.
            if (_solveTimer == null) { label = "starting..."; target = 0; total = -1; phase = -1; return; }
            if (!_phaseStarted)
            {
                label = "searching...";
                // Before phases begin, the count is the candidates found so far plus those pruned,
                // with no known end.
                target = _cTiles.Count + _pruned;
                total = -1;
                phase = 0;
                return;
            }
            // The consumable pass is answered for first, so its progress is
            // not read as one of the later phases.
            if (!_phaseDone && _subQueue != null)
            {
                label = "trying consumable tiles";
                target = _subNext;
                total = _subQueue.Count;
                phase = 3;
                return;
            }
            // The checks run in a fixed order: consumables first, then ranking, then scoring, so
            // overlapping flags resolve to the earlier phase. Phase numbers are 3, 1 and 2
            // respectively, and -1 outside any counted phase.
            if (!_phaseDone && _ranking)
            {
                label = "ranking words";
                target = _rankNext;
                total = _rankTotal;
                phase = 1;
                return;
            }
            if (!_phaseDone && _order != null)
            {
                label = "scoring words";
                target = _next;
                total = _order.Length;
                phase = 2;
                return;
            }
            // Reached once _phaseDone is set, or when no phase structure exists yet.
            label = "playing best word...";
            target = 0;
            total = -1;
            phase = -1;
        }

        public static void LoaderHide()
        {
            // Exceptions are swallowed so hiding can never break the caller's cleanup.
            try { LoaderHideCore(); }
            catch (Exception) { }
        }

        private static void LoaderHideCore()
        {

            if (_ldOwnRoot != null) _ldOwnRoot.SetActive(false);
            // Clearing the timer makes StatusParts report "starting..." again.
            _solveTimer = null;
            ReleaseSolveMemory();
        }

        // Drops everything the solve was holding once it has finished, and
        // restores the game's logging.
        private static void ReleaseSolveMemory()
        {
            // The log is restored first, so it is put back even if clearing the fields below
            // throws.
            UnmuteGameLog();
            try
            {
                // New empty collections replace the old ones instead of clearing them, which drops
                // every reference the solve held so the garbage collector can reclaim them, while
                // later code still finds non-null lists.
                _cTiles = new List<List<Tile>>();
                _cSels = new List<List<TileSelection>>();
                _cWords = new List<List<string>>();
                _cEst = new List<long>();
                _cPlan = new List<int[]>();
                _cHasEst = new List<bool>();
                _exactCache = null;
                _seenPaths = null;
                _validCache = null;
                _order = null;
                _subQueue = null;
                _bestIdx = new List<int>();
                _bestRank = new List<long>();
                _options = null;
                _optionsCons = null;
                _consOpt = null;
                ClearSnapshot();
                _sObj = new List<object>();
                _sField = new List<FieldInfo>();
                _sVal = new List<object>();
                _lObj = new List<IList>();
                _lVal = new List<object[]>();
                _aObj = new List<Array>();
                _aVal = new List<Array>();
                _dObj = new List<IDictionary>();
                _dKeys = new List<object[]>();
                _dVals = new List<object[]>();
                _visited = new List<object>();
                _seenBuckets = new Dictionary<int, List<object>>();
                _pcObj = new List<object>();
                _pcField = new List<FieldInfo>();
                _pcVal = new List<object>();
            }
            catch (Exception) { }
            // A full collection is forced so the solve's large caches are freed right away rather
            // than at some later frame.
            try { GC.Collect(); }
            catch (Exception) { }
        }

        private static void ClearSnapshot()
        {
            // The entries are parallel lists: each _sObj entry pairs with the same index of
            // _sField and _sVal, and likewise for lists, arrays and dictionaries, so all of them
            // are cleared together.
            _sObj.Clear(); _sField.Clear(); _sVal.Clear();
            _lObj.Clear(); _lVal.Clear();
            _aObj.Clear(); _aVal.Clear();
            _dObj.Clear(); _dKeys.Clear(); _dVals.Clear();
            // _visited and _seenBuckets are cleared too, so every object is walked again by the
            // next snapshot.
            _visited.Clear();
            _seenBuckets.Clear();
        }

        // Walks only the well-known entry points: the player's items, the
        // character's item, the items scattered on tiles, the player, its run
        // progress, every boss modifier, every tile, the removed consumable
        // tiles and the grid.
        private static void TakeSnapshot()
        {
            // The game assembly is recorded first because IsGameObjectType compares against it
            // during the walk.
            ClearSnapshot();
            _gameAsm = typeof(Tile).Assembly;
            var items = new List<Item>();
            // Each accessor has its own try, so one failing getter does not stop the rest of the
            // snapshot.
            try { AddItems(items, _player.GetAllItems(false)); } catch (Exception) { }
            try
            {
                Character ch = _player.GetCharacter();
                if (ch != null) AddItem(items, ch.GetCharacterItem());
            }
            catch (Exception) { }
            for (int i = 0; i < _tiles.Count; i++)
            {
                try { AddItem(items, _tiles[i].ScatteredItem); } catch (Exception) { }
            }
            // Items are captured first and at the greatest depth: Seen makes the first visit win,
            // so an item also reachable from a tile still gets the deeper depth-2 walk.
            for (int i = 0; i < items.Count; i++) Capture(items[i], 2);
            // The player and grid are captured at depth 0: their fields are recorded and their
            // lists, arrays and dictionaries are copied, but the game objects those contain are
            // not walked.
            Capture(_player, 0);
            try { Capture(_player.CurrentRunProgress, 0); } catch (Exception) { }
            for (int i = 0; i < _bosses.Count; i++) Capture(_bosses[i], 1);
            for (int i = 0; i < _tiles.Count; i++) Capture(_tiles[i], 1);
            for (int i = 0; i < _consCopy.Count; i++)
                if (_consCopy[i] != null) Capture(_consCopy[i], 1);
            Capture(_grid, 0);
        }

        private static void AddItems(List<Item> into, List<Item> src)
        {
            if (src == null) return;
            for (int i = 0; i < src.Count; i++) AddItem(into, src[i]);
        }

        private static void AddItem(List<Item> into, Item it)
        {
            if (it == null) return;
            // Reference equality, not Equals, decides duplicates; this also stops a container that
            // holds itself from recursing forever.
            for (int i = 0; i < into.Count; i++) if (ReferenceEquals(into[i], it)) return;
            into.Add(it);
            // Items that carry other items: those are captured too.
            var ram = it as RandomAccessMemory;
            // Container items are expanded recursively, so an item inside a frozen item inside a
            // memory is collected as well.
            if (ram != null) AddItems(into, ram.ItemsInMemory);
            var fk = it as Frankenstein;
            if (fk != null) AddItems(into, fk.StitchedItems);
            var sn = it as Snapshot;
            if (sn != null) AddItem(into, sn.SnapshottedItem);
            var ice = it as IceCube;
            if (ice != null) AddItem(into, ice.FrozenItem);
        }

        private static bool Seen(object o)
        {
            // The identity hash and ReferenceEquals are used, so a game type that overrides Equals
            // or GetHashCode cannot make two objects look like one.
            int h = RuntimeHelpers.GetHashCode(o);
            List<object> bucket;
            if (!_seenBuckets.TryGetValue(h, out bucket))
            {
                bucket = new List<object>(1);
                _seenBuckets[h] = bucket;
            }
            for (int i = 0; i < bucket.Count; i++)
                if (ReferenceEquals(bucket[i], o)) return true;
            bucket.Add(o);
            // Returns false only on the first visit, and marks the object as visited in the same
            // call.
            return false;
        }

        // Types defined in the game's own assembly. Never Unity's own Object,
        // and never a value type, string or delegate.
        private static bool IsGameObjectType(Type t)
        {
            // Only types that pass this check are walked into by Capture; every other value is
            // recorded as it is.
            if (t == null || t.IsValueType || t == typeof(string)) return false;
            if (t.Assembly != _gameAsm) return false;
            // Unity objects are excluded, so the walk never reads or writes engine-owned
            // components through reflection.
            if (typeof(UnityEngine.Object).IsAssignableFrom(t)) return false;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            return true;
        }

        private static void Capture(object o, int depth)
        {
            // depth is the remaining budget of game-object hops; an object reached at depth 0 has
            // its fields recorded, but the game objects those fields point to are not walked.
            if (o == null || depth < 0) return;
            if (Seen(o)) return;
            // Walks up the class chain with DeclaredOnly, so private fields of base classes are
            // included and each field appears once.
            for (Type ct = o.GetType(); ct != null && ct != typeof(object); ct = ct.BaseType)
            {
                foreach (FieldInfo f in ct.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Constants are skipped because they cannot be set back.
                    if (f.IsLiteral) continue;
                    object v;
                    try { v = f.GetValue(o); } catch (Exception) { continue; }
                    // The value is recorded before recursing, so RestoreSnapshot can restore the
                    // reference even when the referenced object is walked too.
                    _sObj.Add(o); _sField.Add(f); _sVal.Add(v);
                    if (v == null) continue;
                    CaptureContents(v, depth);
                }
            }
        }

        private static void CaptureContents(object v, int depth)
        {
            var col0 = v as ICollection;
            // Collections larger than MaxCollection are neither copied nor walked, which bounds
            // the snapshot's size; their contents are then outside the snapshot.
            if (col0 != null && col0.Count > MaxCollection) return;
            Array arr = v as Array;
            // Arrays are tested before IList because arrays implement IList but are fixed-size, so
            // they must be restored with Array.Copy instead of Clear and Add.
            if (arr != null)
            {
                if (Seen(arr)) return;
                // The clone is shallow: the elements' references are kept, and element objects are
                // covered only by the walk below.
                _aObj.Add(arr); _aVal.Add((Array)arr.Clone());
                if (depth > 0)
                    for (int i = 0; i < arr.Length; i++)
                    {
                        object e = arr.GetValue(i);
                        // Elements are walked only when they are game types, and with one less
                        // depth, so an array on a depth-2 item walks its elements at depth 1.
                        if (e != null && IsGameObjectType(e.GetType())) Capture(e, depth - 1);
                    }
                return;
            }
            IList list = v as IList;
            if (list != null)
            {
                if (Seen(list)) return;
                object[] copy = new object[list.Count];
                // The copy is taken before walking, and the walk iterates over the copy rather
                // than the live list.
                list.CopyTo(copy, 0);
                _lObj.Add(list); _lVal.Add(copy);
                if (depth > 0)
                    for (int i = 0; i < copy.Length; i++)
                    {
                        object e = copy[i];
                        if (e != null && IsGameObjectType(e.GetType())) Capture(e, depth - 1);
                    }
                return;
            }
            IDictionary dict = v as IDictionary;
            if (dict != null)
            {
                if (Seen(dict)) return;
                object[] ks = new object[dict.Count], vs = new object[dict.Count];
                dict.Keys.CopyTo(ks, 0); dict.Values.CopyTo(vs, 0);
                // Keys and values are copied but never walked, so objects held only in
                // dictionaries keep their internal state.
                _dObj.Add(dict); _dKeys.Add(ks); _dVals.Add(vs);
                return;
            }
            if (depth > 0 && IsGameObjectType(v.GetType())) Capture(v, depth - 1);
        }

        // Remembers every field of the given selections, so a simulation that
        // changes them can put them back.
        private static void CaptureSelections(List<TileSelection> sels)
        {
            // Only one set of selections is held at a time; each call replaces the previous
            // capture.
            _pcObj.Clear(); _pcField.Clear(); _pcVal.Clear();
            // The field list is looked up once and cached in _selFields.
            if (_selFields == null)
                _selFields = typeof(TileSelection).GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < sels.Count; i++)
            {
                object o = sels[i];
                if (o == null) continue;
                for (int k = 0; k < _selFields.Length; k++)
                {
                    if (_selFields[k].IsLiteral) continue;
                    // The three lists grow together inside the try. If GetValue throws after the
                    // first two Adds, the lists fall out of step.
                    try { _pcObj.Add(o); _pcField.Add(_selFields[k]); _pcVal.Add(_selFields[k].GetValue(o)); }
                    catch (Exception) { }
                }
            }
        }

        // Writes back the selection fields that have changed since
        // CaptureSelections.
        private static void RestoreSelections()
        {
            for (int i = 0; i < _pcObj.Count; i++)
            {
                try
                {
                    object v = _pcField[i].GetValue(_pcObj[i]);
                    // Boxed value types are never the same reference, so the Equals check on the
                    // next line is what spots an unchanged number or struct.
                    if (ReferenceEquals(v, _pcVal[i])) continue;
                    if (_pcVal[i] != null && _pcVal[i].GetType().IsValueType && _pcVal[i].Equals(v)) continue;
                    _pcField[i].SetValue(_pcObj[i], _pcVal[i]);
                }
                catch (Exception) { }
            }
        }

        // Whether the snapshot still holds exactly the game's current state.
        // Bails at the first mismatch, so a swapped reference (identity first)
        // or a changed value costs only a few operations.
        private static bool SnapshotStillCurrent()
        {
            // With no snapshot, or an empty one, the answer is false, so the caller cannot treat
            // missing data as current.
            if (!_snapTaken || _sObj.Count == 0) return false;
            try
            {
                for (int i = 0; i < _sObj.Count; i++)
                {
                    object v = _sField[i].GetValue(_sObj[i]);
                    object o = _sVal[i];
                    // Identity is tried first, then value equality for value types only; a
                    // reference field pointing to a different but equal object counts as a change.
                    if (ReferenceEquals(v, o)) continue;
                    if (o != null && o.GetType().IsValueType && o.Equals(v)) continue;
                    return false;
                }
                for (int i = 0; i < _lObj.Count; i++)
                {
                    IList l = _lObj[i]; object[] c = _lVal[i];
                    // A count change is caught before any element comparison.
                    if (l.Count != c.Length) return false;
                    for (int k = 0; k < c.Length; k++)
                        if (!ReferenceEquals(l[k], c[k]) && !object.Equals(l[k], c[k])) return false;
                }
                for (int i = 0; i < _aObj.Count; i++)
                {
                    Array a = _aObj[i], c = _aVal[i];
                    if (a.Length != c.Length) return false;
                    for (int k = 0; k < a.Length; k++)
                    {
                        object av = a.GetValue(k), cv = c.GetValue(k);
                        if (!ReferenceEquals(av, cv) && !object.Equals(av, cv)) return false;
                    }
                }
                for (int i = 0; i < _dObj.Count; i++)
                {
                    IDictionary d = _dObj[i];
                    if (d.Count != _dKeys[i].Length) return false;
                    for (int k = 0; k < _dKeys[i].Length; k++)
                        if (!d.Contains(_dKeys[i][k]) || !object.Equals(d[_dKeys[i][k]], _dVals[i][k])) return false;
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        private static void RestoreSnapshot()
        {
            // Lists, arrays and dictionaries are restored in place before the fields, so when the
            // fields below point back to the original collection instances, those instances
            // already hold their original contents.
            for (int i = 0; i < _lObj.Count; i++)
            {
                IList l = _lObj[i];
                try
                {
                    object[] c = _lVal[i];
                    // A list that was not touched is left as it is; only a
                    // change pays the cost of the Clear below.
                    bool same = l.Count == c.Length;
                    if (same)
                        for (int k = 0; k < c.Length; k++)
                            if (!ReferenceEquals(l[k], c[k]) && !object.Equals(l[k], c[k]))
                            {
                                same = false;
                                break;
                            }
                    if (!same)
                    {
                        l.Clear();
                        for (int k = 0; k < c.Length; k++) l.Add(c[k]);
                    }
                }
                catch (Exception) { }
            }
            for (int i = 0; i < _aObj.Count; i++)
            {
                try
                {
                    // An array is refilled only when its length still matches; a field that now
                    // holds a different array is set back to the original by the field pass below.
                    if (_aObj[i].Length == _aVal[i].Length)
                        Array.Copy(_aVal[i], _aObj[i], _aVal[i].Length);
                }
                catch (Exception) { }
            }
            for (int i = 0; i < _dObj.Count; i++)
            {
                IDictionary d = _dObj[i];
                try
                {
                    object[] ks = _dKeys[i], vs = _dVals[i];
                    bool same = d.Count == ks.Length;
                    if (same)
                        for (int k = 0; k < ks.Length; k++)
                            if (!d.Contains(ks[k]) || !object.Equals(d[ks[k]], vs[k]))
                            {
                                same = false;
                                break;
                            }
                    if (!same)
                    {
                        d.Clear();
                        // The dictionary is cleared and rebuilt from the saved pairs, which
                        // removes any keys the experiment added.
                        for (int k = 0; k < ks.Length; k++) d[ks[k]] = vs[k];
                    }
                }
                catch (Exception) { }
            }
            // The field pass runs last, so a field the experiment pointed at a new collection is
            // reset to the original collection restored above.
            for (int i = 0; i < _sObj.Count; i++)
            {
                try
                {
                    FieldInfo f = _sField[i];
                    object cur = f.GetValue(_sObj[i]);
                    object o = _sVal[i];
                    // Skip what the experiments did not change.
                    if (ReferenceEquals(cur, o)) continue;
                    // Unchanged values are skipped, so setters are not hit and no write happens
                    // for fields left alone.
                    if (o != null && o.GetType().IsValueType && o.Equals(cur)) continue;
                    f.SetValue(_sObj[i], o);
                }
                catch (Exception) { }
            }
        }

        private static void Log(string s)
        {
            // The report gets the same line even if MelonLoader's logger throws.
            try { MelonLogger.Msg("Auto Solver: " + s); }
            catch (Exception) { }
            Record("Auto Solver: " + s);
        }

        // The game's logging is limited to warnings and worse during the
        // solve, and put back afterwards.
        private static void MuteGameLog()
        {
            // The guard keeps a second call from saving the already-muted filter as the value to
            // restore later.
            if (_logMuted) return;
            try
            {
                if (_logFilter == null)
                {
                    // Debug.unityLogger and its filterLogType are found by reflection once, and
                    // the logger and property are cached for later calls.
                    Type dbg = typeof(UnityEngine.Object).Assembly.GetType("UnityEngine.Debug");
                    PropertyInfo pl = dbg != null
                        ? dbg.GetProperty("unityLogger", BindingFlags.Public | BindingFlags.Static) : null;
                    _logger = pl != null ? pl.GetValue(null, null) : null;
                    // Without a logger or filter property it returns before setting _logMuted, so
                    // UnmuteGameLog does nothing.
                    if (_logger == null) return;
                    _logFilter = _logger.GetType().GetProperty("filterLogType",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (_logFilter == null) return;
                }
                _savedFilter = _logFilter.GetValue(_logger, null);
                _logFilter.SetValue(_logger, Enum.ToObject(_logFilter.PropertyType, (int)LogType.Warning), null);
                _logMuted = true;
            }
            catch (Exception) { }
        }

        private static void UnmuteGameLog()
        {
            if (!_logMuted) return;
            // The flag is cleared before restoring, so a failed restore is not attempted again on
            // every later call.
            _logMuted = false;
            try { _logFilter.SetValue(_logger, _savedFilter, null); }
            catch (Exception) { }
        }

        // --- the solve report ---
        // Everything that goes through Log, plus the game's errors while a
        // solve runs, is kept in memory and written to
        // UserData/AutoSolver_last_solve.txt. Read it there if a solve ever
        // misbehaves.
        private static void StartReport()
        {
            // Muting happens before the hook is added, and OnUnityLog still sees messages below
            // the filter as well as errors, since the filter does not stop errors and exceptions.
            MuteGameLog();
            // The report holds only the current solve; earlier lines are dropped here and the file
            // is overwritten on the next Record.
            _report.Clear();
            // Ninety seconds, so errors raised shortly after the solve has
            // returned are still in the report.
            _captureUntil = Time.unscaledTime + 90f;
            HookUnityLog();
            Record("solve started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        private static void Record(string line)
        {
            try
            {
                // Lines beyond the 500th are dropped silently, so a flood of
                // game errors cannot grow the report without bound.
                if (_report.Count >= 500) return;
                _report.Add(line);
                // The path is worked out once. If that fails, _reportPath stays null and lines are
                // kept in memory only.
                if (!_reportPathTried)
                {
                    _reportPathTried = true;
                    try
                    {
                        Type env = typeof(MelonLogger).Assembly.GetType("MelonLoader.Utils.MelonEnvironment");
                        PropertyInfo p = env != null
                            ? env.GetProperty("UserDataDirectory", BindingFlags.Public | BindingFlags.Static) : null;
                        string dir = p != null ? (string)p.GetValue(null, null) : null;
                        // When MelonLoader's user data folder cannot be read, a UserData folder
                        // under the working directory is used.
                        if (string.IsNullOrEmpty(dir)) dir = System.IO.Path.Combine(
                            Environment.CurrentDirectory, "UserData");
                        System.IO.Directory.CreateDirectory(dir);
                        _reportPath = System.IO.Path.Combine(dir, "AutoSolver_last_solve.txt");
                    }
                    catch (Exception) { _reportPath = null; }
                }
                if (_reportPath != null)
                    System.IO.File.WriteAllText(_reportPath, string.Join("\r\n", _report.ToArray()) + "\r\n");
            }
            catch (Exception) { }
        }

        private static void HookUnityLog()
        {
            if (_unityHooked) return;
            // The flag is set before trying, so the handler is added at most once per session,
            // even when the attempt fails; _captureUntil, not unhooking, ends capture after each
            // solve.
            _unityHooked = true;
            try
            {
                Type app = typeof(UnityEngine.Object).Assembly.GetType("UnityEngine.Application");
                EventInfo ev = app != null ? app.GetEvent("logMessageReceived",
                    BindingFlags.Public | BindingFlags.Static) : null;
                // OnUnityLog must stay public and static with the (string, string, LogType)
                // signature, or this lookup or CreateDelegate fails and game errors are not
                // recorded.
                MethodInfo cb = typeof(Compat).GetMethod("OnUnityLog",
                    BindingFlags.Public | BindingFlags.Static);
                if (ev != null && cb != null)
                    ev.AddEventHandler(null, Delegate.CreateDelegate(ev.EventHandlerType, cb));
                else Record("(couldn't listen for game errors)");
            }
            catch (Exception e) { Record("(couldn't listen for game errors: " + e.Message + ")"); }
        }

        public static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            try
            {
                // Only errors, asserts and exceptions are kept; ordinary logs and warnings are
                // ignored.
                if (type == LogType.Log || type == LogType.Warning) return;
                if (Time.unscaledTime > _captureUntil) return;
                string st = stackTrace ?? "";
                // Traces are cut to 1500 characters and indented under their message, so one long
                // trace cannot take the report's line budget.
                if (st.Length > 1500) st = st.Substring(0, 1500);
                Record("GAME " + type + ": " + condition + "\r\n    " + st.Replace("\n", "\r\n    "));
                // A game error whose trace passes through AutoSolver is also shown on
                // MelonLoader's console, pointing to the report file.
                if (st.IndexOf("AutoSolver", StringComparison.Ordinal) >= 0)
                    MelonLogger.Error("Auto Solver: the solve hit a game error: " + condition
                        + " (details in UserData/AutoSolver_last_solve.txt)");
            }
            catch (Exception) { }
        }

    }
}
