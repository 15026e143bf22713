// Stand-in for Xamarin.Essentials.Preferences, whose served build throws off the phone: values kept
// in a file in the user's local application data folder, so they last across starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "BridaLin.preferences");

        static Dictionary<string, string> Read() => !File.Exists(FilePath) ? new Dictionary<string, string>() :
            File.ReadAllLines(FilePath).Select(l => l.Split('=')).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));

        static void Write(string key, string value)
        {
            var values = Read();
            values[key] = value;
            File.WriteAllLines(FilePath, values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }

        public static bool ContainsKey(string key) => Read().ContainsKey(key);

        public static string Get(string key, string defaultValue) => Read().TryGetValue(key, out string value) ? value : defaultValue;

        public static int Get(string key, int defaultValue) => int.Parse(Get(key, defaultValue.ToString()));

        /// <summary>
        /// A null value throws here; Xamarin.Essentials removes the key instead.
        /// </summary>
        public static void Set(string key, string value) => Write(key, value);

        public static void Set(string key, int value) => Write(key, value.ToString());
    }
}
