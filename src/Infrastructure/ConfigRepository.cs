using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// A read-only snapshot of runtime/config.json: the Settings object and the Apps array. The
    /// engine owns every write; after a change the caller rereads with Load.
    /// </summary>
    public sealed class ConfigRepository
    {
        private readonly string _filePath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private IDictionary<string, object> _settings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private List<object> _apps = new List<object>();
        /// <summary>
        /// The text of the last successful read; null before the first one.
        /// </summary>
        private string _loadedText;

        public ConfigRepository(string configPath)
        {
            _filePath = configPath;
        }

        public string FilePath { get { return _filePath; } }

        /// <summary>
        /// Keys are matched ignoring case, as the engine reads them.
        /// </summary>
        public IDictionary<string, object> Settings { get { return _settings; } }

        /// <summary>
        /// The entries in file order; an entry's position is its Index.
        /// </summary>
        public IEnumerable<object> Apps { get { return _apps; } }

        public int AppCount { get { return _apps.Count; } }

        /// <summary>
        /// Rereads the file. A missing or damaged file throws and keeps the previous snapshot.
        /// </summary>
        public void Load()
        {
            Apply(File.ReadAllText(_filePath, Encoding.UTF8));
        }

        /// <summary>
        /// Rereads the file, but parses it only when its text changed since the last read.
        /// </summary>
        public void Refresh()
        {
            string text = File.ReadAllText(_filePath, Encoding.UTF8);
            if (!string.Equals(text, _loadedText, StringComparison.Ordinal))
            {
                Apply(text);
            }
        }

        public string GetSettingString(string key, string fallback)
        {
            return EngineData.String(_settings, key, fallback);
        }

        public int GetSettingInt(string key, int fallback)
        {
            return EngineData.Int32(_settings, key, fallback);
        }

        public bool GetSettingBool(string key, bool fallback)
        {
            return EngineData.Boolean(_settings, key, fallback);
        }

        /// <summary>
        /// A missing or non-list value gives an empty array; items that are not integers are
        /// skipped.
        /// </summary>
        public int[] GetSettingIntArray(string key)
        {
            List<int> result = new List<int>();
            IList list = EngineData.List(_settings, key);
            if (list != null)
            {
                foreach (object item in list)
                {
                    int parsed;
                    if (item != null && int.TryParse(Convert.ToString(item), out parsed))
                    {
                        result.Add(parsed);
                    }
                }
            }
            return result.ToArray();
        }

        private void Apply(string text)
        {
            IDictionary<string, object> root;
            try
            {
                root = _json.DeserializeObject(text) as IDictionary<string, object>;
            }
            catch (Exception ex)
            {
                throw Damaged(ex.Message);
            }
            if (root == null)
            {
                throw Damaged("최상위 값이 객체가 아닙니다.");
            }
            object settings;
            object apps;
            root.TryGetValue("Settings", out settings);
            root.TryGetValue("Apps", out apps);
            // A missing member reads as empty; one of the wrong kind means the file is damaged.
            if (settings != null && !(settings is IDictionary<string, object>))
            {
                throw Damaged("Settings가 객체가 아닙니다.");
            }
            if (apps != null && !(apps is IList))
            {
                throw Damaged("Apps가 배열이 아닙니다.");
            }
            Dictionary<string, object> nextSettings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (settings != null)
            {
                foreach (KeyValuePair<string, object> pair in (IDictionary<string, object>)settings)
                {
                    nextSettings[pair.Key] = pair.Value;
                }
            }
            List<object> nextApps = new List<object>();
            if (apps != null)
            {
                foreach (object app in (IList)apps)
                {
                    nextApps.Add(app);
                }
            }
            _settings = nextSettings;
            _apps = nextApps;
            _loadedText = text;
        }

        private InvalidOperationException Damaged(string detail)
        {
            return new InvalidOperationException("runtime\\config.json을 읽지 못했습니다. 파일이 손상되었을 수 있습니다.\r\n" + detail + "\r\n" + _filePath);
        }
    }
}
