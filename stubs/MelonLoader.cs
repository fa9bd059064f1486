// Stand-in for the mod loader (namespace MelonLoader), which no registry serves: a small working replacement
// holding only what the mod and the example call. Preferences are really kept in UserData/MelonPreferences.cfg
// (TOML, through Tomlet) under the current directory.
using System;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    // ---------------------------------------------------------------------
    // MOD AND ATTRIBUTES
    // ---------------------------------------------------------------------
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Only the mod type is kept. The name, version, author and link are dropped, whereas
        /// MelonLoader's attribute exposes them as properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink)
        {
            ModType = type;
        }

        /// <summary>
        /// The mod class, which the host creates.
        /// </summary>
        public Type ModType { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name)
        {
        }
    }

    // ---------------------------------------------------------------------
    // LOG
    // ---------------------------------------------------------------------
    public static class MelonLogger
    {
        public static void Msg(string text)
        {
            // The text is written bare, where MelonLoader puts a time stamp and the mod's name in
            // front.
            Console.WriteLine(text);
        }

        public static void Warning(string text)
        {
            Console.WriteLine("[WARNING] " + text);
        }

        public static void Error(string text)
        {
            Console.WriteLine("[ERROR] " + text);
        }
    }

    // ---------------------------------------------------------------------
    // PREFERENCES
    // ---------------------------------------------------------------------
    public static class MelonPreferences
    {
        private const string FilePath = "UserData/MelonPreferences.cfg";

        private static readonly Dictionary<string, MelonPreferences_Category> _categories = new Dictionary<string, MelonPreferences_Category>();

        /// <summary>
        /// A category created again under the same id replaces the earlier one and reads the file afresh.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            // MelonLoader returns the category already registered under an id. Here a second call
            // builds a new one, and Save no longer writes the first one's entries.
            TomlTable saved = null;
            if (File.Exists(FilePath))
            {
                TomlDocument document = new TomlParser().Parse(File.ReadAllText(FilePath));
                if (document.ContainsKey(identifier))
                {
                    saved = document.GetSubTable(identifier);
                }
            }
            MelonPreferences_Category category = new MelonPreferences_Category(saved);
            _categories[identifier] = category;
            return category;
        }

        public static void Save()
        {
            TomlDocument document = TomlDocument.CreateEmpty();
            foreach (KeyValuePair<string, MelonPreferences_Category> pair in _categories)
            {
                document.PutValue(pair.Key, pair.Value.ToTable(), false);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, document.SerializedValue);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly TomlTable _saved;
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(TomlTable saved)
        {
            _saved = saved;
        }

        /// <summary>
        /// The entry holds the value saved under its id, else the default.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
        {
            TomlValue stored;
            T value = defaultValue;
            if (_saved != null && _saved.TryGetValue(identifier, out stored))
            {
                value = TomletMain.To<T>(stored, null);
            }
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, value);
            _entries.Add(entry);
            return entry;
        }

        internal TomlTable ToTable()
        {
            TomlTable table = new TomlTable();
            foreach (MelonPreferences_Entry entry in _entries)
            {
                table.PutValue(entry.Identifier, entry.ToToml(), false);
            }
            return table;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        internal abstract TomlValue ToToml();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier)
        {
            Value = value;
        }

        public T Value { get; set; }

        internal override TomlValue ToToml()
        {
            return TomletMain.ValueFrom(typeof(T), Value, null);
        }
    }
}
