// Stand-in for MelonLoader, the mod loader: the mod base class with the callbacks the mod overrides,
// its logger, the MelonInfo attribute that names a mod's class, and the preferences kept in a TOML
// file. Game.cs does the loader's part of finding, starting and driving the mod.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            Type = type;
            Name = name;
        }

        public Type Type { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>A mod's logger: each line goes to the console under the mod's name.</summary>
        public class Instance
        {
            private readonly string _name;

            internal Instance(string name) { _name = name; }

            public void Msg(string text) => Console.WriteLine("[" + _name + "] " + text);

            public void Warning(string text) => Console.WriteLine("[" + _name + "] [Warning] " + text);
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static string _path = Path.Combine("UserData", "MelonPreferences.cfg");
        private static TomlDocument _stored = TomlDocument.CreateEmpty();

        /// <summary>Reads the preferences file as the loader does at the game's start.</summary>
        public static void Load(string path)
        {
            _path = path;
            _stored = File.Exists(path) ? TomlParser.ParseFile(path) : TomlDocument.CreateEmpty();
            Categories.Clear();
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            TomlTable stored = _stored.TryGetValue(identifier, out TomlValue v) ? v as TomlTable : null;
            MelonPreferences_Category category = new MelonPreferences_Category(identifier, stored);
            Categories.Add(category);
            return category;
        }

        /// <summary>Writes every entry back, keeping the file's other categories.</summary>
        public static void Save()
        {
            foreach (MelonPreferences_Category category in Categories)
                _stored.Entries[category.Identifier] = category.ToToml();
            string dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            Directory.CreateDirectory(dir);
            File.WriteAllText(_path, _stored.SerializedValue);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly TomlTable _stored;
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, TomlTable stored)
        {
            Identifier = identifier;
            _stored = stored;
        }

        internal string Identifier { get; }

        /// <summary>A value already in the preferences file wins over the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string description)
        {
            T value = _stored != null && _stored.TryGetValue(identifier, out TomlValue v) ? TomletMain.To<T>(v) : default_value;
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, value);
            _entries.Add(entry);
            return entry;
        }

        internal TomlTable ToToml()
        {
            TomlTable table = new TomlTable();
            foreach (MelonPreferences_Entry entry in _entries)
                table.PutValue(entry.Identifier, entry.ToToml());
            return table;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        internal string Identifier { get; }

        internal abstract TomlValue ToToml();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) { Value = value; }

        public T Value { get; set; }

        // A float is written as the decimal it prints as, so 0.8 is stored as 0.8.
        internal override TomlValue ToToml() => Value is float f
            ? TomletMain.ValueFrom(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
            : TomletMain.ValueFrom(Value);
    }
}
