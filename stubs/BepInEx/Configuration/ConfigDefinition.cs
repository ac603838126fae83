// Stand-in for the mod loader's setting identity and description (BepInEx.Configuration:
// ConfigDefinition, ConfigDescription). Written from the plug-in's calls.
using System;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; equal when both match exactly.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        // Characters that would break the file's "[Section]" and "Key = value" lines.
        private static readonly char[] InvalidCharacters = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value) throw new ArgumentException("Cannot have leading or trailing whitespace: '" + value + "'", name);
            if (value.IndexOfAny(InvalidCharacters) >= 0) throw new ArgumentException("Cannot contain any of = \\n \\t \\ \" ' [ ]: '" + value + "'", name);
        }

        public bool Equals(ConfigDefinition other) =>
            !(other is null) && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>Text written above a setting, an optional value constraint and free tags.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }
    }
}
