// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): the settings object the host hands to
// SettingDefinitions and later to the actions, read from and written back to a file of Key=Value lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriraTor.Connectors.Sdk.Client
{
    public class HostSettings : ISettings
    {
        private readonly List<Setting> _settings = new List<Setting>();

        public event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        public ISetting this[string id] => Find(id) ?? throw new KeyNotFoundException($"No setting '{id}'");

        public ISettings AddSetting(string id, string value, string checked_value = "true")
        {
            _settings.Add(new Setting { Id = id, Value = value, CheckedValue = checked_value, Visible = true });
            return this;
        }

        // Blank lines and lines starting with '#' are skipped; a key that no setting has becomes a text setting.
        public void LoadValues(string path)
        {
            foreach (var line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")))
            {
                var separator = line.IndexOf('=');
                if (separator < 0)
                {
                    throw new FormatException($"{path}: expected Key=Value: {line}");
                }
                var id = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1);
                if (Find(id) == null)
                {
                    AddSetting(id, value);
                }
                this[id].Value = value;
            }
        }

        public void SaveValues(string path)
        {
            File.WriteAllLines(path, _settings.Select(s => s.Id + "=" + s.Value));
        }

        // Raises SettingBrowsing for the setting and applies NewValue unless a handler cancels; true when applied.
        public bool Browse(string setting_id, ISettings connection_settings, IContext context)
        {
            var setting = this[setting_id];
            var e = new SettingBrowsingEventArgs
            {
                Context = context,
                CurrentSetting = setting,
                ActionSettings = this,
                ConnectionSettings = connection_settings,
                NewValue = setting.Value
            };

            SettingBrowsing?.Invoke(this, e);

            if (e.Cancel)
            {
                return false;
            }
            setting.Value = e.NewValue;
            return true;
        }

        private Setting Find(string id)
        {
            return _settings.FirstOrDefault(s => s.Id == id);
        }

        private class Setting : ISetting
        {
            public string Id { get; set; }

            public string Value { get; set; }

            public string CheckedValue { get; set; }

            public bool Checked => string.Equals(Value, CheckedValue, StringComparison.OrdinalIgnoreCase);

            public bool Visible { get; set; }
        }
    }
}
