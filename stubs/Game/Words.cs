/*
 * Stand-in for the word game's dictionary and word check. Not the game: tries of lowercase words
 * by length; a play's uppercase tiles and its lowercase tiles each spell one word (a wildcard tile
 * takes any letter), which is valid when its length is allowed and the dictionary holds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

public enum DictionaryLanguage { English, French, German, Spanish }

public class WordTrie
{
    readonly Dictionary<char, WordTrie> _children = new Dictionary<char, WordTrie>();
    bool _isWord;

    public void Insert(string word)
    {
        WordTrie node = this;
        foreach (char c in word)
        {
            WordTrie child;
            if (!node._children.TryGetValue(c, out child)) node._children[c] = child = new WordTrie();
            node = child;
        }
        node._isWord = true;
    }

    public List<string> GetAllWords()
    {
        List<string> words = new List<string>();
        Collect(new StringBuilder(), words);
        return words;
    }

    void Collect(StringBuilder prefix, List<string> words)
    {
        if (_isWord) words.Add(prefix.ToString());
        foreach (KeyValuePair<char, WordTrie> kv in _children.OrderBy(kv => kv.Key))
        {
            prefix.Append(kv.Key);
            kv.Value.Collect(prefix, words);
            prefix.Length--;
        }
    }

    /// <summary>The first word that fits the pattern, where a null letter takes any letter.</summary>
    internal string Match(string[] pattern, int at = 0, string sofar = "")
    {
        if (at == pattern.Length) return _isWord ? sofar : null;
        foreach (KeyValuePair<char, WordTrie> kv in _children.OrderBy(kv => kv.Key))
        {
            if (pattern[at] != null && pattern[at] != kv.Key.ToString()) continue;
            string found = kv.Value.Match(pattern, at + 1, sofar + kv.Key);
            if (found != null) return found;
        }
        return null;
    }

    internal bool Contains(string word)
    {
        WordTrie node = this;
        foreach (char c in word)
            if (!node._children.TryGetValue(c, out node)) return false;
        return node._isWord;
    }

    public static bool IsTileMatchingChar(InventoryCache cache, Tile tile, bool isLowerCase, string text, char c, int index, bool inBrackets)
    {
        string own = tile.GetStringRepresentation(true);
        return own != null && own.ToLowerInvariant() == c.ToString();
    }
}

public class SubmittedWords
{
    public List<string> Words = new List<string>();
    public List<List<Tile>> WordTiles = new List<List<Tile>>();

    public List<string> GetAllSubmittedWords() { return Words; }
}

public class HistoricWord
{
    public List<Tile> Tiles = new List<Tile>();
    public ScorePacket Score = new ScorePacket(0);
}

public class LanguageAlphabet
{
    static readonly int[] Values = { 1, 3, 3, 2, 1, 4, 2, 4, 1, 8, 5, 1, 3, 1, 1, 3, 10, 1, 1, 1, 1, 4, 4, 8, 4, 10 };

    /// <summary>The value a letter tile takes by default.</summary>
    public int GetUnchangedLetterValue(string letter)
    {
        if (string.IsNullOrEmpty(letter)) return 0;
        int i = char.ToLowerInvariant(letter[0]) - 'a';
        return i >= 0 && i < 26 ? Values[i] : 0;
    }
}

public class LanguageVocabulary
{
    public Dictionary<int, WordTrie> TriesByLength { get; set; }
    public DictionaryLanguage Language;
    public LanguageAlphabet LanguageAlphabet = new LanguageAlphabet();

    public LanguageVocabulary(DictionaryLanguage language, IEnumerable<string> words)
    {
        Language = language;
        TriesByLength = new Dictionary<int, WordTrie>();
        foreach (string w in words)
        {
            WordTrie trie;
            if (!TriesByLength.TryGetValue(w.Length, out trie)) TriesByLength[w.Length] = trie = new WordTrie();
            trie.Insert(w);
        }
    }
}

public static class Vocabulary
{
    public static LanguageVocabulary ActiveLanguageVocabulary;

    public static SubmittedWords GetValidUpperAndLowerCaseWordsFromTiles(List<Tile> tiles, List<BossModifier> bosses, GridData grid, WordTrie limitedTrie)
    {
        SubmittedWords result = new SubmittedWords();
        InventoryCache cache = new InventoryCache(tiles, grid);
        foreach (List<Tile> part in new[] { tiles.Where(t => !t.IsLowerCase).ToList(), tiles.Where(t => t.IsLowerCase).ToList() })
        {
            if (part.Count == 0) continue;
            string[] pattern = part.Select((t, i) => t.IsWildcard(i, part, cache, grid) ? null : (t.GetStringRepresentation(true) ?? "").ToLowerInvariant()).ToArray();
            string word = pattern.Contains(null) ? WildWord(pattern, limitedTrie) : string.Concat(pattern);
            if (word == null || !IsWordLengthValid(word.Length, bosses) || !IsWordContainedInList(word, part, tiles, limitedTrie)) return null;
            result.Words.Add(word);
            result.WordTiles.Add(part);
        }
        return result.Words.Count > 0 ? result : null;
    }

    static string WildWord(string[] pattern, WordTrie limitedTrie)
    {
        WordTrie trie = limitedTrie;
        if (trie == null) ActiveLanguageVocabulary.TriesByLength.TryGetValue(pattern.Length, out trie);
        return trie == null ? null : trie.Match(pattern);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsWordContainedInList(string word, List<Tile> tilesInWord, List<Tile> allSelectedTiles, WordTrie limitedTrie)
    {
        if (limitedTrie != null) return limitedTrie.Contains(word);
        WordTrie trie;
        return ActiveLanguageVocabulary.TriesByLength.TryGetValue(word.Length, out trie) && trie.Contains(word);
    }

    /// <summary>The tiles' text split into dictionary words, or null when it doesn't split.</summary>
    public static SubmittedWords GetConcatenatedValidWordsFromTiles(List<Tile> tiles, List<BossModifier> bosses, GridData grid)
    {
        string text = string.Concat(tiles.Select(t => (t.GetStringRepresentation(true) ?? "").ToLowerInvariant()));
        List<string>[] splits = new List<string>[text.Length + 1];
        splits[0] = new List<string>();
        for (int end = 1; end <= text.Length; end++)
            for (int start = 0; start < end && splits[end] == null; start++)
            {
                string piece = text.Substring(start, end - start);
                if (splits[start] != null && IsWordLengthValid(piece.Length, bosses) && IsWordContainedInList(piece, tiles, tiles, null))
                    splits[end] = new List<string>(splits[start]) { piece };
            }
        if (text.Length == 0 || splits[text.Length] == null) return null;
        SubmittedWords result = new SubmittedWords { Words = splits[text.Length] };
        result.WordTiles.Add(new List<Tile>(tiles));
        return result;
    }

    public static string GetRandomTwentyFiveLetterWord()
    {
        WordTrie trie;
        if (!ActiveLanguageVocabulary.TriesByLength.TryGetValue(25, out trie)) return null;
        List<string> words = trie.GetAllWords();
        return words.Count == 0 ? null : words[new Random().Next(words.Count)];
    }

    /// <summary>Lengths 1 to 25, narrowed by MinWordLength and MaxWordLength bosses.</summary>
    public static bool IsWordLengthValid(int length, List<BossModifier> bosses)
    {
        int min = 1, max = 25;
        if (bosses != null)
            foreach (BossModifier boss in bosses)
            {
                if (boss is MinWordLength) min = Math.Max(min, boss.FloorAdjustedModification);
                if (boss is MaxWordLength) max = Math.Min(max, boss.FloorAdjustedModification);
            }
        return length >= min && length <= max;
    }
}
