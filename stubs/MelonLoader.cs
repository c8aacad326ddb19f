// Stand-in for the MelonLoader mod loader: MelonMod, its attributes, the logger, the environment
// folders and MelonPreferences, which keeps typed entries in UserData/MelonPreferences.cfg
// (one [Category] section a category, one "Key = value" line an entry, strings and enum names
// quoted).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; } = new MelonLogger.Instance();

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnFixedUpdate()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Name, version and author are dropped, whereas MelonLoader keeps them on the attribute.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
        }

        public Type SystemType { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name)
        {
        }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes only to standard output with a fixed tag, without MelonLoader's time stamp, mod
        /// name or log file.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine("[Log] " + text);

        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);

        public class Instance
        {
            public void Msg(string text) => MelonLogger.Msg(text);

            public void Warning(string text) => MelonLogger.Warning(text);
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static Dictionary<string, Dictionary<string, string>> _saved = new Dictionary<string, Dictionary<string, string>>();

        private static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>
        /// Reads the saved values and forgets the categories of an earlier run; the loader calls it
        /// before any mod starts.
        /// </summary>
        public static void Load()
        {
            Categories.Clear();
            _saved = new Dictionary<string, Dictionary<string, string>>();
            // The file is read as simple section and "Key = value" lines rather than as TOML, as
            // MelonLoader reads it, so arrays, tables and multi-line values are not understood.
            if (!File.Exists(FilePath)) return;
            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = new Dictionary<string, string>();
                    _saved[line.Substring(1, line.Length - 2)] = section;
                }
                else if (section != null && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            MelonPreferences_Category category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category == null)
            {
                _saved.TryGetValue(identifier, out Dictionary<string, string> values);
                category = new MelonPreferences_Category(identifier, values ?? new Dictionary<string, string>());
                Categories.Add(category);
            }
            return category;
        }

        public static void Save()
        {
            StringBuilder sb = new StringBuilder();
            foreach (MelonPreferences_Category category in Categories)
            {
                sb.Append('[').Append(category.Identifier).AppendLine("]");
                foreach (MelonPreferences_Entry entry in category.Entries)
                {
                    sb.Append(entry.Identifier).Append(" = ").AppendLine(entry.Serialize());
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }
    }

    public class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _saved;
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> saved)
        {
            Identifier = identifier;
            _saved = saved;
        }

        public string Identifier { get; }

        /// <summary>
        /// A value saved under this key wins over the default; one that does not parse is dropped.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue)
        {
            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T>(identifier, defaultValue);
            if (_saved.TryGetValue(identifier, out string text) && MelonPreferences_Entry<T>.TryParse(text, out T value))
            {
                entry.Value = value;
            }
            Entries.RemoveAll(e => e.Identifier == identifier);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }

        internal abstract string Serialize();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue)
        {
            Identifier = identifier;
            Value = defaultValue;
        }

        public T Value { get; set; }

        internal override string Serialize()
        {
            object v = Value;
            switch (v)
            {
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case Enum e: return "\"" + e + "\"";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "\"" + v + "\"";
            }
        }

        /// <summary>
        /// Only string, enum, bool, int and float entries load here, and an entry of any other type
        /// keeps its default; MelonLoader reads any type its TOML mapping supports.
        /// </summary>
        internal static bool TryParse(string text, out T value)
        {
            value = default(T);
            Type t = typeof(T);
            string unquoted = text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\"")
                ? text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\")
                : text;
            object parsed = null;
            if (t == typeof(string)) parsed = unquoted;
            else if (t.IsEnum && Enum.TryParse(t, unquoted, out object e) && Enum.IsDefined(t, e)) parsed = e;
            else if (t == typeof(bool) && bool.TryParse(text, out bool b)) parsed = b;
            else if (t == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) parsed = i;
            else if (t == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) parsed = f;
            if (parsed == null) return false;
            value = (T)parsed;
            return true;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// The game's folder; the loader sets it, and the current folder stands in until then.
        /// </summary>
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();

        public static string UserDataDirectory => System.IO.Path.Combine(GameRootDirectory, "UserData");
    }
}
