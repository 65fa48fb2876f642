/*
 * Stand-in for the word game's run: player, run progress, encounter, scene objects, the item
 * cache and the wire, bracket and currency rules. Not the game: each holds what the host gives it
 * and answers from that; wires follow one plain rule (see Wires).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class GameStatics
{
    public static Player Player;

    public static Player GetPlayer() { return Player; }
}

public static class SettingsMenuController
{
    public static bool IsOpen;
}

public class Character
{
    public Item Item;

    public Item GetCharacterItem() { return Item; }
}

public class Player
{
    public List<BossModifier> ActiveBossModifiers = new List<BossModifier>();
    public RunProgress CurrentRunProgress = new RunProgress();
    public Tile[] ConsumableTiles = new Tile[0];
    public int Money;
    public List<Item> Items = new List<Item>();
    public Character Character = new Character();

    public List<Item> GetUnpackedItemsOfType(Type type, bool includeStickers) { return Items.Where(type.IsInstanceOfType).ToList(); }
    public List<Item> GetAllItems(bool includeStickers) { return new List<Item>(Items); }
    public List<Item> GetStickers(bool unpacked) { return Items.Where(i => i.IsSticker()).ToList(); }
    public Character GetCharacter() { return Character; }
    public bool IsHumanBoyFavouriteStamp(Item item) { return item != null && ReferenceEquals(item, Character.Item); }

    /// <summary>The item just before an Overhand sticker in the player's items.</summary>
    public bool IsOverhandTarget(Item item)
    {
        int at = Items.IndexOf(item);
        return at >= 0 && at + 1 < Items.Count && Items[at + 1] is Overhand;
    }
}

public class RunStatistics
{
    public List<HistoricWord> WordsSubmittedThisRun = new List<HistoricWord>();
}

public class RunProgress
{
    public List<ChallengeRun> Challenges = new List<ChallengeRun>();
    public List<TileType> AvailableColours = new List<TileType>();
    public RunStatistics CurrentRunStatistics = new RunStatistics();

    public bool IsChallengeActive(Type type) { return GetActiveChallengeOfType(type) != null; }
    public ChallengeRun GetActiveChallengeOfType(Type type) { return Challenges.FirstOrDefault(type.IsInstanceOfType); }
    public List<TileType> GetAvailableColours() { return AvailableColours; }
}

public class EncounterController : MonoBehaviour
{
    public GridData Grid;
    public List<BossModifier> Bosses = new List<BossModifier>();
    public List<HistoricWord> PreviousWords = new List<HistoricWord>();
    public int GridsGenerated = 1;

    public GridData GetGridData() { return Grid; }
    public List<BossModifier> GetBossModifiers() { return Bosses; }
    public List<HistoricWord> GetPreviousWords() { return PreviousWords; }
    public int CurrentGridsGenerated() { return GridsGenerated; }
}

public class InventoryCache
{
    public bool HasQueen, HasEvilMonkey, HasNumberGoUp, HasShoshinshaMark;
    public int EvilMonkeyLevel;

    public InventoryCache(List<Tile> tiles, GridData grid)
    {
        Player player = GameStatics.GetPlayer();
        if (player == null) return;
        HasQueen = player.Items.Any(i => i is Queen);
        HasNumberGoUp = player.Items.Any(i => i is NumberGoUp);
    }
}

public class TileObject : MonoBehaviour
{
    internal Tile Tile;
}

public class TileConsumableObject : MonoBehaviour
{
    public Tile MyTile;
}

/// <summary>One TileObject per grid tile, made when the controller is added beside the encounter.</summary>
public class GridLayoutController : MonoBehaviour
{
    private List<TileObject> _tileObjects = new List<TileObject>();

    void Awake()
    {
        foreach (Tile tile in Grid().GridTiles)
        {
            TileObject obj = new GameObject("Tile").AddComponent<TileObject>();
            obj.transform.SetParent(transform, false);
            obj.Tile = tile;
            _tileObjects.Add(obj);
        }
    }

    static GridData Grid() { return FindFirstObjectByType<EncounterController>().GetGridData(); }

    public TileObject GetTileObjectFromTile(Tile tile) { return _tileObjects.FirstOrDefault(o => o.Tile != null && ReferenceEquals(o.Tile, tile)); }

    /// <summary>Puts the rack tile in the target's place and takes it out of the rack unless it is safe from destruction.</summary>
    public void ApplyConsumableTile(TileObject target, TileConsumableObject rack)
    {
        Tile[] cells = Grid().GridTiles;
        int at = Array.IndexOf(cells, target.Tile);
        rack.MyTile.SetCoordinates(target.Tile.GetCoordinates());
        cells[at] = rack.MyTile;
        target.Tile = rack.MyTile;
        if (rack.MyTile.SafeFromDestruction) return;
        Tile[] rackTiles = GameStatics.GetPlayer().ConsumableTiles;
        int slot = Array.IndexOf(rackTiles, rack.MyTile);
        if (slot >= 0) rackTiles[slot] = null;
    }
}

public class InventoryVisualController : MonoBehaviour
{
    /// <summary>One TileConsumableObject per tile in the player's rack.</summary>
    public void PopulateTiles()
    {
        foreach (TileConsumableObject old in FindObjectsByType<TileConsumableObject>(FindObjectsSortMode.None)) Destroy(old.gameObject);
        foreach (Tile tile in GameStatics.GetPlayer().ConsumableTiles)
            if (tile != null && !tile.IsEmpty()) new GameObject("Rack tile").AddComponent<TileConsumableObject>().MyTile = tile;
    }
}

public static class CharacterInfoPanel
{
    public static InventoryVisualController SingletonInventoryVisualController;
}

/// <summary>
/// A tile next to a wire tile is a power source; two such tiles are viable power sources; a path
/// is connected when it starts and ends on power sources and passes over a wire tile.
/// </summary>
public static class Wires
{
    static bool IsPowerSource(Tile tile, GridData grid)
    {
        return tile.GetGlyphType() != GlyphType.Wire && GridUtility.Singleton.GetValidNextTiles(grid, new List<Tile> { tile }, null, false, null)
            .Any(next => next.SelectedTile.GetGlyphType() == GlyphType.Wire);
    }

    static GridData LiveGrid() { return UnityEngine.Object.FindFirstObjectByType<EncounterController>().GetGridData(); }

    public static bool AreViablePowerSources(Tile a, Tile b)
    {
        GridData grid = LiveGrid();
        return !ReferenceEquals(a, b) && IsPowerSource(a, grid) && IsPowerSource(b, grid);
    }

    public static bool IsConnected(List<Tile> path, GridData grid)
    {
        return path.Count >= 3 && IsPowerSource(path[0], grid) && IsPowerSource(path[path.Count - 1], grid)
            && path.Any(t => t.GetGlyphType() == GlyphType.Wire);
    }

    /// <summary>A path lights its own tiles when it holds a wire tile.</summary>
    public static bool ContainsLITWires(List<Tile> path) { return path.Any(t => t.GetGlyphType() == GlyphType.Wire); }
}

public static class Brackets
{
    const string Opens = "([{<", Closes = ")]}>";

    public static bool IsCloseBracket(string glyph) { return glyph.Length == 1 && Closes.IndexOf(glyph[0]) >= 0; }

    public static string GetOpenFromClose(string glyph) { return Opens[Closes.IndexOf(glyph[0])].ToString(); }
}

public static class Currency
{
    const string Signs = "$\u20ac\u00a3\u00a5", Letters = "sely";

    public static string GetLetterFromCurrency(string sign)
    {
        int i = string.IsNullOrEmpty(sign) ? -1 : Signs.IndexOf(sign[0]);
        return i >= 0 ? Letters[i].ToString() : null;
    }
}
