/*
 * Keeps per-user preference strings in memory and, when a file path is known, writes them back to
 * that properties file. CreateInstance loads the file and replaces the shared instance.
 * GetInstance returns whatever instance exists, or creates an empty one with no path. Writes to
 * that pathless instance stay in memory only. Get and Write serialize on one static lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EAT.Commons.Utilities
{
    /// <summary>
    /// 用户偏好设置文件（Preference.properties），每行：用户账户=Y,邮箱
    /// </summary>
    public class PreferenceUtil
    {
        private static PreferenceUtil instance;

        private static readonly object locker = new object();

        private string _path;

        private Dictionary<string, string> _preferences = new Dictionary<string, string>();

        private PreferenceUtil()
        {
        }

        public static PreferenceUtil CreateInstance(string path)
        {
            PreferenceUtil util = new PreferenceUtil();
            util._path = path;
            // The dictionary is replaced wholesale by what PropertiesUtil parsed from the file at
            // path.
            util._preferences = PropertiesUtil.Load(path);
            instance = util;
            return instance;
        }

        public static PreferenceUtil GetInstance()
        {
            if (instance == null)
            {
                // This instance has no _path, so Write on it updates the dictionary but never
                // touches a file.
                instance = new PreferenceUtil();
            }
            return instance;
        }

        public string Get(string userAccount)
        {
            string value;
            lock (locker)
            {
                // A user with no entry gets null rather than an exception.
                return _preferences.TryGetValue(userAccount, out value) ? value : null;
            }
        }

        /// <summary>
        /// 保存用户偏好并写回文件
        /// </summary>
        public void Write(string userAccount, string value)
        {
            lock (locker)
            {
                _preferences[userAccount] = value;
                if (_path != null)
                {
                    // The whole file is rewritten with one "key=value" line per entry, in the
                    // dictionary's enumeration order. Any other lines the file held are lost.
                    File.WriteAllLines(_path, _preferences.Select(p => p.Key + "=" + p.Value).ToArray());
                }
            }
        }
    }
}
