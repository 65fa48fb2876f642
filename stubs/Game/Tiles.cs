/*
 * Stand-in for the word game's tiles, grid and selection. Not the game: a tile holds its text,
 * glyph, type, suit, value and coordinates and answers from them; the grid is a width x height
 * array; moves go to the eight neighbours; a click joins the selection when it is a valid move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum GlyphType
{
    None, Letter, Number, Fraction, Card, Currency, Zodiac, QuestionMark, Blank, Item, Knight, Bishop, Rook,
    Teleport, Wire, Star, Domino, Brackets, BracketUntracked,
    BLANK = Blank, SCATTER = Item, WILDCARD = QuestionMark
}

public enum TileType { Normal, Portal, Glitch, Poison, Gold, BASIC = Normal }

public enum Suit { None, Joker, Shiny }

public enum TileSelectionMethod { Click, GridClick, RandomChoice, FORWARD, BACKWARD }

public class Tile
{
    public Suit CardSuit;
    public bool IsLowerCase, IsRequiredTile, SafeFromDestruction;
    public Item ScatteredItem;
    /// <summary>The tile's text as shown, e.g. "A", "a", "7", "3/4", "(".</summary>
    public string Letter;
    public GlyphType Glyph;
    public TileType Type;
    public long Value;
    public bool Cursed, Wild;
    Vector2Int _at;
    Tile _copyOf;

    public Tile(string letter, long value, GlyphType glyph = GlyphType.Letter, TileType type = TileType.Normal)
    {
        Letter = letter;
        Value = value;
        Glyph = glyph;
        Type = type;
        IsLowerCase = glyph == GlyphType.Letter && letter.Length > 0 && char.IsLower(letter[0]);
    }

    public GlyphType GetGlyphType() { return Glyph; }
    public TileType GetTileType() { return Type; }
    public bool IsTileType(TileType type) { return Type == type; }
    public Suit GetSuit() { return CardSuit; }
    public string GetStringRepresentation(bool forWordCheck) { return Letter; }
    public bool IsLowerCaseLetter() { return IsLowerCase && Glyph == GlyphType.Letter; }
    public bool IsNumber() { return Glyph == GlyphType.Number; }
    public int GetNumber() { return int.Parse(Letter); }
    public List<int> GetFractionNumbers() { return Letter.Split('/').Select(int.Parse).ToList(); }
    /// <summary>Each character of a bracket tile's text is one bracket.</summary>
    public List<string> GetBrackets() { return Letter.Select(c => c.ToString()).ToList(); }

    /// <summary>A number tile stands for any letter in a word as long as its number.</summary>
    public bool IsNumericWildcard(int index, InventoryCache cache, int wordLength, GridData grid)
    {
        return IsNumber() && GetNumber() == wordLength;
    }

    public bool IsWildcard(int index, List<Tile> word, InventoryCache cache, GridData grid)
    {
        if (Wild || Glyph == GlyphType.QuestionMark || Glyph == GlyphType.Blank || Glyph == GlyphType.Wire) return true;
        return IsNumber() && (cache != null && cache.HasNumberGoUp || IsNumericWildcard(index, cache, word.Count, grid));
    }

    public bool IsCursed(List<Tile> word) { return Cursed; }
    public bool IsDisplayingAsVariableLetter(TileSelectionManager tsm, List<TileSelection> selection) { return Wild; }
    public bool IsCopy(Tile other) { return ReferenceEquals(this, other) || ReferenceEquals(_copyOf, other); }
    public bool IsEmpty() { return string.IsNullOrEmpty(Letter); }
    public bool IsConsumableTileReplacementAllowed() { return Glyph == GlyphType.Letter && Type == TileType.Normal; }

    public Tile GetCopy(bool keepCoordinates)
    {
        Tile copy = (Tile)MemberwiseClone();
        copy._copyOf = this;
        return copy;
    }

    public Vector2Int GetCoordinates() { return _at; }
    public void SetCoordinates(Vector2Int at) { _at = at; }

    /// <summary>
    /// The game decides here whether the tile outlives its use; nothing in the stand-in keeps a
    /// tile, so the flag stays as the host set it.
    /// </summary>
    public void SetSafeFromDestruction() { }

    public ScorePacket GetValue() { return new ScorePacket(Value); }
}

public class GridData
{
    public Tile[] GridTiles;
    readonly int _width, _height;

    /// <summary>Tiles are given row by row; a null is a hole in the grid.</summary>
    public GridData(int width, int height, Tile[] tiles)
    {
        _width = width;
        _height = height;
        GridTiles = tiles;
        for (int i = 0; i < tiles.Length; i++)
            if (tiles[i] != null) tiles[i].SetCoordinates(new Vector2Int(i % width, i / width));
    }

    public List<Tile> GetAvailableTiles() { return GridTiles.Where(t => t != null).ToList(); }

    public Vector2Int GetDimensions() { return new Vector2Int(_width, _height); }

    public Tile GetTileAtCoordinates(Vector2Int at)
    {
        if (at.x < 0 || at.y < 0 || at.x >= _width || at.y >= _height) return null;
        return GridTiles[at.y * _width + at.x];
    }
}

public class TileSelection
{
    public Tile SelectedTile;

    public TileSelection(Tile tile, TileSelectionMethod method, bool isVariable, Tile enPassant, int moveDistance, Vector2Int direction)
    {
        SelectedTile = tile;
    }
}

public class GridUtilitySingleton
{
    /// <summary>The available neighbours (up to eight) of the path's last tile that are not on the path.</summary>
    public List<TileSelection> GetValidNextTiles(GridData grid, List<Tile> path, TileSelectionManager tsm, bool noInventory, List<TileSelection> selection)
    {
        List<TileSelection> next = new List<TileSelection>();
        Vector2Int at = path[path.Count - 1].GetCoordinates();
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
            {
                Tile t = grid.GetTileAtCoordinates(new Vector2Int(at.x + dx, at.y + dy));
                if (t != null && !path.Contains(t)) next.Add(new TileSelection(t, TileSelectionMethod.Click, false, null, 0, Vector2Int.zero));
            }
        return next;
    }
}

public static class GridUtility
{
    public static GridUtilitySingleton Singleton = new GridUtilitySingleton();
}

public class TileSelectionManager : MonoBehaviour
{
    private List<TileSelection> _selectedTiles = new List<TileSelection>();

    /// <summary>Adds the tile when the selection is empty or the tile is a valid next move.</summary>
    public void TileClickedCallback(Tile tile, bool fromKeyboard, GridData grid)
    {
        if (grid == null) grid = FindFirstObjectByType<EncounterController>().GetGridData();
        if (_selectedTiles.Count == 0)
        {
            _selectedTiles.Add(new TileSelection(tile, TileSelectionMethod.Click, false, null, 0, Vector2Int.zero));
            return;
        }
        TileSelection move = GridUtility.Singleton.GetValidNextTiles(grid, GetTilesFromSelectedTiles(), this, false, _selectedTiles)
            .FirstOrDefault(s => ReferenceEquals(s.SelectedTile, tile));
        if (move != null) _selectedTiles.Add(move);
    }

    public List<Tile> GetTilesFromSelectedTiles() { return _selectedTiles.Select(s => s.SelectedTile).ToList(); }

    public void CancelSelection() { _selectedTiles.Clear(); }
}
