/*
 * Searches the letter grid for the highest-scoring word path, spreading the work over many frames.
 * BeginSearch freezes the grid into a SearchState that holds tile facts, neighbours, per-position
 * letter options, item flags, sandboxed scorer items and a start order. StepSearch then drives an
 * explicit depth-first stack over tiles and a letter trie, calls Evaluate on every path that ends
 * on a word, and returns Compat.StepExact's result once the search runs out or hits a cap.
 * FinishSearch restores the random state, and ValidateTop rechecks the kept candidates with the
 * game's word check and exact score. StepTrieBuild must have finished for the active language
 * before BeginSearch returns a state; its staged fields carry its progress between calls.
 */
using MelonLoader;
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace AutoSolver
{
    /// <summary>
    /// Word/path search over a frozen snapshot of the grid (tile values, letter
    /// options, neighbours). The search is stepped in time slices so the game's
    /// UI stays responsive. Candidates are scored with the game's own item logic
    /// on sandboxed item copies, whose volatile state is restored around each
    /// scoring call, and the best ones are validated with the game's word check.
    /// </summary>
    internal static class Solver
    {
        /// <summary>
        /// Upper bound on path length. It also sizes the per-path arrays and the per-position
        /// option table, and it keeps every tile bit of UsedMask inside an int.
        /// </summary>
        private const int MaxTiles = 25;

        /// <summary>
        /// Cap on PushFrame calls over one search. Once Expansions passes it, StepSearch marks the
        /// state Aborted and hands over to the exact step.
        /// </summary>
        private const int MaxExpansions = 20_000_000;

        /// <summary>
        /// Value in milliseconds.
        /// </summary>
        private const int TimeBudgetMs = 15000;

        /// <summary>Candidates kept (plus slack) for exact rescoring and
        /// validation against the game.</summary>
        private const int KeepTop = 20;

        // ---- word trie snapshot ---------------------------------------------------

        private static List<int[]> _trieChildren;

        /// <summary>
        /// Per-node flag in the finished trie, indexed like _trieChildren; StepSearch reads it to
        /// tell whether the path so far spells a whole word.
        /// </summary>
        private static List<bool> _trieIsWord;

        // StepTrieBuild's staged work lives in this class (rather than per-call stack
        // locals) so the word walk can be split across budget slices.
        private static DictionaryLanguage _rootLanguage;

        /// <summary>
        /// Set only when a build slice finishes and cleared when a new build starts, so BeginSearch
        /// never sees a half-built trie.
        /// </summary>
        private static bool _trieBuilt;

        /// <summary>
        /// Word list gathered on the first slice of a build; non-null means a build is in progress,
        /// and it is set back to null when the build finishes or the listing fails.
        /// </summary>
        private static List<string> _trieBuildWords;

        /// <summary>
        /// Next word to insert; it survives between slices so a build resumes where the last slice
        /// stopped.
        /// </summary>
        private static int _trieBuildIndex;

        /// <summary>
        /// Child table under construction: one 26-entry array per node, node 0 the root, and -1 for
        /// no child.
        /// </summary>
        private static List<int[]> _trieBuildChildren;

        /// <summary>
        /// Word-end flags under construction, kept the same length as _trieBuildChildren.
        /// </summary>
        private static List<bool> _trieBuildIsWord;

        /// <summary>
        /// Counts distinct word-end nodes, so duplicate words and words that differ only in skipped
        /// characters count once.
        /// </summary>
        private static int _trieBuildCount;

        // ---- grid snapshot --------------------------------------------------------

        internal class TileInfo
        {
            /// <summary>
            /// Game tile this entry describes; TileIndex maps it back to the entry's index.
            /// </summary>
            public Tile Tile;

            /// <summary>
            /// Tile score read once when the grid is frozen; 0 when the read throws.
            /// </summary>
            public long BaseValue;

            /// <summary>
            /// Set only for number glyphs; -1 otherwise.
            /// </summary>
            public int Number = -1;

            public bool IsCursed;

            public TileType Type;

            public GlyphType Glyph;

            public Suit Suit;

            /// <summary>
            /// Lowercased single letter for letter glyphs and one-character card text; currency
            /// glyphs get the letter Currency maps them to.
            /// </summary>
            public string Letter;                // single letter, if any

            /// <summary>
            /// Set only for fraction glyphs.
            /// </summary>
            public List<int> FractionNumbers;

            public bool IsWildcardStatic;        // blank/knight/teleport/item glyph, or suit Shiny

            public bool IsSpecialMove;           // knight/teleport glyph, or glitch tile type

            /// <summary>
            /// Indices of adjacent available tiles, found once at snapshot time; StepSearch uses
            /// them for every tile that is not a special mover.
            /// </summary>
            public int[] Neighbours;             // indices into TileInfos

            /// <summary>
            /// One entry per word position, filled by BuildOptions. An empty list lets OptionsFor
            /// fall back to wildcard options.
            /// </summary>
            public List<string>[] Options;       // [position 0..24] -> letter options, null = NONE
        }

        // ---- search state ---------------------------------------------------------

        internal class SearchState
        {
            /// <summary>
            /// Grid being searched; every tile lookup and neighbour lookup goes through it.
            /// </summary>
            public GridData Grid;

            public List<BossModifier> BossModifiers;

            public List<HistoricWord> PreviousWords;

            /// <summary>
            /// Count of grids generated this encounter, passed on to Compat and to item word
            /// bonuses.
            /// </summary>
            public int GridNumber;

            public Player Player;

            /// <summary>
            /// First TileSelectionManager found in the scene, or null; used for wobbly checks and
            /// special-move tile lists.
            /// </summary>
            public TileSelectionManager Tsm;

            /// <summary>
            /// When set, Evaluate and ValidateTop negate scores, so the lowest raw score ranks
            /// best.
            /// </summary>
            public bool TwoWrongs;

            public ChallengeRun Challenge;

            /// <summary>
            /// Runs from BeginSearch to FinishSearch and is used only for the final log line; slice
            /// time is tracked separately in WorkMs.
            /// </summary>
            public Stopwatch Stopwatch;

            /// <summary>
            /// Unity random state captured at BeginSearch; FinishSearch writes it back so scoring
            /// calls leave no trace in the game's random sequence.
            /// </summary>
            public UnityEngine.Random.State RandomState;

            public List<TileInfo> TileInfos = new List<TileInfo>();

            /// <summary>
            /// Maps a game tile to its index in TileInfos; IndexOf turns a miss into -1.
            /// </summary>
            public Dictionary<Tile, int> TileIndex = new Dictionary<Tile, int>();

            /// <summary>
            /// Counts PushFrame calls and is compared against MaxExpansions.
            /// </summary>
            public int Expansions;

            public int WordsFound;

            public int FastScores;

            public bool Aborted;                 // hit MaxExpansions or the global search cap

            // the running path (parallel to PathTiles)
            public int[] Path = new int[MaxTiles];

            /// <summary>
            /// Tiles of the running path. Only the first PathLen entries are current; entries past
            /// it are stale and get overwritten by the next push.
            /// </summary>
            public Tile[] PathTiles = new Tile[MaxTiles];

            /// <summary>
            /// Selection used to reach each path tile: FORWARD for the start tile, and BACKWARD or
            /// a Compat-built selection after it.
            /// </summary>
            public TileSelection[] PathSels = new TileSelection[MaxTiles];

            public int PathLen;

            /// <summary>
            /// Bit i is set while TileInfos[i] is on the path; this keeps a tile from being used
            /// twice in one word.
            /// </summary>
            public int UsedMask;

            // the running word, truncated on pop
            public char[] WordChars = new char[MaxTiles * 2];

            /// <summary>
            /// Characters in WordChars that belong to the current path. PopFrame resets it to the
            /// frame's WordStart, so multi-letter options come off whole.
            /// </summary>
            public int WordLen;

            public long RunningBase;             // sum of BaseValue over the path

            // relevant-item kinds present in the run (scorer gating)
            public bool HasQueen, HasRedEnvelope, HasSpicyPepper, HasAutomobile, HasSluggishZombie,
                HasJellyfish, HasCardShark, HasBunchOfGrapes, HasNumberGoUp, HasMicroscope,
                HasTestTube, HasFlamingo, HasHoneypot, HasKokeshiDolls, HasHungrySnake,
                HasFullMoon, HasSicilian;

            public List<TileType> RedEnvelopeTypes = new List<TileType>();

            public List<TileType> SpicyPepperTypes = new List<TileType>();

            public List<TileType> AutomobileTypes = new List<TileType>();

            public List<TileType> FlamingoTypes = new List<TileType>();

            public bool HourglassOdd;

            public bool IsBones;

            public bool IsLexographer;

            /// <summary>
            /// Extra score added to every candidate, computed once from the earlier words of this
            /// grid.
            /// </summary>
            public long PoisonBonus;

            /// <summary>
            /// Money read at snapshot time; FastScore starts its money tally from it on each call.
            /// </summary>
            public int PlayerMoney;

            // Scoring snapshot: the scorer items are copied into sandboxes whose
            // volatile fields are restored around each FastScore call, so no item
            // state leaks into the game.
            public List<Item> ScorerItems = new List<Item>();

            public List<SandboxItem> Sandbox = new List<SandboxItem>();

            /// <summary>
            /// Copy of the run's available colours. RestoreSandbox writes it back into the live
            /// list before and after each score, because item logic may edit that list.
            /// </summary>
            public List<TileType> AvailableColoursSnapshot = new List<TileType>();

            /// <summary>
            /// One scoring scratch object reused by every FastScore call; FastScore clears its
            /// lists at the start of each call.
            /// </summary>
            public ScoreCalcVizInfo Step = new ScoreCalcVizInfo();

            /// <summary>
            /// Word bonus tokens gathered during one FastScore call and folded into the total at
            /// its end.
            /// </summary>
            public List<WordBonusToken> Bonuses = new List<WordBonusToken>();

            public List<string> OneWord = new List<string>(1);

            // candidate collection
            public List<Candidate> Top = new List<Candidate>();

            // Per-start search checkpoint (DFS stack + next-start cursor).
            public List<int> StartOrder = new List<int>();

            /// <summary>
            /// Explicit depth-first stack that lets the search stop mid-walk and resume on a later
            /// frame. The bottom frame is a root frame for the current start tile.
            /// </summary>
            public List<DfsFrame> Stack = new List<DfsFrame>();

            /// <summary>
            /// Next position in StartOrder; once it reaches the end and the stack is empty, the
            /// search is exhausted.
            /// </summary>
            public int StartIndex;

            /// <summary>
            /// Slice time added up across frames; it is compared against Compat.SearchCapMs() so
            /// the overall cap ignores time spent between frames.
            /// </summary>
            public long WorkMs;

            public int IndexOf(Tile tile)
            {
                // Returns -1 for tiles outside the snapshot, for example a tile that was not
                // available when the search began.
                return TileIndex.TryGetValue(tile, out var index) ? index : -1;
            }

            public List<Tile> PathTilesList()
            {
                // Builds a new list on each call, so callers may keep or change it without
                // touching the running path.
                var list = new List<Tile>(PathLen);
                for (var i = 0; i < PathLen; ++i) list.Add(PathTiles[i]);
                return list;
            }

            public List<TileSelection> PathSelsList()
            {
                var list = new List<TileSelection>(PathLen);
                for (var i = 0; i < PathLen; ++i) list.Add(PathSels[i]);
                return list;
            }

            /// <summary>
            /// Fills TileInfos in the same order as available, so an index into available is also
            /// an index into TileInfos; the neighbour lists depend on this. Any tile read that
            /// throws falls back to a neutral value. Returns false only when available is empty.
            /// </summary>
            public bool BuildTileInfos(List<Tile> available)
            {
                var grid = Grid;
                var dims = grid.GetDimensions();
                var wraps = false;
                // A Hungry Snake makes the grid wrap at its edges; without one, off-grid
                // neighbours are skipped.
                try { wraps = Player.GetUnpackedItemsOfType(typeof(HungrySnake), false).Count > 0; }
                catch { }

                foreach (var tile in available)
                {
                    var info = new TileInfo { Tile = tile };
                    try { info.BaseValue = tile.GetValue().Score; }
                    catch { info.BaseValue = 0; }
                    try { info.IsCursed = Compat.IsCursedOld(tile); }
                    catch { }
                    try { info.Type = tile.GetTileType(); }
                    catch { info.Type = TileType.Normal; }
                    try { info.Glyph = tile.GetGlyphType(); }
                    catch { info.Glyph = GlyphType.None; }
                    try { info.Suit = tile.GetSuit(); }
                    catch { info.Suit = Suit.None; }

                    try
                    {
                        if (info.Glyph == GlyphType.Letter)
                            info.Letter = tile.GetStringRepresentation(true).ToLower();
                        else if (info.Glyph == GlyphType.Currency)
                            info.Letter = Currency.GetLetterFromCurrency(tile.GetStringRepresentation(true));
                        else if (info.Glyph == GlyphType.Card && info.Suit != Suit.Shiny)
                        {
                            var text = tile.GetStringRepresentation(true);
                            // Shiny cards are left out here because IsWildcardStatic below covers
                            // them.
                            if (!string.IsNullOrEmpty(text) && text.Length == 1) info.Letter = text.ToLower();
                        }
                    }
                    catch { }

                    try { if (info.Glyph == GlyphType.Number) info.Number = tile.GetNumber(); }
                    catch { }
                    try { if (info.Glyph == GlyphType.Fraction) info.FractionNumbers = tile.GetFractionNumbers(); }
                    catch { }

                    // Blank, knight, teleport, item glyphs and Shiny suits need no fixed letter.
                    info.IsWildcardStatic = info.Glyph == GlyphType.Blank || info.Glyph == GlyphType.Knight ||
                        info.Glyph == GlyphType.Teleport || info.Glyph == GlyphType.Item || info.Suit == Suit.Shiny;
                    // Tiles whose moves reach beyond the eight neighbours. BuildInventoryFlags may
                    // later set this for every tile.
                    info.IsSpecialMove = info.Glyph == GlyphType.Knight || info.Glyph == GlyphType.Teleport ||
                        info.Type == TileType.Glitch;

                    var neighbours = new List<int>();
                    var coords = tile.GetCoordinates();
                    for (var dx = -1; dx <= 1; ++dx)
                    {
                        for (var dy = -1; dy <= 1; ++dy)
                        {
                            if (dx == 0 && dy == 0) continue;
                            var x = coords.x + dx;
                            var y = coords.y + dy;
                            // Wraps with a double modulo so negative coordinates land on the far
                            // edge: on a width-5 grid, x = 0 and dx = -1 give (-1 % 5 + 5) % 5 =
                            // 4.
                            if (wraps)
                            {
                                x = (x % dims.x + dims.x) % dims.x;
                                y = (y % dims.y + dims.y) % dims.y;
                            }
                            else if (x < 0 || y < 0 || x >= dims.x || y >= dims.y)
                            {
                                continue;
                            }

                            var neighbour = grid.GetTileAtCoordinates(new Vector2Int(x, y));
                            if (neighbour == null) continue;
                            // Neighbours that are on the grid but not available are left out.
                            var neighbourIndex = available.IndexOf(neighbour);
                            if (neighbourIndex >= 0) neighbours.Add(neighbourIndex);
                        }
                    }

                    info.Neighbours = neighbours.ToArray();
                    TileIndex[tile] = TileInfos.Count;
                    TileInfos.Add(info);
                }

                return TileInfos.Count > 0;
            }

            /// <summary>
            /// Sets the Has* flags that say which relevant items are present. The player's items
            /// and items lying on the grid are gathered first, then the contents of RAM,
            /// Frankenstein and Snapshot are added beside the containers. It also reads run-wide
            /// facts: hourglass parity, active challenges, money and the colour snapshot.
            /// </summary>
            public void BuildInventoryFlags()
            {
                var items = new List<Item>();
                try { items.AddRange(Player.GetAllItems(false)); }
                catch { }
                foreach (var info in TileInfos)
                    if (info.Glyph == GlyphType.Item && info.Tile.ScatteredItem != null)
                        items.Add(info.Tile.ScatteredItem);

                var expanded = new List<Item>();
                foreach (var item in items)
                {
                    // The container itself is kept, so a flag can come from either the container
                    // or its contents.
                    expanded.Add(item);
                    try
                    {
                        if (item is RandomAccessMemory ram)
                            expanded.AddRange(ram.ItemsInMemory);
                        else if (item is Frankenstein frankenstein)
                            expanded.AddRange(frankenstein.StitchedItems);
                        else if (item is Snapshot snapshot && snapshot.SnapshottedItem != null)
                            expanded.Add(snapshot.SnapshottedItem);
                    }
                    catch { }
                }

                foreach (var item in expanded)
                {
                    // Colour-bound items also record their relevant colours. Duplicates add those
                    // colours again.
                    if (item is Queen) HasQueen = true;
                    else if (item is RedEnvelope) { HasRedEnvelope = true; RedEnvelopeTypes.AddRange(item.RelevantColours); }
                    else if (item is SpicyPepper) { HasSpicyPepper = true; SpicyPepperTypes.AddRange(item.RelevantColours); }
                    else if (item is Automobile) { HasAutomobile = true; AutomobileTypes.AddRange(item.RelevantColours); }
                    else if (item is SluggishZombie) HasSluggishZombie = true;
                    else if (item is Jellyfish) HasJellyfish = true;
                    else if (item is CardShark) HasCardShark = true;
                    else if (item is BunchOfGrapes) HasBunchOfGrapes = true;
                    else if (item is NumberGoUp) HasNumberGoUp = true;
                    else if (item is Microscope) HasMicroscope = true;
                    else if (item is TestTube) HasTestTube = true;
                    else if (item is Flamingo) { HasFlamingo = true; FlamingoTypes.AddRange(item.RelevantColours); }
                    else if (item is Honeypot) HasHoneypot = true;
                    else if (item is KokeshiDolls) HasKokeshiDolls = true;
                    else if (item is HungrySnake) HasHungrySnake = true;
                    else if (item is FullMoon) HasFullMoon = true;
                }

                // Only the parity matters: an odd Hourglass count reverses the order of scorer
                // items and moves boss rules after the item pass in FastScore.
                try { HourglassOdd = Player.GetUnpackedItemsOfType(typeof(Hourglass), false).Count % 2 == 1; }
                catch { }
                IsBones = Compat.ActiveChallenge(typeof(TheBonesRound)) is TheBonesRound;
                IsLexographer = Compat.ActiveChallenge(typeof(Lexographer)) is Lexographer;
                try
                {
                    HasSicilian = Player.CurrentRunProgress != null &&
                        Compat.ActiveChallenge(typeof(SicilianDefense)) is SicilianDefense;
                }
                catch { }

                // Under Full Moon or the Sicilian challenge, every tile counts as a special mover,
                // so StepSearch asks Compat.NextTiles for legal moves instead of using the
                // neighbour lists.
                if (HasFullMoon || HasSicilian)
                    foreach (var info in TileInfos) info.IsSpecialMove = true;

                try { PlayerMoney = Player.Money; }
                catch { PlayerMoney = 0; }

                try
                {
                    if (Player.CurrentRunProgress != null)
                        AvailableColoursSnapshot = new List<TileType>(Player.CurrentRunProgress.GetAvailableColours());
                }
                catch { }
            }

            /// <summary>
            /// Computes each tile's letter options for all MaxTiles positions once, so the search
            /// only reads the table. Compat.Begin runs first so that the per-position lookups see
            /// this grid, player and boss set.
            /// </summary>
            public void BuildOptions()
            {
                Compat.Begin(Grid, Player, Tsm, BossModifiers, PreviousWords, GridNumber);
                foreach (var info in TileInfos)
                {
                    info.Options = new List<string>[MaxTiles];
                    for (var pos = 0; pos < MaxTiles; ++pos) info.Options[pos] = LetterOptions(info, pos);
                }
            }

            public List<string> LetterOptions(TileInfo info, int pos)
            {
                return Compat.LetterOptions(info.Tile, pos);
            }

            /// <summary>
            /// Adds, for each earlier word with poison tiles, the poison count times a tenth of
            /// that word's score rounded: a word scored 57 with two poison tiles gives 2 ×
            /// Round(5.7) = 12. Any exception leaves the bonus from the words handled so far.
            /// </summary>
            public void ComputePoisonBonus()
            {
                long bonus = 0;
                try
                {
                    foreach (var word in PreviousWords)
                    {
                        var poisoned = 0;
                        foreach (var tile in word.Tiles)
                            if (tile.IsTileType(TileType.Poison)) ++poisoned;
                        if (poisoned > 0)
                            bonus += poisoned * (long)System.Math.Round(word.Score.Score * 0.1f);
                    }
                }
                catch { }

                PoisonBonus = bonus;
            }

            /// <summary>
            /// Builds the ordered list of items that FastScore runs and one SandboxItem for each.
            /// RAM and Frankenstein are replaced by their inner items, unlike in
            /// BuildInventoryFlags. Favourite-stamp and Overhand targets are repeated so they score
            /// again, and the whole list is reversed when the Hourglass parity is odd.
            /// </summary>
            public void BuildFastScorer()
            {
                var items = new List<Item>();
                try { items.AddRange(Player.GetAllItems(false)); }
                catch { }
                foreach (var info in TileInfos)
                    if (info.Glyph == GlyphType.Item && info.Tile.ScatteredItem != null)
                        items.Add(info.Tile.ScatteredItem);

                var scorerItems = new List<Item>();
                Item overhand = null;
                var overhandCopies = 0;
                var stampCopies = 0;
                try
                {
                    var stickers = Player.GetStickers(false);
                    if (stickers != null) overhand = stickers.Find(i => i is Overhand);
                    // The Overhand sticker's first upgrade value is the number of extra copies of
                    // its target.
                    if (overhand != null) overhandCopies = overhand.UpgradeableComponents[0].VariableValue;
                }
                catch { }

                try
                {
                    var characterItem = Player.GetCharacter().GetCharacterItem();
                    if (characterItem != null && characterItem.UpgradeableComponents != null &&
                        characterItem.UpgradeableComponents.Count > 1)
                        stampCopies = characterItem.UpgradeableComponents[1].VariableValue - 1;
                    if (stampCopies < 0) stampCopies = 0;
                }
                catch { }

                foreach (var item in items)
                {
                    if (item is RandomAccessMemory ram)
                    {
                        try { foreach (var inner in ram.ItemsInMemory) scorerItems.Add(inner); }
                        catch { }
                        continue;
                    }

                    if (item is Frankenstein frankenstein)
                    {
                        try { foreach (var inner in frankenstein.StitchedItems) scorerItems.Add(inner); }
                        catch { }
                        continue;
                    }

                    scorerItems.Add(item);
                    try
                    {
                        // Each extra copy is the same item object, and each copy gets its own
                        // sandbox below.
                        if (stampCopies > 0 && Player.IsHumanBoyFavouriteStamp(item))
                            for (var i = 0; i < stampCopies; ++i) scorerItems.Add(item);
                    }
                    catch { }
                    try
                    {
                        if (overhandCopies > 0 && Player.IsOverhandTarget(item))
                            for (var i = 0; i < overhandCopies; ++i) scorerItems.Add(item);
                    }
                    catch { }
                }

                // Reversal happens after the copies are added, so the copies move with their
                // original item.
                if (HourglassOdd) scorerItems.Reverse();
                ScorerItems = scorerItems;
                Sandbox.Clear();
                foreach (var item in ScorerItems)
                {
                    // A null entry keeps Sandbox indices lined up with ScorerItems; FastScore then
                    // falls back to the real item at that index.
                    try { Sandbox.Add(new SandboxItem(item)); }
                    catch { Sandbox.Add(null); }
                }
            }

            /// <summary>
            /// Scores one path with the game's item and boss rules. It fills per-tile scores,
            /// applies bosses (before the items, or after them in reverse order when the Hourglass
            /// parity is odd), poker bonuses, money changes and each scorer item, then sums the
            /// tile scores and applies the bonus tokens in order. Sandboxes and the Unity random
            /// state are reset on entry and exit, so repeated calls do not affect each other.
            /// </summary>
            public long FastScore(List<Tile> tiles, List<TileSelection> sels, List<string> words)
            {
                RestoreSandbox();
                var randomState = UnityEngine.Random.state;
                try
                {
                    var step = Step;
                    step.TileScores.Clear();
                    step.TileScoreMultipliers.Clear();
                    step.TileScoreMultiplierFloats.Clear();
                    step.LettersInWordToPulse.Clear();
                    step.LettersOnGridToPulse.Clear();
                    step.WordBonus = null;
                    step.RelevantItem = null;
                    step.PokerHandTiles = null;
                    // Money is set here and again after currency and gold tiles are counted below.
                    step.Money = PlayerMoney;
                    foreach (var tile in tiles)
                    {
                        long value = 0;
                        try { value = tile.GetValue().Score; }
                        catch { }
                        step.TileScores.Add(new ScorePacket(value));
                        step.TileScoreMultipliers.Add(null);
                        step.TileScoreMultiplierFloats.Add(null);
                    }

                    Bonuses.Clear();
                    var money = PlayerMoney;
                    // Boss rules here change tile scores and money before any item sees them.
                    if (!HourglassOdd) ApplyBosses(step, ref money, BossModifiers, tiles);

                    // In the Bones round, suited tiles form a poker hand whose point value is
                    // added as a flat bonus.
                    if (IsBones)
                    {
                        var suited = new List<Tile>();
                        foreach (var tile in tiles)
                            if (tile.GetSuit() != Suit.None) suited.Add(tile);
                        if (suited.Count > 0)
                        {
                            try
                            {
                                PokerHand hand = default;
                                PokerHands.GetPokerHandFromTiles(suited, ref hand);
                                Bonuses.Add(new WordBonusToken(PokerHands.PokerHandPointValues[hand], false, false));
                            }
                            catch { }
                        }
                    }

                    foreach (var tile in tiles)
                    {
                        if (tile.GetGlyphType() != GlyphType.Currency) continue;
                        var amount = 1;
                        // With Kokeshi Dolls, a currency tile adds its letter's unchanged value
                        // instead of 1.
                        if (HasKokeshiDolls)
                        {
                            try
                            {
                                amount = Vocabulary.ActiveLanguageVocabulary.LanguageAlphabet.GetUnchangedLetterValue(
                                    Currency.GetLetterFromCurrency(tile.GetStringRepresentation(true)));
                            }
                            catch { }
                        }

                        money += amount;
                    }

                    foreach (var tile in tiles)
                        if (tile.GetTileType() == TileType.Gold && money > 0) --money;
                    step.Money = money;

                    for (var i = 0; i < ScorerItems.Count; ++i)
                    {
                        var sandboxItem = i < Sandbox.Count ? Sandbox[i] : null;
                        var item = sandboxItem != null ? sandboxItem.Item : ScorerItems[i];
                        if (item == null) continue;

                        // Per-item fields are reset so a bonus or highlight set by one item is not
                        // read as the next item's.
                        step.WordBonus = null;
                        step.RelevantItem = null;
                        step.LettersInWordToPulse.Clear();
                        step.LettersOnGridToPulse.Clear();
                        try
                        {
                            if (item is Scissors)
                            {
                                // Scissors add one multiplicative token per distinct pair: with an
                                // upgrade value of 50, each pair multiplies the total by 150 /
                                // 100.
                                var pairs = Scissors.GetMaxDistinctPairs(tiles);
                                var percent = 100;
                                try { percent = item.UpgradeableComponents[0].VariableValue + 100; }
                                catch { }
                                for (var p = 0; p < pairs.Count; ++p)
                                    Bonuses.Add(new WordBonusToken(percent, true, false));
                            }
                            else
                            {
                                for (var t = 0; t < tiles.Count; ++t)
                                    item.ApplyTileBonus(step, t, tiles, sels, PreviousWords, Grid);
                                // Clears IsBroken on the sandbox copy after the tile bonuses and
                                // before the word bonus, so a copy marked broken by tile bonuses
                                // still gets its word bonus.
                                sandboxItem?.ClearBroken();
                                Compat.ApplyWordBonusOld(item, step, GridNumber, tiles, words, sels, PreviousWords, Grid);
                            }
                        }
                        catch { }

                        // A word bonus set by this item is moved into Bonuses before the next item
                        // runs.
                        if (step.WordBonus != null)
                        {
                            Bonuses.Add(step.WordBonus);
                            step.WordBonus = null;
                        }
                    }

                    if (HourglassOdd)
                    {
                        var reversed = new List<BossModifier>(BossModifiers);
                        reversed.Reverse();
                        ApplyBosses(step, ref money, reversed, tiles);
                    }

                    // Under the Lexographer challenge, cursed tiles score zero with a zero
                    // multiplier, after all items and bosses have run.
                    if (IsLexographer)
                    {
                        for (var t = 0; t < tiles.Count; ++t)
                        {
                            if (!Compat.IsCursedOld(tiles[t])) continue;
                            step.TileScores[t] = new ScorePacket(0);
                            step.TileScoreMultipliers[t] = 0;
                        }
                    }

                    long total = 0;
                    foreach (var packet in step.TileScores)
                    {
                        // An infinite tile score ends the sum at once, as long.MinValue or
                        // long.MaxValue by its sign.
                        if (packet.IsInfinite) return packet.IsNegative ? long.MinValue : long.MaxValue;
                        total += packet.Score;
                    }

                    foreach (var bonus in Bonuses)
                    {
                        if (bonus == null) continue;
                        // Conditional tokens count only when their condition holds on the running
                        // total at this point in the list, not on the final sum.
                        if (bonus is ConditionalWordBonusToken conditional &&
                            (conditional.Condition == WordBonusCondition.IfZero && total != 0 ||
                             conditional.Condition == WordBonusCondition.IfNegative && total >= 0))
                            continue;
                        // Multiplicative tokens are percentages with integer division: a total of
                        // 37 with a 150 token becomes 37 × 150 / 100 = 55.
                        if (bonus.IsMultiplicative) total = total * bonus.Bonus.Score / 100;
                        else total += bonus.Bonus.Score;
                    }

                    // The poison bonus is added last, after every multiplier.
                    total += PoisonBonus;
                    return total;
                }
                finally
                {
                    RestoreSandbox();
                    UnityEngine.Random.state = randomState;
                }
            }

            /// <summary>
            /// Writes each sandbox's stored volatile values back and restores the run's available
            /// colours from the snapshot. A null sandbox entry is skipped.
            /// </summary>
            private void RestoreSandbox()
            {
                foreach (var sandboxItem in Sandbox) sandboxItem?.Restore();
                // Without run progress there is no colour list to restore.
                if (Player.CurrentRunProgress == null) return;
                try
                {
                    var colours = Player.CurrentRunProgress.GetAvailableColours();
                    colours.Clear();
                    colours.AddRange(AvailableColoursSnapshot);
                }
                catch { }
            }

            /// <summary>
            /// Applies three boss kinds in list order: ReducedLetterValue subtracts its amount from
            /// every tile score, StealsMoney lowers money but never below zero, and NegativeMoney
            /// adds a flat token of minus its amount times the current money. Other boss kinds are
            /// ignored here.
            /// </summary>
            private void ApplyBosses(ScoreCalcVizInfo step, ref int money, List<BossModifier> bosses, List<Tile> tiles)
            {
                if (bosses == null) return;
                foreach (var boss in bosses)
                {
                    if (boss is ReducedLetterValue)
                    {
                        long reduction = 0;
                        try { reduction = boss.FloorAdjustedModification; }
                        catch { }
                        for (var i = 0; i < step.TileScores.Count; ++i) step.TileScores[i] -= reduction;
                    }
                    else if (boss is StealsMoney)
                    {
                        if (money > 0)
                        {
                            var stolen = 0;
                            try { stolen = boss.FloorAdjustedModification; }
                            catch { }
                            money = System.Math.Max(money - stolen, 0);
                        }
                    }
                    else if (boss is NegativeMoney)
                    {
                        var penalty = 0;
                        try { penalty = boss.FloorAdjustedModification; }
                        catch { }
                        // The token uses money as it stands at this point, so boss order and
                        // whether bosses run before or after the items change the result.
                        if (money > 0) Bonuses.Add(new WordBonusToken(-penalty * money, false, false));
                    }
                }
            }
        }

        /// <summary>
        /// Path kept for rescoring: its tiles, selections and words are copied when Evaluate stores
        /// it, so later changes to the running path leave it untouched.
        /// </summary>
        internal class Candidate
        {
            public List<string> Words;

            public List<Tile> Tiles;

            public List<TileSelection> Selections;

            /// <summary>
            /// Score from Evaluate, already negated under TwoWrongs.
            /// </summary>
            public long Score;
        }

        // ---- item sandbox ---------------------------------------------------------

        internal class SandboxItem
        {
            public Item Item;

            private FieldInfo[] _volatileFields;

            private object[] _initialValues;

            public SandboxItem(Item real)
            {
                // Needs a public parameterless constructor on the item's type; if this throws,
                // BuildFastScorer stores null for this item.
                Item = (Item)System.Activator.CreateInstance(real.GetType());
                CopyFields(real, Item);
                var fields = real.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
                // Only public instance fields with these names are reset between scorings; any
                // other field changed by item logic keeps its change on the copy.
                var volatileNames = new HashSet<string>
                {
                    "RedCount", "Count", "WordLength", "CurrentWord", "RedsFound", "BluesFound", "VoidsFound",
                    "ShinysFound", "PurplesFound", "GoldsFound", "GlitchesFound", "PinksFound", "GreensFound",
                    "CactusesFound", "WhitesFound", "MulticolouredWordsSubmitted", "BlueTilesUsed",
                    "NumberOfGlitchTilesUsed", "IsBroken", "WordsAtEachLevel"
                };
                var volatileFields = new List<FieldInfo>();
                foreach (var field in fields)
                    if (volatileNames.Contains(field.Name)) volatileFields.Add(field);
                _volatileFields = volatileFields.ToArray();
                _initialValues = new object[_volatileFields.Length];
                for (var i = 0; i < _volatileFields.Length; ++i)
                    _initialValues[i] = CloneValue(_volatileFields[i].GetValue(Item));
            }

            /// <summary>
            /// Copies every public instance field; a field that fails to set keeps the new
            /// instance's default.
            /// </summary>
            private static void CopyFields(Item from, Item to)
            {
                foreach (var field in from.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    try { field.SetValue(to, CloneValue(field.GetValue(from))); }
                    catch { }
                }
            }

            /// <summary>
            /// List values are copied into a new list of the same type, element by element. This is
            /// shallow: the elements are shared. Non-list values, and lists whose type cannot be
            /// built this way, are returned as they are.
            /// </summary>
            private static object CloneValue(object value)
            {
                if (!(value is System.Collections.IList list)) return value;
                try
                {
                    var copy = (System.Collections.IList)System.Activator.CreateInstance(value.GetType());
                    foreach (var element in list) copy.Add(element);
                    return copy;
                }
                catch
                {
                    return value;
                }
            }

            public void Restore()
            {
                for (var i = 0; i < _volatileFields.Length; ++i)
                {
                    // Each restore writes a fresh clone, so changes made during scoring never
                    // reach the stored initial list.
                    try { _volatileFields[i].SetValue(Item, CloneValue(_initialValues[i])); }
                    catch { }
                }
            }

            /// <summary>
            /// Sets IsBroken to false on types that have such a field; types without one are left
            /// alone.
            /// </summary>
            public void ClearBroken()
            {
                try
                {
                    var field = Item.GetType().GetField("IsBroken", BindingFlags.Instance | BindingFlags.Public);
                    if (field != null) field.SetValue(Item, false);
                }
                catch { }
            }
        }

        // ---- DFS stack ------------------------------------------------------------

        internal class DfsFrame
        {
            public int TileIdx, TrieNode, WordStart;
            public long BaseValue;
            public string Opt;
            public TileSelection Sel;
            /// <summary>
            /// IsRoot marks the start-tile frame, which never changes path state itself; Entered
            /// makes the word check and next-tile listing run once per frame.
            /// </summary>
            public bool IsRoot, Entered;
            public List<NextCand> Next;
            public int NextIndex;
            public NextCand CurCand;
            public List<string> CurOptions;
            public int OptIndex;
        }

        /// <summary>
        /// A tile the path may step to next, with the selection that reaches it.
        /// </summary>
        internal class NextCand
        {
            public int Idx;
            public TileSelection Sel;
        }

        /// <summary>
        /// Shared empty list returned when no letter fits; callers only read it.
        /// </summary>
        private static readonly List<string> _emptyOptions = new List<string>();

        // ---- public API -----------------------------------------------------------

        /// <summary>
        /// Snapshot the grid into a <see cref="SearchState"/> without searching,
        /// so the long search can be stepped over many frames
        /// (<see cref="StepSearch"/>). Null when there is no grid, player or
        /// word trie yet, or no tiles to search.
        /// </summary>
        public static SearchState BeginSearch(EncounterController enc)
        {
            // Each early null leaves no partial state behind, and the caller can try again later.
            var grid = enc.GetGridData();

            if (grid == null) return null;
            // The word trie is built ahead of time; without it this run is skipped.
            if (!_trieBuilt) return null;

            // Null boss or history lists become empty lists so later loops need no null checks.
            var modifiers = enc.GetBossModifiers() ?? new List<BossModifier>();
            var previousWords = enc.GetPreviousWords() ?? new List<HistoricWord>();
            var gridsGenerated = enc.CurrentGridsGenerated();
            var player = GameStatics.GetPlayer();
            if (player == null) return null;
            TileSelectionManager tsm = null;
            try
            {
                // Takes the first manager found; the search runs with a null manager when none
                // exists or the lookup throws.
                var tsms = Object.FindObjectsByType<TileSelectionManager>(FindObjectsSortMode.None);
                if (tsms != null && tsms.Length > 0) tsm = tsms[0];
            }
            catch
            {
            }

            var state = new SearchState
            {
                Grid = grid,
                BossModifiers = modifiers,
                PreviousWords = previousWords,
                GridNumber = gridsGenerated,
                Player = player,
                Tsm = tsm,
                TwoWrongs = player.CurrentRunProgress != null && Compat.ActiveChallenge(typeof(TwoWrongs)) is TwoWrongs,
                Challenge = null,
                Stopwatch = Stopwatch.StartNew(),
                RandomState = Random.state
            };

            // Only tiles available at this moment take part; tiles that appear later are unknown
            // to this search.
            var tiles = grid.GetAvailableTiles();

            if (tiles == null || tiles.Count == 0) return null;

            if (!state.BuildTileInfos(tiles)) return null;

            // These build steps run in this order: the flags set HourglassOdd, which
            // BuildFastScorer reads, and BuildOptions needs TileInfos filled first.
            state.BuildInventoryFlags();
            state.BuildOptions();
            state.BuildFastScorer();
            state.ComputePoisonBonus();

            var order = new List<int>();

            for (var i = 0; i < state.TileInfos.Count; ++i) order.Add(i);

            // Starts the highest-value tiles first, so if a cap stops the search early, the
            // strongest starts have been covered. Equal values have no fixed order, since
            // List.Sort is not stable.
            order.Sort((a, b) => state.TileInfos[b].BaseValue.CompareTo(state.TileInfos[a].BaseValue));
            state.StartOrder = order; state.StartIndex = 0;

            return state;
        }

        /// <summary>
        /// Run one budget slice of the word/path search. Returns the exact
        /// step's result once the search is exhausted or a safety cap is reached,
        /// false if <paramref name="budgetMs"/> elapsed first - call again next
        /// tick to resume. The clock is checked every 4 loop iterations.
        /// </summary>
        public static bool StepSearch(SearchState state, int budgetMs)
        {
            // Each call is one slice. The loop pops or pushes one frame per pass, and every exit
            // adds this slice's time to WorkMs.
            Compat.SearchSliceBegin();
            var sliceClock = Stopwatch.StartNew();
            var checks = 0;
            while (true) {
                // The clock is read only on every fourth pass; a slice can overrun budgetMs by up
                // to three passes.
                if ((checks = checks + 1) % 4 == 0 && sliceClock.ElapsedMilliseconds >= budgetMs)
                {
                    state.WorkMs += sliceClock.ElapsedMilliseconds;
                    return false;             // sliced out: resume next tick
                }
                // The caps are the total slice time against Compat.SearchCapMs() and Expansions
                // against MaxExpansions. Once Aborted is set, every later call goes straight to
                // the exact step.
                if (state.Aborted || state.WorkMs + sliceClock.ElapsedMilliseconds > Compat.SearchCapMs() |
                    state.Expansions > MaxExpansions)
                {
                    state.Aborted = state.Aborted ||
                        state.WorkMs + sliceClock.ElapsedMilliseconds > Compat.SearchCapMs() |
                        state.Expansions > MaxExpansions;
                    state.WorkMs += sliceClock.ElapsedMilliseconds;
                    return Compat.StepExact(state, budgetMs);
                }
                // emulate Start + recurse off the saved stack
                if (state.Stack.Count == 0)
                {
                    // Every start tile has been tried and the stack is empty, so the search is
                    // exhausted.
                    if (state.StartIndex >= state.StartOrder.Count) { state.WorkMs += sliceClock.ElapsedMilliseconds; return Compat.StepExact(state, budgetMs); }
                    var idx = state.StartOrder[state.StartIndex++];
                    // Resets the running path before a new start, since the root frame pushes onto
                    // an empty path.
                    state.PathLen = 0; state.UsedMask = 0; state.WordLen = 0; state.RunningBase = 0;
                    var info = state.TileInfos[idx];
                    // Only the start tile gets a FORWARD selection and a wobbly check; later steps
                    // are built as BACKWARD.
                    var sel = Compat.NewSel(info.Tile, TileSelectionMethod.FORWARD, Compat.IsWobblyOld(info.Tile, state.Tsm));
                    var f = new DfsFrame { TileIdx = idx, Sel = sel, TrieNode = 0, IsRoot = true };
                    f.CurOptions = OptionsFor(state, idx, 0, 0); f.OptIndex = 0;
                    state.Stack.Add(f);
                }
                else
                {
                    var f = state.Stack[state.Stack.Count - 1];
                    if (f.IsRoot)                                       // root option loop
                    {
                        // The root frame is removed without PopFrame because it never pushed a
                        // tile.
                        if (f.OptIndex >= f.CurOptions.Count) state.Stack.RemoveAt(state.Stack.Count - 1);
                        else
                        {
                            var opt = f.CurOptions[f.OptIndex++];
                            // A start option that leaves the trie (-1) is skipped, so no path
                            // begins with it.
                            var child = WalkOpt(0, opt);
                            if (child >= 0) PushFrame(state, f.TileIdx, f.Sel, child, opt);
                        }
                        continue;
                    }
                    if (!f.Entered)                                     // first visit: word check + next tiles
                    {
                        f.Entered = true;
                        // The word check runs once per frame, on first visit, so each path is
                        // scored at most once.
                        if (_trieIsWord[f.TrieNode])
                        {
                            // Paths are scored only when Compat.SearchLengthOk accepts the length
                            // under the active bosses.
                            if (state.PathLen >= 1 && Compat.SearchLengthOk(state.PathLen, state.BossModifiers))
                                Evaluate(state);
                        }
                        // At MaxTiles, or once aborted, no next tiles are listed, so the frame
                        // pops on the next pass.
                        if (state.PathLen < MaxTiles && !state.Aborted)
                        {
                            var info = state.TileInfos[f.TileIdx];
                            f.Next = new List<NextCand>();
                            if (Compat.IsSpecialMove(info.Tile))
                            {
                                List<TileSelection> sels0 = null;
                                // Special movers ask the game for legal next selections from the
                                // whole path so far; if the call throws, this tile gets no next
                                // tiles.
                                try { sels0 = Compat.NextTiles(GridUtility.Singleton, state.Grid,
                                    state.PathTilesList(), state.Tsm, false, state.PathSelsList()); }
                                catch { }
                                if (sels0 != null)
                                    foreach (var s in sels0)
                                    {
                                        if (s == null || s.SelectedTile == null) continue;
                                        var ni = state.IndexOf(s.SelectedTile);
                                        // Tiles outside the snapshot (index -1) or already on the
                                        // path are skipped.
                                        if (ni >= 0 && (state.UsedMask & (1 << ni)) == 0)
                                            f.Next.Add(new NextCand { Idx = ni, Sel = s });
                                    }
                            }
                            else
                            {
                                foreach (var ni in info.Neighbours)
                                    if ((state.UsedMask & (1 << ni)) == 0)
                                        f.Next.Add(new NextCand { Idx = ni, Sel = Compat.NewSel(state.TileInfos[ni].Tile, TileSelectionMethod.BACKWARD, false) });
                            }
                            // A null CurOptions means the current next tile has not had its
                            // options loaded yet.
                            f.NextIndex = 0; f.CurOptions = null;
                        }
                    }
                    // Undoes this frame's push and removes it; the parent frame then goes on to
                    // its next option or tile.
                    if (f.Next == null || f.NextIndex >= f.Next.Count) { PopFrame(state, f); state.Stack.RemoveAt(state.Stack.Count - 1); continue; }
                    if (f.CurOptions == null)
                    {
                        var cand = f.Next[f.NextIndex];
                        f.CurCand = cand;
                        // Options depend on the position (PathLen, the new tile's position in the
                        // word) and on the current trie node, for wildcards.
                        f.CurOptions = OptionsFor(state, cand.Idx, state.PathLen, f.TrieNode); f.OptIndex = 0;
                    }
                    // All options of this next tile are done, so the frame moves on to the next
                    // tile.
                    if (f.OptIndex >= f.CurOptions.Count) { f.CurOptions = null; ++f.NextIndex; continue; }
                    {
                        var opt = f.CurOptions[f.OptIndex++];
                        var child = WalkOpt(f.TrieNode, opt);
                        if (child >= 0) PushFrame(state, f.CurCand.Idx, f.CurCand.Sel, child, opt);
                    }
                }
            }
        }

        /// <summary>
        /// Letter options for a tile at word position <paramref name="pos"/>.
        /// Empty when no letter may go here; wildcard options (for the given trie
        /// node) when the tile's own table is empty; otherwise the shared per-tile
        /// table.
        /// </summary>
        private static List<string> OptionsFor(SearchState state, int tileIdx, int pos, int trieNode)
        {
            if (!Compat.LowOk(pos, state.TileInfos[tileIdx].Tile)) return _emptyOptions;
            if (Compat.StretchDrop(pos, state.TileInfos[tileIdx].Tile)) return Compat.DropOptions();
            var wild = Compat.ConsWild(pos, state.TileInfos[tileIdx].Tile, trieNode);
            if (wild != null) return wild;
            var info = state.TileInfos[tileIdx];
            var shared = info.Options != null && pos < info.Options.Length
                ? info.Options[Compat.StretchPos(pos)] : null;
            if (shared == null) return _emptyOptions;
            // An empty table entry means any letter may go here, so options come from the trie
            // node; a null entry means none may.
            return shared.Count > 0 ? shared : Compat.WildOptions(trieNode);
        }

        /// <summary>
        /// Walk an option's letters from the given trie node, or -1 when the
        /// word (prefix) was never registered.
        /// </summary>
        private static int WalkOpt(int node, string opt)
        {
            for (var i = 0; i < opt.Length; ++i)
            {
                var code = opt[i] - 'a';
                if (code < 0 || code >= 26) return -1;
                // Child lookup goes through Compat.TrieChild; -1 means no word continues with this
                // letter.
                node = Compat.TrieChild(node, code);
                if (node < 0) return -1;
            }
            return node;
        }

        /// <summary>
        /// Adds the tile and its option to the running path, word, mask and base sum, and pushes a
        /// new frame that records how to undo this. Compat.OnPush and Compat.OnPushOpt are called
        /// with the position before PathLen is increased.
        /// </summary>
        private static void PushFrame(SearchState state, int tileIdx, TileSelection sel, int trieNode, string opt)
        {
            var info = state.TileInfos[tileIdx];
            Compat.OnPush(state.PathLen, info.Tile);
            Compat.OnPushOpt(state.PathLen, info.Tile, opt);

            // WordStart holds the word length before this option's letters, so PopFrame can remove
            // them however many there are.
            var f = new DfsFrame { TileIdx = tileIdx, Sel = sel, TrieNode = trieNode, Opt = opt, WordStart = state.WordLen, BaseValue = info.BaseValue };

            state.Path[state.PathLen] = tileIdx; state.PathTiles[state.PathLen] = info.Tile;
            state.PathSels[state.PathLen] = sel; ++state.PathLen; state.UsedMask |= 1 << tileIdx;
            for (var i = 0; i < opt.Length; ++i) state.WordChars[state.WordLen++] = opt[i];
            state.RunningBase += info.BaseValue;
            ++state.Expansions;
            state.Stack.Add(f);
        }

        /// <summary>
        /// Exact reverse of PushFrame. Path array entries past PathLen are left as they are.
        /// </summary>
        private static void PopFrame(SearchState state, DfsFrame frame)
        {
            state.RunningBase -= frame.BaseValue; state.WordLen = frame.WordStart;
            state.UsedMask &= ~(1 << frame.TileIdx); --state.PathLen;
        }

        /// <summary>
        /// Writes back the random state from BeginSearch before validating, then hands off to
        /// ValidateTop. Returns null when nothing was collected or nothing passes validation.
        /// </summary>
        public static SolverResult FinishSearch(SearchState state)
        {
            state.Stopwatch.Stop();
            Random.state = state.RandomState;
            if (state.Top.Count == 0) return null;
            var result = ValidateTop(state);
            if (result == null) return null;

            // SearchComplete is true only when no cap stopped the search.
            result.SearchComplete = !state.Aborted;
            result.PathsChecked = state.Expansions;
            result.WordsScored = state.WordsFound;
            MelonLogger.Msg("Auto Solver: searched " + state.Expansions + " expansions, " + state.WordsFound +
                " valid words, " + state.FastScores + " fast scores, in " + state.Stopwatch.ElapsedMilliseconds +
                "ms, complete=" + (!state.Aborted) + ".");
            return result;
        }

        /// <summary>
        /// Validate the kept candidates with the game's word check and return
        /// the game-accepted one with the highest exact score, or null if none
        /// passes.
        /// </summary>
        private static SolverResult ValidateTop(SearchState state)
        {
            SolverResult best = null;
            foreach (var c in state.Top)
            {
                var tilesList = new List<Tile>(c.Tiles);

                // Path legality first.
                if (!IsChallengeValid(state, tilesList)) continue;

                // The game's own word check; null or empty when it rejects the path.
                string validWord = null;
                try { validWord = Compat.ValidWordOld(tilesList, state.BossModifiers, null); } catch { }
                // With a Honeypot, fall back to the concatenated tile text.
                if (string.IsNullOrEmpty(validWord) && state.HasHoneypot)
                {
                    List<string> concat = null;
                    try { concat = Compat.ConcatOld(tilesList, state.BossModifiers); }
                    catch { }
                    // The Honeypot fallback joins Compat.ConcatOld's pieces and lowercases them,
                    // and is tried only after the game's word check gave nothing.
                    if (concat != null && concat.Count > 0) validWord = string.Join("", concat).ToLower();
                }

                if (!string.IsNullOrEmpty(validWord))
                {
                    var finalWords = new List<string> { validWord.ToLower() };
                    // The exact score uses the word the game accepted, which can differ from the
                    // letters the search built.
                    var score = Compat.ExactScore(state, c.Tiles, c.Selections, finalWords);
                    // Negated like Evaluate's score, so under TwoWrongs the lowest raw score wins
                    // here too.
                    if (state.TwoWrongs) score = -score;
                    if (best == null || score > best.Score)
                        best = new SolverResult { Words = new List<string> { validWord.ToLower() }, Tiles = tilesList, Score = score };
                }
            }

            Compat.ReportExact();
            return (SolverResult)Compat.FinalizeResult(best);
        }

        /// <summary>
        /// Path legality of a candidate, without scoring.
        /// </summary>
        private static bool IsChallengeValid(SearchState state, List<Tile> tiles)
        {
            return Compat.PathOk(tiles);
        }

        // ---- word/path search -----------------------------------------------------

        private static void Evaluate(SearchState state)
        {
            var tiles = new List<Tile>(state.PathTilesList());

            // path-level legality first: no reason to score a path the game
            // would reject.
            if (!IsChallengeValid(state, tiles)) return;

            // The word is built from the chosen options, so a multi-letter option counts as
            // several characters.
            var word = new string(state.WordChars, 0, state.WordLen);
            var words = new List<string> { word };
            var sels = new List<TileSelection>(state.PathSelsList());
            var fast = Compat.DeferEstimate(state, tiles, sels, words);
            var score = Compat.Collect(fast, tiles, sels, words);
            ++state.FastScores; ++state.WordsFound;
            if (state.TwoWrongs) score = -score;

            var cand = new Candidate { Words = words, Tiles = tiles, Selections = sels, Score = score };
            state.Top.Add(cand);
            // The list may hold up to KeepTop + 80 = 100 candidates. A 101st entry triggers a
            // linear scan that drops the lowest score; on a tie the earliest one goes.
            if (state.Top.Count > KeepTop + 80)                         // drop the weakest candidate
            {
                var worstIdx = 0;
                for (var i = 1; i < state.Top.Count; ++i)
                    if (state.Top[i].Score < state.Top[worstIdx].Score) worstIdx = i;
                state.Top.RemoveAt(worstIdx);
            }
        }

        // ---- trie snapshot --------------------------------------------------------

        /// <summary>
        /// Build the word trie for the active language in time-budgeted slices;
        /// true once it is built. The first call lists the words of every
        /// per-length trie, later calls resume adding nodes where the last slice
        /// stopped.
        /// </summary>
        public static bool StepTrieBuild(int budgetMs)
        {
            var vocab = Vocabulary.ActiveLanguageVocabulary;
            if (vocab == null) return false;
            if (_trieBuilt && _rootLanguage == vocab.Language) return true;
            var sliceClock = Stopwatch.StartNew();

            if (_trieBuildWords == null)
            {
                _trieBuilt = false;
                _trieBuildWords = new List<string>();
                try
                {
                    // The list is gathered in one go on the first slice; only node insertion is
                    // spread over slices.
                    foreach (var kv in vocab.TriesByLength)
                        if (kv.Value != null) _trieBuildWords.AddRange(kv.Value.GetAllWords());
                }
                catch (System.Exception e)
                {
                    MelonLogger.Error("Auto Solver: could not list words: " + e);
                    // Clearing the staged list makes the next call retry the listing from the
                    // start.
                    _trieBuildWords = null;
                    return false;
                }

                _trieBuildChildren = new List<int[]> { NewNode() };
                _trieBuildIsWord = new List<bool> { false };
                _trieBuildIndex = 0;
                _trieBuildCount = 0;
                _rootLanguage = vocab.Language;
            }

            while (_trieBuildIndex < _trieBuildWords.Count)
            {
                var w = _trieBuildWords[_trieBuildIndex++];
                if (string.IsNullOrEmpty(w)) continue;
                var node = 0;
                foreach (var c in w)
                {
                    // Characters outside 'a'..'z' are skipped, not rejected, so such words are
                    // stored with those characters removed.
                    if (c < 'a' || c > 'z') continue;
                    var code = c - 'a';
                    if (_trieBuildChildren[node][code] < 0)
                    {
                        _trieBuildChildren[node][code] = _trieBuildChildren.Count;
                        _trieBuildChildren.Add(NewNode());
                        _trieBuildIsWord.Add(false);
                    }

                    node = _trieBuildChildren[node][code];
                }

                // The word-end flag goes on the node reached after the last kept letter; a word
                // made only of skipped characters marks the root.
                if (!_trieBuildIsWord[node]) { _trieBuildIsWord[node] = true; ++_trieBuildCount; }
                // The clock is read every 1024 words, so one slice can run past budgetMs by up to
                // that many insertions.
                if ((_trieBuildIndex & 1023) == 0 && sliceClock.ElapsedMilliseconds >= budgetMs)
                    return false;             // sliced out: resume next tick
            }

            // The finished tables are published only here, so readers never see a trie that is
            // still being built.
            _trieChildren = _trieBuildChildren;
            _trieIsWord = _trieBuildIsWord;
            _trieBuilt = true;
            _trieBuildWords = null; _trieBuildChildren = null; _trieBuildIsWord = null;
            MelonLogger.Msg("Auto Solver: word trie built, " + _trieBuildCount + " words.");
            return true;
        }

        /// <summary>
        /// A new node with every child set to -1, meaning no child for that letter.
        /// </summary>
        private static int[] NewNode()
        {
            var node = new int[26];
            for (var i = 0; i < 26; ++i) node[i] = -1;
            return node;
        }
    }
}
