// Stand-in for the Vintage Story API (Vintagestory.API.Util, .Config), written for this mod: JSON helpers,
// wildcard matching, translations read from lang files, and the game's constants the mod names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace Vintagestory.API.Common
{
    public static class JsonUtil
    {
        public static string ToString<T>(T obj) => JsonConvert.SerializeObject(obj);
        public static T FromString<T>(string text) => JsonConvert.DeserializeObject<T>(text);
    }
}

namespace Vintagestory.API.Util
{
    public static class WildcardUtil
    {
        /// <summary>Whether <paramref name="code"/> matches the pattern, '*' standing for any run of characters.</summary>
        public static bool Match(AssetLocation pattern, AssetLocation code)
        {
            if (pattern == null || code == null || pattern.Domain != code.Domain) return false;
            if (!pattern.Path.Contains('*')) return pattern.Path.Equals(code.Path, StringComparison.OrdinalIgnoreCase);
            var regex = "^" + string.Join(".*", pattern.Path.Split('*').Select(Regex.Escape)) + "$";
            return Regex.IsMatch(code.Path, regex, RegexOptions.IgnoreCase);
        }
    }

    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, params T[] more)
            => (array ?? Array.Empty<T>()).Concat(more ?? Array.Empty<T>()).ToArray();
    }
}

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const string hotBarInvClassName = "hotbar";
        public const string backpackInvClassName = "backpack";
        public const int GeneralChatGroup = 0;
        /// <summary>Attributes that do not make two stacks different.</summary>
        public static readonly string[] IgnoredStackAttributes = { "temperature" };
    }

    /// <summary>The client's display settings: no screen here, so the GUI is drawn at scale 1.</summary>
    public static class RuntimeEnv
    {
        public static float GUIScale = 1f;
    }

    /// <summary>Translations: per language, the keys of every loaded lang file ("domain:key").</summary>
    public static class Lang
    {
        static readonly Dictionary<string, Dictionary<string, string>> byLang = new();
        public static string CurrentLocale = "en";

        /// <summary>Reads a lang file of <paramref name="domain"/> into <paramref name="lang"/>.</summary>
        public static void Load(string lang, string domain, string file)
        {
            var entries = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file));
            foreach (var (key, value) in entries) Set(lang, key.Contains(':') ? key : domain + ":" + key, value);
        }

        public static void Set(string lang, string key, string value)
        {
            if (!byLang.TryGetValue(lang, out var d)) byLang[lang] = d = new();
            d[key] = value;
        }

        static string Find(string lang, string key)
        {
            if (!key.Contains(':')) key = "game:" + key;
            if (byLang.TryGetValue(lang ?? CurrentLocale, out var d) && d.TryGetValue(key, out var s)) return s;
            return byLang.TryGetValue("en", out var en) && en.TryGetValue(key, out s) ? s : null;
        }

        static string Format(string text, object[] args)
        {
            if (args == null || args.Length == 0) return text;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        public static string Get(string key, params object[] args) => GetL(CurrentLocale, key, args);
        public static string GetL(string lang, string key, params object[] args) => Format(Find(lang, key) ?? key, args);
        public static string GetMatchingL(string lang, string key, params object[] args) => GetL(lang, key, args);
    }
}
