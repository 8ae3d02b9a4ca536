// Stand-in for the Unity engine: only what the project and the Soomla stand-in call.
// Debug.Log writes to standard output; PlayerPrefs keeps its values in one plain file in the
// working directory, so that they last from one launch to the next.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public static class PlayerPrefs
    {
        const string path = "PlayerPrefs.txt"; // one "key<TAB>value" a line

        static Dictionary<string, string> load()
        {
            return File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Split('\t')).ToDictionary(p => p[0], p => p[1])
                                     : new Dictionary<string, string>();
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            return load().TryGetValue(key, out string value) ? int.Parse(value) : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Dictionary<string, string> values = load();
            values[key] = value.ToString();
            File.WriteAllLines(path, values.Select(p => p.Key + "\t" + p.Value));
        }

        public static void Save()
        {
            // Nothing is left to write: SetInt writes the file at once.
        }
    }
}
