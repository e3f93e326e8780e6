/*
 * Registers a mandatory list setting that chooses two or four decimal places for rounding unit
 * amounts, and reads the chosen option back as an integer through the same key.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Extensions;

namespace PriraTor.Connectors.Xero.Client.Actions
{
	internal static class UnitDecimalPlaces
	{
		private const string SETTING_ID = "UnitDecimalPlaces";

		/// <summary>
		/// Only these two choices are offered, and the default "2" is one of them.
		/// </summary>
		private static readonly string[] OPTIONS = new[] { "2", "4" };

		public static void AddSetting(ISettings setting_definitions)
		{
			setting_definitions.AddListSetting(SETTING_ID, "Unit Decimal Places", "The number of decimal places the unit amount will be rounded to. Default is two decimal places.", ConnectorEditModes.Mandatory, "2", OPTIONS, "", "");
		}

		public static int GetValue(ISettings settings)
		{
			return settings[SETTING_ID].ValueAsInt32(null);
		}
	}
}
