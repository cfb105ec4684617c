/*
 * Keeps name=value settings from a text file in a dictionary whose keys are upper-cased, so
 * lookups ignore case. SystemSettings lazily creates one shared Settings over DBSystemSettings.txt
 * in the common data folder. Load replaces the whole dictionary, discarding unsaved changes.
 */
using System.Collections.Generic;
using System.IO;

namespace DBUtil
{
    public class Settings
    {
        private readonly string _settingsFile;
        private Dictionary<string, string> _settings;

        public Settings(string settingsFile)
        {
            _settingsFile = settingsFile;
            Load();
        }

        public void Load()
        {
            // A missing or unreadable file leaves this dictionary empty because the exception is
            // swallowed. Lines without '=' are skipped, and a repeated key keeps its last value.
            _settings = new Dictionary<string, string>();
            try
            {
                using (var sr = new StreamReader(_settingsFile))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        if (string.IsNullOrEmpty(line) || line.IndexOf('=') < 0)
                            continue;
                        // Splitting at the first '=' only keeps any later '=' in the value. For
                        // example, "a=b=c" gives key "A" and value "b=c".
                        var parts = line.Split(new[] { '=' }, 2);
                        _settings[parts[0].ToUpper()] = parts[1];
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Writes upper-cased keys in sorted order, so the file's original order, key case and
        /// skipped lines are lost. Write failures are thrown, not swallowed.
        /// </summary>
        public void Save()
        {
            using (var sw = new StreamWriter(_settingsFile))
            {
                var keys = new List<string>(_settings.Keys);
                keys.Sort();
                foreach (var key in keys)
                {
                    sw.WriteLine(key + "=" + _settings[key]);
                }
            }
        }

        public void Delete(string name)
        {
            if (_settings.ContainsKey(name.ToUpper()))
                _settings.Remove(name.ToUpper());
        }

        public string this[string name]
        {
            get => !_settings.ContainsKey(name.ToUpper()) ? "" : _settings[name.ToUpper()];
            set => _settings[name.ToUpper()] = value;
        }
    }

    public class SystemSettings
    {

        private static SystemSettings _systemSettings;
        private readonly Settings _settings;

        private SystemSettings()
        {
            _settings = new Settings(Util.CommonApplicationPath + @"\DBSystemSettings.txt");
        }

        /// <summary>
        /// The first access builds the instance and loads the file, and later accesses return that
        /// same Settings object.
        /// </summary>
        public static Settings Settings
        {
            get
            {
                if (_systemSettings == null)
                {
                    _systemSettings = new SystemSettings();
                }
                return _systemSettings._settings;
            }
        }
    }
}
