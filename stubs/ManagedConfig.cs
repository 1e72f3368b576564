// Stand-in for the maker's ManagedConfig library: the settings the tray reads and writes, kept as
// "key=value" lines in one file (Tormera/Tormera.config in the user's application data folder), so
// they last from one start to the next.
namespace ManagedConfig
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public interface ICommonConfig
    {
        bool getStartPrineVikWithWindows();
        void setStartPrineVikWithWindows(bool value);
        string getPrineVikBackupValue();
        void setPrineVikBackupValue(string value);
        string getLanguage();
        string getLoginUsername();
        void setTormeraView(int view);
        void setShowLoginDialogOnAppStart(bool value);
        bool getMinimizeToTray();
    }

    public interface ITormeraConfig
    {
        ICommonConfig getCommonConfig();
    }

    internal static class ConfigFile
    {
        private static readonly object locker = new object();

        public static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tormera", "Tormera.config"); }
        }

        public static Dictionary<string, string> Read()
        {
            lock (locker)
            {
                var values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int split = line.IndexOf('=');
                        if (split > 0)
                        {
                            values[line.Substring(0, split)] = line.Substring(split + 1);
                        }
                    }
                }
                return values;
            }
        }

        public static string Get(string key, string defaultValue)
        {
            string value;
            return Read().TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// A null value removes the key.
        /// </summary>
        public static void Set(string key, string value)
        {
            lock (locker)
            {
                Dictionary<string, string> values = Read();
                if (value == null)
                {
                    values.Remove(key);
                }
                else
                {
                    values[key] = value;
                }
                Write(values);
            }
        }

        public static void Write(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, values.Select(v => v.Key + "=" + v.Value));
        }
    }

    public class TormeraConfig : ITormeraConfig, ICommonConfig
    {
        public ICommonConfig getCommonConfig() { return this; }
        public bool getStartPrineVikWithWindows() { return ConfigFile.Get("StartPrineVikWithWindows", "False") == "True"; }
        public void setStartPrineVikWithWindows(bool value) { ConfigFile.Set("StartPrineVikWithWindows", value.ToString()); }
        public string getPrineVikBackupValue() { return ConfigFile.Get("PrineVikBackupValue", null); }
        public void setPrineVikBackupValue(string value) { ConfigFile.Set("PrineVikBackupValue", value); }
        public string getLanguage() { return ConfigFile.Get("Language", "en"); }
        public string getLoginUsername() { return ConfigFile.Get("LoginUsername", string.Empty); }
        public void setTormeraView(int view) { ConfigFile.Set("TormeraView", view.ToString()); }
        public void setShowLoginDialogOnAppStart(bool value) { ConfigFile.Set("ShowLoginDialogOnAppStart", value.ToString()); }
        public bool getMinimizeToTray() { return ConfigFile.Get("MinimizeToTray", "True") == "True"; }
    }

    public class VisibleTabsConfig
    {
        public static readonly VisibleTabsConfig Instance = new VisibleTabsConfig();

        /// <summary>
        /// Drops every stored tab visibility, so all tabs take their defaults.
        /// </summary>
        public void ResetToDefaults()
        {
            ConfigFile.Write(ConfigFile.Read().Where(v => !v.Key.StartsWith("VisibleTab.")).ToDictionary(v => v.Key, v => v.Value));
        }
    }

    public class ActionIDsConfig
    {
        public static readonly ActionIDsConfig Instance = new ActionIDsConfig();

        public bool GetUnBold(string uid) { return ConfigFile.Get("UnBold." + uid, "False") == "True"; }
        public void SetUnBold(string uid, bool value) { ConfigFile.Set("UnBold." + uid, value.ToString()); }
    }
}
