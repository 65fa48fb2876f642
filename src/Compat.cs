/*
 * Prepares the solver's state for one grid. Begin resets the timers, memory baselines and
 * counters, keeps the grid, player and selection manager, and then builds per-tile data in a fixed
 * order: the tile list and index, an inventory cache, the strings each tile can stand for at each
 * word position, and which tiles must use the game's own movement query. LetterOptions and
 * IsSpecialMove read that data during the search, and both look tiles up through the index built
 * in Begin. Game calls that may throw are wrapped, so a failing tile falls back to a cautious
 * default instead of stopping setup. NextTiles and BuildMovement swap the selection manager's
 * private selection list for the candidate path while the game's next-tile query runs, then put
 * the original back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AutoSolver
{
    public static partial class Compat
    {
        static GridData _grid;
        static Player _player;
        static TileSelectionManager _tsm;
        static List<BossModifier> _bosses;
        static List<HistoricWord> _prev;
        static int _gridNumber;

        /// <summary>
        /// The grid's available tiles in the order the game returned them; a tile's position here
        /// is its index into every per-tile array below.
        /// </summary>
        static List<Tile> _tiles;
        /// <summary>
        /// Maps each tile to its position in _tiles; if the same tile appears twice, the first
        /// position is kept.
        /// </summary>
        static Dictionary<Tile, int> _index;
        static InventoryCache _cacheAll;
        /// <summary>
        /// For each tile and each word position from 0 to MaxLen-1, the lowercase strings the tile
        /// may stand for. An empty list marks a wildcard at that position, null means no letters
        /// are known, and a list holding only "" marks a lowercase tile.
        /// </summary>
        static List<string>[][] _options;
        /// <summary>
        /// Tiles whose fit in a word can't be settled from _options alone, so a candidate word
        /// using them needs the full word check.
        /// </summary>
        static bool[] _needsExact;
        /// <summary>
        /// Tiles whose next steps must come from the game's own movement query rather than from the
        /// eight surrounding tiles.
        /// </summary>
        static bool[] _special;
        /// <summary>
        /// When set, every tile counts as special, whatever _special holds.
        /// </summary>
        static bool _allSpecial;
        static bool _strong;
        static bool _hasHoneypot;
        static bool _michaelFinal;

        static Dictionary<string, SubmittedWords> _validCache;
        static bool _snapTaken;
        static long _exactMs;
        static int _exactCount;
        static int _exactFallbacks;

        static bool _loggedScoreError;

        static System.Diagnostics.Stopwatch _sw;
        static System.Diagnostics.Stopwatch _solveTimer;

        static MethodInfo _matchChar;
        static bool _matchCharLookedUp;
        /// <summary>
        /// Number of word positions stored per tile; LetterOptions returns null for any position
        /// outside 0 to 24.
        /// </summary>
        const int MaxLen = 25;
        const long ExactBudgetMs = 2500;
        /// <summary>
        /// Filled by BuildMovement; IsDominoTile reads it so the neighbour comparison can leave
        /// these tiles out.
        /// </summary>
        static bool[] _isDomino;
        /// <summary>
        /// Reflected handle to the selection manager's private selection list; _selFieldTried makes
        /// the lookup run only once, even when it fails.
        /// </summary>
        static FieldInfo _selField;
        static bool _selFieldTried;

        // The Config-screen numbers, read once per grid.
        static object _eSearchSec, _eScoreSec, _eUnlimited, _ePowSec, _eFrameMs,
            _eSkipFreeze, _eFreezeMs, _eFreezeBudget, _ePace, _eFast,
            _eConsSec, _eWild, _eMaxWords, _eMemMb, _eStopKey, _eSpinner, _eReset;

        static bool _tUnlimited;
        static float _nextTuneRead;
        static bool _stopRequested;
        static bool _memStop;         // the memory cap ended this grid's search
        static long _memBase;         // GC-tracked memory when the grid started
        static long _procBase;        // mono heap size when the grid started
        static int _beats;
        // Mono's heap size through Unity's Profiler class. Looked up once; null if not found.
        static MethodInfo _monoHeapSize;
        static bool _monoHeapTried;
        static object _eUseConsReset;
        static FieldInfo _searchingField;
        static Type _uiType;
        static bool _keyPrefsTried;
        static object _solveKeyEntry, _extraKeyEntry, _useConsEntry;
        static PropertyInfo _boxedValueProp;
        static int _extraKey;
        static float _nextKeyRead;

        static List<int[]> _tc;
        static List<bool> _trieIsWord;
        static string[] _lowStr;
        static bool _lowOn;
        static float[] _numVal;
        static bool _ngOn;
        static int[][] _numMask;
        static bool _lenOn;

        const int AllLengths = -1;
        static int _stretch;
        static string[] _tileStr;
        static bool[] _tileLowCase;
        static int[] _cMask;
        static int[] _cBase;
        static int[] _cKids;
        static FieldInfo _trieField;
        static long _activeBefore, _lastInSlice, _startAt;
        static long _shareMs;
        static int _startsBegun, _startsCut;
        static int _fairTick;
        static bool _startCut;
        const int PowerStartWeight = 4;
        static int[] _startW;
        static bool[] _started;
        static int _weightLeft;
        static int _powerStarts;

        const int PowMaxWordsPerStart = 4000;
        const int PowStrongWordsPerStart = 1200;
        static int _powCap;

        static bool _powDone;
        static List<int> _powJobs;
        static List<string>[] _powWords;
        static int _powJob, _powWord;
        static int _powTried, _powFound;
        static int _powNodes, _powChecks, _powAsks;
        const int PowWordSteps = 2500;
        const int PowWordStepsStrong = 500;
        static int _powWordNodes;
        static int _powDropped;
        static int _powBudgetNow;
        static bool _powAbort;
        static int[] _powPtr;
        static int _powLen;
        static int _powWildStarts;
        const int PowMemoDepth = 5;
        static long _powMs;
        static List<bool> _powIsWord;

        static int _marks;
        static string[][] _brk;
        static bool _brOn;
        const char BrSep = '\u0001';
        static double _goldMult;
        static bool _wireItems;
        static double _flashMult;
        static double _impMult;
        static string _lastWhy = "";

        static int _checkErrors;

        static Dictionary<string, List<string>> _wordsFor;
        static int _fastChecks, _fastMisses;
        static List<string> _pendingWords;

        static List<Tile> _hintTiles;
        static string[] _hintReps;
        static WordTrie _hintTrie;
        static float _hintAt;

        static bool _hookTried;
        static bool _hookOn;
        static MethodInfo _fastScore, _stepMi;

        static bool _searchFailed;
        static object _searchFailedFor;
        const int KeepBest = 25;

        static int[] _order;
        static int _next;
        static bool _phaseStarted;
        static bool _phaseDone;
        static bool _phaseCapped;
        static long _phaseMs;
        static int _phaseScored;
        static int _phaseInvalid;
        static int _pruned;
        static int _skippedSlow;
        static int _slowWords;
        static long _lastValMs, _lastCalcMs, _lastRestMs;
        static long _lastReplayMs, _lastPlanValMs, _sumValMs, _sumCalcMs, _sumRestMs;
        static float _paceUntil;
        static long _slowSpentMs;
        static bool _slowHadSpecial, _slowHadPlain, _slowCapped;
        static Dictionary<string, long> _exactCache;
        static HashSet<string> _seenPaths;
        static bool _twoWrongs;

        const int InlineEstimateFrom = 8000;
        static object _state;
        static int _backfill;

        static bool _ranking;
        static bool _rankDone;
        static bool _orderChecked;
        static int _rankNext;
        static int _rankTotal;
        static long _rankMs;
        static bool _gridHasWire;
        static int _poweredScored;
        static long _bestPoweredRank;
        static long _bestPoweredScore;

        static List<string>[][] _consOpt;
        static bool[] _consWild;
        static bool[] _replaceable;
        static List<string>[][] _optionsCons;
        static bool _consMode;
        static int _wildCap;

        static int _planSteps;
        const int MaxPlanSteps = 20000;

        const int SubTop = 25;
        static List<int[]> _subQueue;
        static int _subNext;
        static bool _subDone;
        static long _subMs;
        static int _subTried;

        static int[] _gPlan;
        static long _gRank;

        static int _bestPlanIdx;
        static long _bestPlanRank;
        static List<Tile> _bestPlanTiles;
        static int[] _bestPlanPlan;
        static string _bestPlanWord;

        static GameObject _ldRoot, _ldOwnRoot;
        static Canvas _ldParent;
        static RectTransform _ldSeg;
        static TMP_Text _ldText;
        static float _ldStart, _ldLastText;
        static bool _ldFailed;

        const int RingTiles = 8;
        static RectTransform[] _rgFace;
        static RectTransform[] _rgEdge;
        static Image[] _rgFaceImg, _rgEdgeImg;
        static RectTransform _rgRoot;
        static TMP_Text[] _rgTxt;
        static float _rgUnit;
        static RectTransform _rgBox;
        static RawImage _rgBoxImg;
        static Texture2D _rgBoxTex;
        static int _rgBoxTexSize;

        const float BoxR = 0.16f, BoxG = 0.16f, BoxB = 0.17f, BoxA = 0.85f;
        const string RingWord = "THINKING";
        const float FaceR = 0.95f, FaceG = 0.9f, FaceB = 0.78f;
        const float LitR = 1f, LitG = 0.97f, LitB = 0.88f;
        const float EdgeR = 0.55f, EdgeG = 0.4f, EdgeB = 0.26f;
        const string LabelText = "Solving...";

        static TextMeshProUGUI[] _lbl;
        static RectTransform[] _lblRt;
        static float[] _lblW;
        static RectTransform _spRt;
        static RawImage _spImg;
        static Texture2D _spTex;
        static int _spTexPx;
        static double _dispCount;
        static float _dispLast;
        static float _gridNextCheck;
        static FieldInfo _tileObjField;

        static Assembly _gameAsm;
        const int MaxCollection = 256;
        static FieldInfo[] _selFields;
        static string _reportPath;
        static bool _reportPathTried;

        static bool _unityHooked;

        // Marks a push that swapped nothing; _swapList is the one list pushed paths are copied into.
        static readonly object NoSwap = new object();
        static readonly List<TileSelection> _swapList = new List<TileSelection>();

        static System.Diagnostics.Stopwatch _beatSw = new System.Diagnostics.Stopwatch(), _memSw = new System.Diagnostics.Stopwatch(),
            _sliceSw = new System.Diagnostics.Stopwatch(), _powSlice = new System.Diagnostics.Stopwatch(),
            _wsw = new System.Diagnostics.Stopwatch(), _slice = new System.Diagnostics.Stopwatch(),
            _psw = new System.Diagnostics.Stopwatch(), _subSlice = new System.Diagnostics.Stopwatch();

        // The Config-screen values as ReadTuning last read them. The frame budget is read before
        // the first solve, so it starts at its recommended value.
        static int _tSearchSec, _tScoreSec, _tPowSec, _tFrameMs = 9, _tFreezeMs, _tFreezeBudgetMs, _tConsSec, _tWild, _tMaxWords, _tMemMb;
        static bool _tSkipFreeze, _tPace, _tFastCheck, _tStopKey, _tSpinner;
        static int _solveKey;
        static long _exactStopAt;

        // Per-depth search state, one slot per depth 0..25.
        static float[] _lastNum = new float[26];
        static int[] _lenMask = new int[26], _kept = new int[26], _upRun = new int[26], _loRun = new int[26],
            _low = new int[26], _subUsed = new int[26], _powBucket = new int[26];
        static string[] _upLast = new string[26], _loLast = new string[26], _brStack = new string[26];
        static bool[] _wildAtPos = new bool[25];

        static List<string> _dropOpt = new List<string>(), _report = new List<string>();
        static Dictionary<int, List<string>> _optCache;
        static Dictionary<long, List<TileSelection>> _powMoves = new Dictionary<long, List<TileSelection>>();
        static List<Tile> _powTiles = new List<Tile>(), _cons = new List<Tile>(), _consCopy = new List<Tile>();
        static List<TileSelection> _powSels = new List<TileSelection>();
        static int _powMaxWord, _minWordLen, _maxWordLen, _bestPoweredIdx, _gCand;
        static float _lblLaidUnit;

        // Candidates, parallel by index; Prune and ReleaseSolveMemory replace them.
        static List<List<Tile>> _cTiles = new List<List<Tile>>();
        static List<List<TileSelection>> _cSels = new List<List<TileSelection>>();
        static List<List<string>> _cWords = new List<List<string>>();
        static List<long> _cEst = new List<long>();
        static List<int[]> _cPlan = new List<int[]>();
        static List<bool> _cHasEst = new List<bool>();
        static List<int> _bestIdx = new List<int>();
        static List<long> _bestRank = new List<long>();

        // The snapshot of game state (see TakeSnapshot), in parallel lists.
        static List<object> _sObj = new List<object>(), _sVal = new List<object>(), _visited = new List<object>(),
            _pcObj = new List<object>(), _pcVal = new List<object>();
        static List<FieldInfo> _sField = new List<FieldInfo>(), _pcField = new List<FieldInfo>();
        static List<System.Collections.IList> _lObj = new List<System.Collections.IList>();
        static List<object[]> _lVal = new List<object[]>(), _dKeys = new List<object[]>(), _dVals = new List<object[]>();
        static List<Array> _aObj = new List<Array>(), _aVal = new List<Array>();
        static List<System.Collections.IDictionary> _dObj = new List<System.Collections.IDictionary>();
        static Dictionary<int, List<object>> _seenBuckets = new Dictionary<int, List<object>>();

        static float _captureUntil;
        static object _logger;
        static PropertyInfo _logFilter;
        static object _savedFilter;
        static bool _logMuted;

        /// <summary>
        /// Must run before each grid's search, because it clears every per-grid flag and counter.
        /// The build order matters. _tiles and _index come first, since every later step finds
        /// tiles by index. _cacheAll is built before BuildOptions, because LettersFor and
        /// IsWildcardAt consult it, and BuildOptions allocates the _needsExact array that
        /// LettersFor writes into.
        /// </summary>
        public static void Begin(GridData grid, Player player, TileSelectionManager tsm, List<BossModifier> bosses, List<HistoricWord> prev, int gridNumber)
        {
            StartReport();
            ReadTuning(true);
            _hintTiles = null;
            _hintTrie = null;
            InstallWordCheckHook();
            _stopRequested = false;
            _memStop = false;
            _exactStopAt = -1;
            try
            {
                // Passing false reads managed memory without forcing a collection. If the read
                // fails, the baseline is 0.
                _memBase = GC.GetTotalMemory(false);
            }
            catch (Exception)
            {
                _memBase = 0;
            }
            // ProcMem returns 0 when Unity's profiler method can't be found or called.
            _procBase = ProcMem();
            _beats = 0;
            _beatSw.Reset();
            _memSw.Reset();
            _gridHasWire = false;
            _strong = false;
            _checkErrors = 0;
            _grid = grid;
            _player = player;
            _tsm = tsm;
            // Null lists become empty lists, so later code can loop over them without null checks.
            _bosses = bosses ?? new List<BossModifier>();
            _prev = prev ?? new List<HistoricWord>();
            _gridNumber = gridNumber;
            // A new cache for each grid, because validity results depend on this grid's tiles and
            // items.
            _validCache = new Dictionary<string, SubmittedWords>();
            _snapTaken = false;
            _exactMs = 0;
            _exactCount = 0;
            _exactFallbacks = 0;
            _sw = new System.Diagnostics.Stopwatch();
            // This stopwatch times only Begin for the closing log line; _solveTimer keeps running
            // for the whole solve.
            System.Diagnostics.Stopwatch setup = System.Diagnostics.Stopwatch.StartNew();
            _solveTimer = System.Diagnostics.Stopwatch.StartNew();
            ClearSnapshot();
            ResetCandidates();

            _tiles = new List<Tile>();
            try
            {
                // If the game call throws or returns null, _tiles stays empty, and every per-tile
                // array built later has length zero.
                List<Tile> available = grid.GetAvailableTiles();
                if (available != null)
                    _tiles.AddRange(available);
            }
            catch (Exception)
            {
            }
            _index = new Dictionary<Tile, int>();
            for (int i = 0; i < _tiles.Count; i++)
            {
                if (!_index.ContainsKey(_tiles[i]))
                    _index[_tiles[i]] = i;
            }

            _cacheAll = null;
            try
            {
                // If this fails, _cacheAll stays null. LettersFor then skips the game's matcher
                // and keeps only the tile's own letters, and IsWildcardAt skips its cache-based
                // checks.
                _cacheAll = new InventoryCache(_tiles, grid);
            }
            catch (Exception e)
            {
                Log("could not build inventory cache: " + e.Message);
            }

            _hasHoneypot = false;
            try
            {
                _hasHoneypot = player.GetUnpackedItemsOfType(typeof(Honeypot), false).Count > 0;
            }
            catch (Exception)
            {
            }
            SetupGoldStar(player);
            SetupWireItems(player);

            _michaelFinal = false;
            try
            {
                // Only the first active boss modifier is checked; _michaelFinal is set only when
                // it is a MichaelBoss whose summoned bosses are defeated.
                if (player.ActiveBossModifiers != null && player.ActiveBossModifiers.Count > 0)
                {
                    MichaelBoss michael = player.ActiveBossModifiers[0] as MichaelBoss;
                    if (michael != null && michael.SummonedBossesDefeated)
                        _michaelFinal = true;
                }
            }
            catch (Exception)
            {
            }

            BuildOptions();
            SetupLower();
            BuildMovement();
            BuildConsumables();

            // These totals are used only in the log line below.
            int exact = 0;
            int special = 0;
            for (int i = 0; i < _tiles.Count; i++)
            {
                if (_needsExact[i]) exact++;
                if (_special[i]) special++;
            }
            Log("grid has " + _tiles.Count + " tiles; " + special + " use the game's own movement"
                + (_allSpecial ? " (all, because of a movement item/tile)" : "")
                + "; " + exact + " tiles need the full word check; setup took " + setup.ElapsedMilliseconds + "ms.");
        }

        /// <summary>
        /// Returns the strings the tile can stand for at word position pos. It returns null for a
        /// tile not indexed in Begin, before options exist, or for a position outside 0 to 24. In
        /// consumable mode, the consumable-adjusted row is used when one exists for the tile. The
        /// same list instance is stored for many positions, so a caller that changed it would
        /// change them all.
        /// </summary>
        public static List<string> LetterOptions(Tile tile, int pos)
        {
            int idx;
            if (tile == null || _options == null || !_index.TryGetValue(tile, out idx))
                return null;
            if (pos < 0 || pos >= MaxLen)
                return null;
            if (_consMode && _optionsCons != null && _optionsCons[idx] != null)
                return _optionsCons[idx][pos];
            return _options[idx][pos];
        }

        /// <summary>
        /// A first pass checks whether any tile is a bracket glyph, because only then does
        /// LettersFor also ask the matcher about bracketed matches for every tile.
        /// </summary>
        static void BuildOptions()
        {
            int count = _tiles.Count;
            _options = new List<string>[count][];
            _needsExact = new bool[count];

            bool hasBrackets = false;
            for (int i = 0; i < count; i++)
            {
                try
                {
                    if (_tiles[i].GetGlyphType() == GlyphType.Brackets)
                        hasBrackets = true;
                }
                catch (Exception)
                {
                }
            }

            for (int i = 0; i < count; i++)
            {
                Tile tile = _tiles[i];
                // If anything below throws for this tile, the catch sets all its positions to
                // null.
                List<string>[] perPos = new List<string>[MaxLen];
                _options[i] = perPos;
                try
                {
                    bool lower = false;
                    try
                    {
                        lower = tile.IsLowerCaseLetter();
                    }
                    catch (Exception)
                    {
                    }
                    // A lowercase tile gets "" at every position and always needs the full word
                    // check.
                    if (lower)
                    {
                        _needsExact[i] = true;
                        for (int pos = 0; pos < MaxLen; pos++)
                            perPos[pos] = new List<string> { "" };
                        continue;
                    }

                    List<string> letters = LettersFor(tile, i, hasBrackets);
                    for (int pos = 0; pos < MaxLen; pos++)
                    {
                        // This tests every word length that can contain this position, from pos+1
                        // up to 25. For pos 3 that is lengths 4 through 25. A position that is a
                        // wildcard for some lengths but not others can't be shown in one list. It
                        // is then stored as a wildcard, which is the wider choice, and the tile is
                        // flagged so the full word check can reject the wrong lengths.
                        bool anyWild = false;
                        bool allWild = true;
                        for (int len = pos + 1; len <= MaxLen; len++)
                        {
                            if (IsWildcardAt(tile, pos, len))
                                anyWild = true;
                            else
                                allWild = false;
                        }
                        if (anyWild && !allWild)
                            _needsExact[i] = true;
                        if (anyWild)
                            perPos[pos] = new List<string>();
                        else
                            perPos[pos] = letters.Count != 0 ? letters : null;
                    }
                    // Some wildcard kinds always need the full check, even where every position is
                    // uniformly wild.
                    if (WildcardNeedsWordCheck(tile))
                        _needsExact[i] = true;
                }
                catch (Exception e)
                {
                    Log("letter options failed for a tile: " + e.Message);
                    for (int pos = 0; pos < MaxLen; pos++)
                        perPos[pos] = null;
                }
            }
        }

        /// <summary>
        /// Builds the letters a tile may stand for. First comes its own text, lowercased, if it is
        /// all a–z. Then "qu" is added for a q when the cache reports HasQueen. Then the game's
        /// matcher is asked about each letter a–z in plain mode, and in bracket mode when the grid
        /// has brackets. Duplicates are skipped. As a side effect, it flags the tile in _needsExact
        /// when the bracketed letters differ from the plain ones.
        /// </summary>
        static List<string> LettersFor(Tile t, int gridIdx, bool gridHasBrackets)
        {
            List<string> result = new List<string>();
            string raw = null;
            try
            {
                raw = t.GetStringRepresentation(true);
            }
            catch (Exception)
            {
            }
            // A null text is treated as empty, so only the matcher can add letters.
            if (raw == null)
                raw = "";
            string lower = raw.ToLowerInvariant();
            // Only text made purely of a–z is kept; the Length check is needed because IsAz
            // returns true for an empty string.
            if (lower.Length > 0 && IsAz(lower))
                result.Add(lower);
            try
            {
                if (lower == "q" && _cacheAll != null && _cacheAll.HasQueen && !result.Contains("qu"))
                    result.Add("qu");
            }
            catch (Exception)
            {
            }

            bool asked = false;
            List<string> plain = new List<string>();
            List<string> bracketed = new List<string>();
            if (_cacheAll != null && GetMatchChar() != null)
            {
                asked = true;
                for (char c = 'a'; c <= 'z'; c++)
                {
                    if (MatchChar(t, raw, c, gridIdx, false))
                        plain.Add(c.ToString());
                    if (gridHasBrackets && MatchChar(t, raw, c, gridIdx, true))
                        bracketed.Add(c.ToString());
                }
            }
            // This fallback is used only when the matcher wasn't asked; only one-letter text is
            // added, and the checks below stop it appearing twice.
            if (!asked && lower.Length == 1 && IsAz(lower))
                plain.Add(lower);

            for (int i = 0; i < plain.Count; i++)
            {
                if (!result.Contains(plain[i]))
                    result.Add(plain[i]);
            }
            if (gridHasBrackets)
            {
                // The two sets differ if their sizes differ or if a bracketed letter is missing
                // from the plain letters. For example, plain {a} and bracketed {a, b} gives sizes
                // 1 and 2, so the tile's letters depend on brackets and it needs the full word
                // check.
                bool differs = bracketed.Count != plain.Count;
                for (int i = 0; i < bracketed.Count; i++)
                {
                    if (!plain.Contains(bracketed[i]))
                        differs = true;
                    if (!result.Contains(bracketed[i]))
                        result.Add(bracketed[i]);
                }
                if (differs)
                    _needsExact[gridIdx] = true;
            }
            return result;
        }

        /// <summary>
        /// Returns true for an empty string, since the loop never runs.
        /// </summary>
        static bool IsAz(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] < 'a' || s[i] > 'z')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the game's static matcher by reflection the first time only, and logs once if
        /// it is missing. Every later call returns the cached result, even when that result is
        /// null.
        /// </summary>
        static MethodInfo GetMatchChar()
        {
            if (_matchCharLookedUp)
                return _matchChar;
            _matchCharLookedUp = true;
            try
            {
                _matchChar = typeof(WordTrie).GetMethod("IsTileMatchingChar", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch (Exception)
            {
                _matchChar = null;
            }
            if (_matchChar == null)
                Log("WordTrie.IsTileMatchingChar not found; falling back to plain letters.");
            return _matchChar;
        }

        /// <summary>
        /// The argument array must match the reflected method's parameters in order. A result that
        /// isn't a bool, or any exception, counts as no match. Callers must first confirm that
        /// GetMatchChar returned a method, because _matchChar is used without a null check.
        /// </summary>
        static bool MatchChar(Tile t, string str, char c, int gridIdx, bool inBrackets)
        {
            try
            {
                object result = _matchChar.Invoke(null, new object[] { _cacheAll, t, false, str, c, gridIdx, inBrackets });
                return result is bool && (bool)result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in this order: glyphs that are always wild, jokers, the EvilMonkey range,
        /// numbers under NumberGoUp, brackets, and finally the game's own numeric-wildcard test,
        /// which can depend on both index and len. GetGlyphType isn't wrapped here, so if it
        /// throws, the catch in BuildOptions sets that tile's positions to null.
        /// </summary>
        static bool IsWildcardAt(Tile t, int index, int len)
        {
            GlyphType glyph = t.GetGlyphType();
            switch (glyph)
            {
                case GlyphType.QuestionMark:
                case GlyphType.Knight:
                case GlyphType.Bishop:
                case GlyphType.Blank:
                case GlyphType.Wire:
                case GlyphType.Star:
                case GlyphType.Domino:
                case GlyphType.Rook:
                    return true;
            }
            try
            {
                if (t.CardSuit == Suit.Joker)
                    return true;
            }
            catch (Exception)
            {
            }
            InventoryCache cache = _cacheAll;
            if (cache != null)
            {
                // The EvilMonkey level sets how many of the positions just before 6 are wild. At
                // level 2, 6 - 2 = 4, so positions 4 and 5 are wild.
                if (cache.HasEvilMonkey && index >= 6 - cache.EvilMonkeyLevel && index < 6)
                    return true;
                try
                {
                    if (cache.HasNumberGoUp && t.IsNumber())
                        return true;
                }
                catch (Exception)
                {
                }
            }
            if (glyph == GlyphType.Brackets)
                return true;
            // Without a cache, only the glyph, joker and bracket checks above apply.
            if (cache == null)
                return false;
            try
            {
                return t.IsNumericWildcard(index, cache, len, _grid);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Any exception here counts as not needing the check.
        /// </summary>
        static bool WildcardNeedsWordCheck(Tile t)
        {
            try
            {
                GlyphType glyph = t.GetGlyphType();
                if (glyph == GlyphType.Brackets)
                    return true;
                if (_cacheAll != null && _cacheAll.HasNumberGoUp && t.IsNumber())
                    return true;
                if (_cacheAll != null && _cacheAll.HasShoshinshaMark)
                    return true;
                if (glyph == GlyphType.Blank)
                    return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// A tile that isn't indexed, or a call made before BuildMovement, returns true, so the
        /// search falls back to the game's movement query.
        /// </summary>
        public static bool IsSpecialMove(Tile tile)
        {
            if (_allSpecial)
                return true;
            int idx;
            if (tile == null || _special == null || !_index.TryGetValue(tile, out idx))
                return true;
            return _special[idx];
        }

        /// <summary>
        /// Marks tiles whose moves differ from the eight plain neighbours. Chess-piece glyphs and
        /// portals are special. A wire makes every tile special under StrongSignal; without it,
        /// each wire and its plain neighbours are special. Dominoes and their neighbours are
        /// special, and certain items or a challenge make all tiles special. Each remaining tile is
        /// then tested: the game's next tiles from a one-tile path are compared with its plain
        /// neighbours. A match leaves it plain, a difference only in dominoes makes it special, and
        /// any other difference makes every tile special.
        /// </summary>
        static void BuildMovement()
        {
            int count = _tiles.Count;
            _special = new bool[count];
            _allSpecial = false;
            bool hasWire = false;
            bool wrap = false;
            try
            {
                // With a HungrySnake item, neighbours wrap across the grid's edges.
                wrap = _player.GetUnpackedItemsOfType(typeof(HungrySnake), false).Count > 0;
            }
            catch (Exception)
            {
            }

            _isDomino = new bool[count];
            for (int i = 0; i < count; i++)
            {
                Tile tile = _tiles[i];
                GlyphType glyph = GlyphType.None;
                try
                {
                    glyph = tile.GetGlyphType();
                }
                catch (Exception)
                {
                }
                if (glyph == GlyphType.Knight || glyph == GlyphType.Bishop || glyph == GlyphType.Rook)
                    _special[i] = true;
                if (glyph == GlyphType.Wire)
                    hasWire = true;
                if (glyph == GlyphType.Domino)
                    _isDomino[i] = true;
                try
                {
                    if (tile.GetTileType() == TileType.Portal)
                        _special[i] = true;
                }
                catch (Exception)
                {
                }
            }
            _gridHasWire = hasWire;

            if (hasWire)
            {
                int wires = 0;
                int questions = 0;
                for (int i = 0; i < count; i++)
                {
                    GlyphType glyph = GlyphType.Letter;
                    try
                    {
                        glyph = _tiles[i].GetGlyphType();
                    }
                    catch (Exception)
                    {
                    }
                    if (glyph == GlyphType.Wire)
                        wires++;
                    else if (glyph == GlyphType.QuestionMark)
                        questions++;
                }
                bool strong = false;
                try
                {
                    strong = _player.GetUnpackedItemsOfType(typeof(StrongSignal), false).Count > 0;
                }
                catch (Exception)
                {
                }
                Log("wires on this grid: " + wires + " wire tiles, " + questions + " ? tiles; Strong Signal "
                    + (strong ? "on (words can jump to a matching power source after a wire)"
                              : "off (a powered word must be walked from one power source to the other)") + ".");
                // _strong records whether StrongSignal was found, even when no tile is marked
                // special here.
                _strong = strong;
                if (strong)
                {
                    _allSpecial = true;
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        GlyphType glyph = GlyphType.Letter;
                        try
                        {
                            glyph = _tiles[i].GetGlyphType();
                        }
                        catch (Exception)
                        {
                        }
                        if (glyph != GlyphType.Wire)
                            continue;
                        _special[i] = true;
                        List<Tile> around = PlainNeighbours(_tiles[i], wrap);
                        for (int n = 0; n < around.Count; n++)
                        {
                            int idx;
                            if (_index.TryGetValue(around[n], out idx))
                                _special[idx] = true;
                        }
                    }
                }
            }

            for (int i = 0; i < count; i++)
            {
                if (!_isDomino[i])
                    continue;
                _special[i] = true;
                List<Tile> around = PlainNeighbours(_tiles[i], wrap);
                for (int n = 0; n < around.Count; n++)
                {
                    int idx;
                    if (_index.TryGetValue(around[n], out idx))
                        _special[idx] = true;
                }
            }

            try
            {
                if (_player.GetUnpackedItemsOfType(typeof(FullMoon), false).Count > 0)
                    _allSpecial = true;
                if (_player.GetUnpackedItemsOfType(typeof(Goose), false).Count > 0)
                    _allSpecial = true;
                if (_player.CurrentRunProgress != null && _player.CurrentRunProgress.IsChallengeActive(typeof(SicilianDefense)))
                    _allSpecial = true;
            }
            catch (Exception)
            {
            }
            // Once every tile is special, the per-tile tests below would change nothing, so they
            // are skipped.
            if (_allSpecial)
                return;

            for (int i = 0; i < count; i++)
            {
                if (_special[i])
                    continue;
                Tile tile = _tiles[i];
                List<Tile> gameNext = null;
                try
                {
                    List<Tile> path = new List<Tile> { tile };
                    List<TileSelection> sels = new List<TileSelection> { NewSel(tile, TileSelectionMethod.Click, false, null, 0) };
                    List<TileSelection> next;
                    // The one-tile path is installed as the current selection so the game's query
                    // answers for it; the finally block restores the original list even if the
                    // query throws.
                    object saved = PushSelection(_tsm, sels);
                    try
                    {
                        next = GridUtility.Singleton.GetValidNextTiles(_grid, path, _tsm, false, sels);
                    }
                    finally
                    {
                        PopSelection(_tsm, saved);
                    }
                    gameNext = new List<Tile>();
                    if (next != null)
                    {
                        for (int n = 0; n < next.Count; n++)
                        {
                            if (next[n] != null && next[n].SelectedTile != null)
                                gameNext.Add(next[n].SelectedTile);
                        }
                    }
                }
                catch (Exception)
                {
                    gameNext = null;
                }

                // If the query fails, the tile is marked special so the game's own rules are used
                // for it later.
                if (gameNext == null)
                {
                    _special[i] = true;
                    continue;
                }
                List<Tile> plain = PlainNeighbours(tile, wrap);
                if (SameSet(gameNext, plain))
                    continue;
                if (SameSetIgnoringDominoes(gameNext, plain))
                    _special[i] = true;
                else
                    _allSpecial = true;
            }
        }

        /// <summary>
        /// Collects up to eight surrounding tiles. With wrap, a negative coordinate is brought back
        /// into range by adding the size before the second modulo: x = -1 on width 5 gives (-1 % 5
        /// + 5) % 5 = 4. Without wrap, coordinates outside the grid are skipped. Only indexed tiles
        /// are kept, the tile itself is left out, and repeats are skipped, since on a narrow
        /// wrapped grid two offsets can reach the same tile.
        /// </summary>
        static List<Tile> PlainNeighbours(Tile t, bool wrap)
        {
            List<Tile> result = new List<Tile>();
            Vector2Int size = _grid.GetDimensions();
            Vector2Int at = t.GetCoordinates();
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (dx == 0 && dy == 0)
                        continue;
                    int x = at.x + dx;
                    int y = at.y + dy;
                    if (wrap)
                    {
                        x = (x % size.x + size.x) % size.x;
                        y = (y % size.y + size.y) % size.y;
                    }
                    else if (x < 0 || y < 0 || x >= size.x || y >= size.y)
                    {
                        continue;
                    }
                    Tile other = null;
                    try
                    {
                        other = _grid.GetTileAtCoordinates(new Vector2Int(x, y));
                    }
                    catch (Exception)
                    {
                    }
                    if (other != null && other != t && _index.ContainsKey(other) && !result.Contains(other))
                        result.Add(other);
                }
            }
            return result;
        }

        static bool IsDominoTile(Tile t)
        {
            int idx;
            return t != null && _isDomino != null && _index.TryGetValue(t, out idx) && _isDomino[idx];
        }

        /// <summary>
        /// Compares the two lists as sets of members, ignoring domino tiles on both sides. Entries
        /// in a that are null or not indexed are also ignored.
        /// </summary>
        static bool SameSetIgnoringDominoes(List<Tile> a, List<Tile> b)
        {
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != null && !IsDominoTile(a[i]) && _index.ContainsKey(a[i]) && !b.Contains(a[i]))
                    return false;
            }
            for (int i = 0; i < b.Count; i++)
            {
                if (!IsDominoTile(b[i]) && !a.Contains(b[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the two lists as sets of members. Entries in a that are null or not indexed are
        /// ignored, while every entry of b must appear in a.
        /// </summary>
        static bool SameSet(List<Tile> a, List<Tile> b)
        {
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != null && _index.ContainsKey(a[i]) && !b.Contains(a[i]))
                    return false;
            }
            for (int i = 0; i < b.Count; i++)
            {
                if (!a.Contains(b[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The variable-letter flag comes from the tile itself; wobbly is used only if that call
        /// throws.
        /// </summary>
        public static TileSelection NewSel(Tile tile, TileSelectionMethod method, bool wobbly, Tile enPassant = null, int moveDistance = 0)
        {
            bool variable = wobbly;
            try
            {
                variable = tile.IsDisplayingAsVariableLetter(_tsm, null);
            }
            catch (Exception)
            {
            }
            return new TileSelection(tile, method, variable, enPassant, moveDistance, Vector2Int.zero);
        }

        /// <summary>
        /// Runs the game's next-tile query with pathSels installed as the current selection, and
        /// restores the previous list afterwards.
        /// </summary>
        public static List<TileSelection> NextTiles(GridUtilitySingleton s, GridData grid, List<Tile> path, TileSelectionManager tsm, bool noInventory, List<TileSelection> pathSels)
        {
            object saved = PushSelection(tsm, pathSels);
            try
            {
                return s.GetValidNextTiles(grid, path, tsm, noInventory, pathSels);
            }
            finally
            {
                PopSelection(tsm, saved);
            }
        }

        /// <summary>
        /// Returns the original list so PopSelection can put it back. It returns the NoSwap marker
        /// when nothing was swapped, so the matching pop does nothing. The path is copied into one
        /// reused list instead of installing the caller's own list. Because that one list is
        /// shared, a second push before the matching pop would overwrite the path the first push
        /// installed.
        /// </summary>
        static object PushSelection(TileSelectionManager tsm, List<TileSelection> pathSels)
        {
            if (tsm == null || pathSels == null)
                return NoSwap;
            if (!_selFieldTried)
            {
                _selFieldTried = true;
                _selField = typeof(TileSelectionManager).GetField("_selectedTiles", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (_selField == null)
                    Log("couldn't find the game's selection list; wires may not chain.");
            }
            if (_selField == null)
                return NoSwap;
            try
            {
                object saved = _selField.GetValue(tsm);
                _swapList.Clear();
                _swapList.AddRange(pathSels);
                _selField.SetValue(tsm, _swapList);
                return saved;
            }
            catch (Exception)
            {
                return NoSwap;
            }
        }

        /// <summary>
        /// Does nothing when the matching push made no swap.
        /// </summary>
        static void PopSelection(TileSelectionManager tsm, object saved)
        {
            if (ReferenceEquals(saved, NoSwap) || _selField == null)
                return;
            try
            {
                _selField.SetValue(tsm, saved);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks up Unity's profiler method for the mono heap size the first time only, trying the
        /// UnityEngine assembly first and then the core module by name. It returns 0 when the
        /// method isn't found or the call fails.
        /// </summary>
        static long ProcMem()
        {
            try
            {
                if (!_monoHeapTried)
                {
                    _monoHeapTried = true;
                    Type profiler = typeof(UnityEngine.Object).Assembly.GetType("UnityEngine.Profiling.Profiler");
                    if (profiler == null)
                        profiler = Type.GetType("UnityEngine.Profiling.Profiler, UnityEngine.CoreModule");
                    _monoHeapSize = profiler != null
                        ? profiler.GetMethod("GetMonoHeapSizeLong", BindingFlags.Static | BindingFlags.Public)
                        : null;
                }
                if (_monoHeapSize != null)
                    return (long)_monoHeapSize.Invoke(null, null);
            }
            catch (Exception)
            {
            }
            return 0;
        }
    }
}
