/*
 * Stand-in for the word game's items, boss modifiers and challenges. Not the game: items carry
 * their upgrade values and colours and add no bonus of their own; the kinds are types the mod asks
 * for by name, so each is an empty subclass unless the mod reads a member of it.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Item kinds, boss modifiers and challenge runs are told apart only by their class, and only
/// Overhand overrides IsSticker to answer true. The few classes with members hold what the host
/// sets, such as the items that memory, stitching, snapshot or freezing items wrap. Upgrade adds
/// one to VariableValue. Scissors groups tiles by their text and keeps each text seen at least
/// twice, so three A tiles and one B give just A.
/// </summary>
public class UpgradeableComponent
{
    public int VariableValue;

    public void Upgrade() { VariableValue++; }
}

public class Item
{
    public List<UpgradeableComponent> UpgradeableComponents = new List<UpgradeableComponent>();
    public List<TileType> RelevantColours = new List<TileType>();

    public virtual bool IsSticker() { return false; }

    public virtual void ApplyTileBonus(ScoreCalcVizInfo info, int tileIndex, List<Tile> tiles, List<TileSelection> selections,
        List<HistoricWord> previousWords, GridData grid)
    {
    }

    public virtual void ApplyWordBonus(ScoreCalcVizInfo info, int gridNumber, List<Tile> tiles, List<string> words,
        List<TileSelection> selections, List<HistoricWord> previousWords, GridData grid, List<Tile> allTiles)
    {
    }
}

public class RandomAccessMemory : Item
{
    public List<Item> ItemsInMemory = new List<Item>();
}

public class Frankenstein : Item
{
    public List<Item> StitchedItems = new List<Item>();
}

public class Snapshot : Item
{
    public Item SnapshottedItem;
}

public class IceCube : Item
{
    public Item FrozenItem;
}

public class Queen : Item { }
public class RedEnvelope : Item { }
public class SpicyPepper : Item { }
public class Automobile : Item { }
public class SluggishZombie : Item { }
public class Jellyfish : Item { }
public class CardShark : Item { }
public class BunchOfGrapes : Item { }
public class NumberGoUp : Item { }
public class Microscope : Item { }
public class TestTube : Item { }
public class Flamingo : Item { }
public class Honeypot : Item { }
public class KokeshiDolls : Item { }
public class HungrySnake : Item { }
public class FullMoon : Item { }

public class Overhand : Item
{
    public override bool IsSticker() { return true; }
}

public class Scissors : Item
{
    /// <summary>One pair for each text that two or more of the tiles share.</summary>
    public static List<string> GetMaxDistinctPairs(List<Tile> tiles)
    {
        return tiles.GroupBy(t => t.GetStringRepresentation(true)).Where(g => g.Count() >= 2).Select(g => g.Key).ToList();
    }
}

public class Hourglass : Item { }
public class GoldStar : Item { }
public class Goose : Item { }
public class StrongSignal : Item { }
public class CableCar : Item { }
public class MischievousImp : Item { }
public class Saw : Item { }
public class LightBulb : Item { }
public class FuelPump : Item { }
public class Electrician : Item { }
public class DeadBattery : Item { }
public class Flashlight : Item { }
public class Rocket : Item { }
public class Selfie : Item { }
public class Zap : Item { }
public class Megaphone : Item { }
public class NutAndBolt : Item { }
public class SafetyGoggles : Item { }
public class PowerOfFriendship : Item { }
public class PowerOfLove : Item { }
public class ElectricPlug : Item { }

namespace Llong.Unlocks
{
    public class Spaghetti : Item { }

    public class YoYo : Item { }
}

public class BossModifier
{
    public int FloorAdjustedModification;
}

public class MichaelBoss : BossModifier
{
    public bool SummonedBossesDefeated;
}

public class SandySaguaroBoss : BossModifier
{
    public List<Tile> CurrentlyActiveConsumableTiles = new List<Tile>();
}

public class MinWordLength : BossModifier { }
public class MaxWordLength : BossModifier { }
public class ReducedLetterValue : BossModifier { }
public class StealsMoney : BossModifier { }
public class NegativeMoney : BossModifier { }

public class ChallengeRun { }
public class TwoWrongs : ChallengeRun { }
public class TheBonesRound : ChallengeRun { }
public class Lexographer : ChallengeRun { }
public class SicilianDefense : ChallengeRun { }
public class UpAndUp : ChallengeRun { }
public class Chromaphobia : ChallengeRun { }
public class Chromaphilia : ChallengeRun { }
public class Cursophobia : ChallengeRun { }
public class DLCHumanBoyUnlock : ChallengeRun { }
public class SupplyAndDemand : ChallengeRun { }
