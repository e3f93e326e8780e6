// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): setting value helpers.
using System;
using System.Globalization;
using PriraTor.Connectors.Sdk.Client;

namespace PriraTor.Connectors.Sdk.Extensions
{
    public static class SettingExtensions
    {
        // The setting's value as a number; default_value when it holds none (an error when there is no default).
        public static int ValueAsInt32(this ISetting setting, int? default_value)
        {
            if (int.TryParse(setting.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return value;
            }
            return default_value ?? throw new FormatException($"Setting '{setting.Id}' holds no whole number: '{setting.Value}'");
        }
    }
}
