/*
 * Stand-in for MelonLoader's preferences: categories of typed entries, kept in
 * UserData/MelonPreferences.cfg as "[Category]" followed by "Key = value" lines. A value saved in
 * the file replaces an entry's default when the entry is created; a ValueRange keeps a value inside
 * its range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Preferences;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        static readonly Dictionary<string, string> Saved = new Dictionary<string, string>();

        static string FilePath { get { return Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"); } }

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            MelonPreferences_Category found = Categories.Find(c => c.Identifier == identifier);
            if (found != null) return found;
            MelonPreferences_Category category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        public static void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (MelonPreferences_Category category in Categories)
            {
                sb.Append('[').Append(category.Identifier).Append("]\n");
                foreach (MelonPreferences_Entry entry in category.Entries)
                    sb.Append(entry.Identifier).Append(" = ").Append(entry.Written()).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, sb.ToString());
        }

        /// <summary>
        /// Reads the file as it is at start, for the entries created after it.
        /// </summary>
        internal static void Load()
        {
            Saved.Clear();
            if (!File.Exists(FilePath)) return;
            string section = "";
            // Each line is read on its own, with the text after its first '=' taken as the value.
            // MelonLoader parses the file as TOML, so arrays and values spanning several lines are
            // not understood here.
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                Saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        internal static string SavedText(string category, string identifier)
        {
            string text;
            return Saved.TryGetValue(category + "." + identifier, out text) ? text : null;
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        /// <summary>
        /// dont_save_default is ignored, so Save writes every entry even when it holds its default.
        /// MelonLoader leaves such entries out of the file. display_name, description and is_hidden
        /// are also ignored.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false, ValueValidator validator = null)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, default_value, validator);
            string saved = MelonPreferences.SavedText(Identifier, identifier);
            if (saved != null)
            {
                try { entry.BoxedValue = Parse(saved, typeof(T)); }
                catch (FormatException) { }
            }
            Entries.RemoveAll(e => e.Identifier == identifier);
            Entries.Add(entry);
            return entry;
        }

        static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }

        public abstract object BoxedValue { get; set; }

        internal string Written()
        {
            object value = BoxedValue;
            if (value is string) return "\"" + value + "\"";
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        readonly ValueValidator _validator;

        internal MelonPreferences_Entry(string identifier, T value, ValueValidator validator)
        {
            Identifier = identifier;
            _validator = validator;
            Value = value;
        }

        /// <summary>
        /// The value can only be set through BoxedValue in this stub, and setting it raises no
        /// change events. In MelonLoader, Value has a public setter that notifies listeners.
        /// </summary>
        public T Value { get; private set; }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)(_validator != null ? _validator.EnsureValid(value) : value); }
        }
    }
}

namespace MelonLoader.Preferences
{
    public abstract class ValueValidator
    {
        public abstract object EnsureValid(object value);
    }

    public class ValueRange<T> : ValueValidator where T : IComparable
    {
        readonly T _min, _max;

        public ValueRange(T min, T max)
        {
            _min = min;
            _max = max;
        }

        public override object EnsureValid(object value)
        {
            T v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }
    }
}
