// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): value converters, natural ordering, paths
// and enum/sequence helpers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PriraTor.Connectors.Sdk.Common
{
    // Callable both as StringConverter.ConvertToX(s) and as s.ConvertToX().
    public static class StringConverter
    {
        public static Guid ConvertToGuid(this string value)
        {
            return Guid.Parse(value.Trim());
        }

        public static decimal ConvertToDecimal(this string value)
        {
            return decimal.Parse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        // Currency symbols and codes are dropped; "(12.50)" is negative.
        public static decimal ConvertToCurrency(this string value)
        {
            return decimal.Parse(Regex.Replace(value, @"[^\d.,\-()]", ""), NumberStyles.Currency, CultureInfo.InvariantCulture);
        }

        public static DateTime ConvertToDate(this string value)
        {
            return DateTime.Parse(value.Trim(), CultureInfo.CurrentCulture);
        }

        public static bool ConvertToBoolean(this string value)
        {
            switch (value.Trim().ToUpperInvariant())
            {
                case "YES":
                case "TRUE":
                case "1":
                    return true;
                case "NO":
                case "FALSE":
                case "0":
                    return false;
                default:
                    throw new FormatException($"'{value}' is not a boolean (Yes/No, True/False, 1/0)");
            }
        }

        public static int ForceConvertToInteger(this string value, int default_value = 0)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : default_value;
        }
    }

    // Orders runs of digits by their number: "Line Item 2" before "Line Item 10".
    public class NaturalComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // Splitting on a captured group alternates text (even index) and digits (odd index).
            var x_parts = Regex.Split(x ?? "", @"(\d+)");
            var y_parts = Regex.Split(y ?? "", @"(\d+)");

            for (int i = 0; i < Math.Min(x_parts.Length, y_parts.Length); i++)
            {
                var x_part = x_parts[i];
                var y_part = y_parts[i];
                int result;
                if (i % 2 == 1)
                {
                    x_part = x_part.TrimStart('0');
                    y_part = y_part.TrimStart('0');
                    result = x_part.Length != y_part.Length ? x_part.Length.CompareTo(y_part.Length) : string.CompareOrdinal(x_part, y_part);
                }
                else
                {
                    result = string.Compare(x_part, y_part, StringComparison.OrdinalIgnoreCase);
                }
                if (result != 0)
                {
                    return result;
                }
            }

            return x_parts.Length.CompareTo(y_parts.Length);
        }
    }

    public static class FileSystemUtil
    {
        // A relative path is taken from base_folder; a rooted one stays as it is.
        public static string GetFullPath(string path, string base_folder)
        {
            return Path.GetFullPath(Path.Combine(base_folder ?? "", path));
        }
    }

    public static class CommonExtensions
    {
        // The [Description] of an enum value, or its name.
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? value.ToString();
        }

        // The enum value whose description or name is the given text.
        public static TEnum GetValue<TEnum>(this string description) where TEnum : struct
        {
            foreach (Enum value in Enum.GetValues(typeof(TEnum)))
            {
                if (string.Equals(value.GetDescription(), description, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value.ToString(), description, StringComparison.OrdinalIgnoreCase))
                {
                    return (TEnum)(object)value;
                }
            }
            throw new ArgumentException($"'{description}' is not a value of {typeof(TEnum).Name}");
        }

        // A null sequence as empty, without its null items.
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> source)
        {
            return (source ?? Enumerable.Empty<T>()).Where(item => item != null);
        }
    }
}
