/*
 * Stand-in for the word game's scoring. Not the game: a word scores its tiles' values after each
 * item's tile and word bonuses, then the word bonus tokens (added, or multiplied in percent).
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ScorePacket
{
    public long Score;
    public bool IsInfinite, IsNegative;

    public ScorePacket(long score)
    {
        Score = score;
        IsNegative = score < 0;
    }

    public static ScorePacket operator -(ScorePacket packet, long amount) { return new ScorePacket(packet.Score - amount); }
}

public enum WordBonusCondition { IfZero, IfNegative }

public class WordBonusToken
{
    public ScorePacket Bonus;
    public bool IsMultiplicative;

    public WordBonusToken(int bonus, bool isMultiplicative, bool fromItem)
    {
        Bonus = new ScorePacket(bonus);
        IsMultiplicative = isMultiplicative;
    }
}

public class ConditionalWordBonusToken : WordBonusToken
{
    public WordBonusCondition Condition;

    public ConditionalWordBonusToken(int bonus, bool isMultiplicative, bool fromItem, WordBonusCondition condition)
        : base(bonus, isMultiplicative, fromItem)
    {
        Condition = condition;
    }
}

public class ScoreCalcVizInfo
{
    public List<ScorePacket> TileScores = new List<ScorePacket>();
    public List<int?> TileScoreMultipliers = new List<int?>();
    public List<float?> TileScoreMultiplierFloats = new List<float?>();
    public List<Tile> LettersInWordToPulse = new List<Tile>();
    public List<Tile> LettersOnGridToPulse = new List<Tile>();
    public WordBonusToken WordBonus;
    public Item RelevantItem;
    public List<Tile> PokerHandTiles;
    public int Money;
    internal readonly List<WordBonusToken> Bonuses = new List<WordBonusToken>();
}

public static class ScoreCalculation
{
    public static List<ScoreCalcVizInfo> CalculateOverallScore(List<TileSelection> selections, List<string> words, List<Item> items,
        List<HistoricWord> previousWords, List<BossModifier> bosses, GridData grid, int gridNumber, SubmittedWords submitted)
    {
        ScoreCalcVizInfo info = new ScoreCalcVizInfo();
        List<Tile> tiles = selections.Select(s => s.SelectedTile).ToList();
        foreach (Tile tile in tiles)
        {
            info.TileScores.Add(tile.GetValue());
            info.TileScoreMultipliers.Add(null);
            info.TileScoreMultiplierFloats.Add(null);
        }
        Player player = GameStatics.GetPlayer();
        info.Money = player != null ? player.Money : 0;
        foreach (Item item in items)
        {
            info.WordBonus = null;
            for (int t = 0; t < tiles.Count; t++) item.ApplyTileBonus(info, t, tiles, selections, previousWords, grid);
            item.ApplyWordBonus(info, gridNumber, tiles, words, selections, previousWords, grid, tiles);
            if (info.WordBonus != null) info.Bonuses.Add(info.WordBonus);
        }
        return new List<ScoreCalcVizInfo> { info };
    }

    public static ScorePacket GetScoreFromScoreCalcInfo(List<ScoreCalcVizInfo> infos)
    {
        long total = 0;
        foreach (ScoreCalcVizInfo info in infos)
        {
            long sum = 0;
            for (int t = 0; t < info.TileScores.Count; t++)
                sum += info.TileScores[t].Score * (info.TileScoreMultipliers[t] ?? 1);
            foreach (WordBonusToken bonus in info.Bonuses)
                sum = bonus.IsMultiplicative ? sum * bonus.Bonus.Score / 100 : sum + bonus.Bonus.Score;
            total += sum;
        }
        return new ScorePacket(total);
    }
}

public enum PokerHand { HighCard, Pair, ThreeOfAKind, FourOfAKind }

public static class PokerHands
{
    public static Dictionary<PokerHand, int> PokerHandPointValues = new Dictionary<PokerHand, int>
    {
        { PokerHand.HighCard, 5 }, { PokerHand.Pair, 10 }, { PokerHand.ThreeOfAKind, 30 }, { PokerHand.FourOfAKind, 60 }
    };

    /// <summary>The hand is set by the most tiles that share one text.</summary>
    public static void GetPokerHandFromTiles(List<Tile> tiles, ref PokerHand hand)
    {
        int most = tiles.GroupBy(t => t.GetStringRepresentation(true)).Max(g => g.Count());
        hand = (PokerHand)Math.Min(most - 1, (int)PokerHand.FourOfAKind);
    }
}
