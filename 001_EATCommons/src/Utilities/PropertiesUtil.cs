/*
 * Keeps one shared key/value table loaded from a properties file. CreateInstance loads a given
 * path and replaces the shared instance. GetInstance falls back to the file beside the application
 * when no instance is set yet. The typed getters return null when a key is missing or does not
 * parse.
 */
using System.Collections.Generic;
using System.IO;

namespace EAT.Commons.Utilities
{
    /// <summary>
    /// 读取 key=value 格式的系统配置文件（System.properties）
    /// </summary>
    public class PropertiesUtil
    {
        private static PropertiesUtil instance;

        private Dictionary<string, string> _properties = new Dictionary<string, string>();

        private PropertiesUtil()
        {
        }

        public static PropertiesUtil CreateInstance(string path)
        {
            PropertiesUtil util = new PropertiesUtil();
            util._properties = Load(path);
            instance = util;
            return instance;
        }

        /// <summary>
        /// Before CreateInstance (Mono may initialise EATConstants first), the System.properties of the application's folder
        /// </summary>
        public static PropertiesUtil GetInstance()
        {
            if (instance == null)
            {
                CreateInstance(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "System.properties"));
            }
            return instance;
        }

        /// <summary>
        /// 读取文件中的 key=value 行，忽略空行和 # 开头的注释
        /// </summary>
        public static Dictionary<string, string> Load(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // A missing file gives an empty table, so every Get returns null and the callers'
            // defaults apply.
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int index = line.IndexOf('=');
                    // index <= 0 drops lines with no = and lines whose key would be empty; the
                    // value is cut at the first =, so a=b=c gives key a with value b=c, and a
                    // repeated key keeps its last value.
                    if (line.TrimStart().StartsWith("#") || index <= 0)
                    {
                        continue;
                    }
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            return values;
        }

        public string Get(string key)
        {
            string value;
            return _properties.TryGetValue(key, out value) ? value : null;
        }

        public void Add(string key, string value)
        {
            // Only the in-memory table changes, and an existing key is overwritten; nothing is
            // written back to the file.
            _properties[key] = value;
        }

        public int? GetInt(string key)
        {
            int value;
            return int.TryParse(Get(key), out value) ? value : (int?)null;
        }

        public long? GetLong(string key)
        {
            long value;
            return long.TryParse(Get(key), out value) ? value : (long?)null;
        }

        public double? GetDouble(string key)
        {
            double value;
            // This getter parses with the invariant culture, so 1.5 reads as 1.5 whatever the
            // server locale.
            return double.TryParse(Get(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : (double?)null;
        }
    }
}
