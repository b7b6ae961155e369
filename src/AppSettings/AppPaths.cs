// The settings file that SettingsStore opens (missing from the first commit): typed values with defaults, change events, saved as XML in the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace AppSettings
{
    public class SettingChangedArgs : EventArgs
    {
        private readonly object value;
        public string Key { get; private set; }
        public SettingChangedArgs(string key, object value)
        {
            Key = key;
            this.value = value;
        }
        public object GetValue()
        {
            return value;
        }
    }

    public class SettingRequestArgs : EventArgs
    {
        public string Key { get; private set; }
        public object Value { get; set; }
        public SettingRequestArgs(string key)
        {
            Key = key;
        }
    }

    // The settings file: string values by key, saved as XML in the data folder.
    public class AppPaths
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly string dir;
        private readonly string path;
        public event EventHandler<SettingRequestArgs> DefaultValueRequested;
        public event EventHandler<SettingChangedArgs> SettingChanged;

        public AppPaths(string dir, string file)
        {
            this.dir = string.IsNullOrEmpty(dir) ? GetDataFolder() : dir;
            path = Path.Combine(this.dir, file);
            if (File.Exists(path))
            {
                foreach (XElement e in XDocument.Load(path).Root.Elements("setting"))
                {
                    values[(string)e.Attribute("key")] = e.Value;
                }
            }
        }

        // %APPDATA%\CydeTro, created when missing.
        public static string GetDataFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CydeTro");
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string GetDirectory()
        {
            return dir;
        }

        public string GetDataPathTrailingSlash()
        {
            return dir + Path.DirectorySeparatorChar;
        }

        // The stored value, else the default given by DefaultValueRequested, else def.
        public string GetString(string key, string def = null)
        {
            lock (values)
            {
                string v;
                if (values.TryGetValue(key, out v))
                {
                    return v;
                }
            }
            SettingRequestArgs e = new SettingRequestArgs(key);
            DefaultValueRequested?.Invoke(this, e);
            return e.Value == null ? def : Convert.ToString(e.Value, CultureInfo.InvariantCulture);
        }


        public int GetInt(string key, int def = 0)
        {
            int v;
            return int.TryParse(GetString(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        public bool GetBool(string key, bool def = false)
        {
            bool v;
            return bool.TryParse(GetString(key), out v) ? v : def;
        }


        public void SetValue(string key, object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (values)
            {
                string old;
                if (values.TryGetValue(key, out old) && old == text)
                {
                    return;
                }
                values[key] = text;
            }
            SettingChanged?.Invoke(this, new SettingChangedArgs(key, value));
        }


        public string[] ReadStringArray(string key)
        {
            string text = GetString(key);
            return string.IsNullOrEmpty(text) ? new string[0] : text.Split('\n');
        }

        public void WriteStringArray(string key, string[] items)
        {
            SetValue(key, string.Join("\n", items));
        }

        public void Save()
        {
            lock (values)
            {
                XElement root = new XElement("settings");
                foreach (KeyValuePair<string, string> p in values)
                {
                    root.Add(new XElement("setting", new XAttribute("key", p.Key), p.Value));
                }
                Directory.CreateDirectory(dir);
                root.Save(path);
            }
        }

    }
}
