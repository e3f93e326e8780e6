/*
 * Resolves dotted property paths with optional [n] indexes against objects by reflection. Each
 * segment is matched, ignoring case, against a DataMember name or the property's own name.
 * GetPropertyValue walks the path recursively, FindMembers does the name matching, and
 * GetObjectPropertyValueString turns the result into text. Exceptions are logged as warnings
 * through the context cast to ILogger, and come back as null or an empty string.
 */
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace PriraTor.Connectors.Xero.Library
{
    internal static class XeroUtility
    {
        /// <summary>
        /// Gathers the fields, methods and properties selected by member_type, in that order. It
        /// keeps those whose DataMember name or own name equals filter_criteria, ignoring case;
        /// filter_criteria must be a string.
        /// </summary>
        internal static MemberInfo[] FindMembers(Type type, MemberTypes member_type, BindingFlags binding_attr, MemberFilter filter, object filter_criteria)
        {
            var matched_members = new List<MemberInfo>();

            var members = new List<MemberInfo>();
            if ((member_type & MemberTypes.Field) == MemberTypes.Field)
            {
                var results = type.GetFields(binding_attr);
                members.AddRange(results);
            }
            if ((member_type & MemberTypes.Method) == MemberTypes.Method)
            {
                var results = type.GetMethods(binding_attr);
                members.AddRange(results);
            }
            if ((member_type & MemberTypes.Property) == MemberTypes.Property)
            {
                var results = type.GetProperties(binding_attr);
                members.AddRange(results);
            }

            foreach (var member in members)
            {
                var member_attributes = member.GetCustomAttributes(typeof(DataMemberAttribute), false) as DataMemberAttribute[];
                bool member_name_found = false;
                foreach (var member_attribute in member_attributes)
                {
                    if (string.Equals(member_attribute.Name, (string)filter_criteria,
                        StringComparison.CurrentCultureIgnoreCase))
                    {
                        matched_members.Add(member);
                        member_name_found = true;
                        break;
                    }
                }
                // The own name is tried only when no DataMember name matched, so a member is added
                // at most once. A property named Code with DataMember name "AccountCode" matches
                // both "code" and "accountcode".
                if (member_name_found == false)
                {
                    if (string.Equals(member.Name, (string)filter_criteria,
                        StringComparison.CurrentCultureIgnoreCase))
                    {
                        matched_members.Add(member);
                    }
                }
            }

            return matched_members.ToArray();
        }

        internal static string GetObjectPropertyValueString(IContextBase context, System.Object input_object, string property_name)
        {
            try
            {
                var property_value = GetPropertyValue(context, input_object, property_name);
                if (property_value != null)
                {
                    return property_value.ToString();
                }
            }
            catch (Exception ex)
            {
                ((ILogger)context).LogException(LogLevel.Warning, ex);
            }
            // An empty string stands for both a null value and a failed lookup.
            return "";
        }

        internal static object GetPropertyValue(IContextBase context, System.Object input_object, string property_path)
        {
            if (input_object == null)
            {
                return null;
            }

            try
            {
                // Trace for "LineItems[0].AccountCode": current_part is "LineItems[0]",
                // property_name is "LineItems", index_string is "0", and path_remainder is
                // "AccountCode" once the leading dot is trimmed.
                string current_part = property_path.Split(PROPERTY_DELIMITER)[0];
                string property_name = Regex.Match(current_part, @"^[^\[]+").Value;
                // Only digits in brackets that close the segment count as an index. "Items[x]"
                // yields no index, so the whole collection is returned.
                string index_string = Regex.Match(current_part, @"(?<=\[)\d+(?=\]$)").Value;

                string path_remainder = property_path.Substring(current_part.Length);
                path_remainder = path_remainder.TrimStart(PROPERTY_DELIMITER);

                // DeclaredOnly limits the search to properties declared on the object's own
                // runtime type, so inherited properties are not found.
                const BindingFlags PROPERTY_FLAGS = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance;
                var findings = FindMembers(input_object.GetType(),
                    MemberTypes.Property,
                    PROPERTY_FLAGS,
                    Type.FilterNameIgnoreCase,
                    property_name);

                if (findings != null
                    && findings.Any())
                {
                    object return_value = ((PropertyInfo)findings[0]).GetValue(input_object, null);
                    if (return_value != null
                        && (!string.IsNullOrEmpty(index_string)))
                    {
                        var index = int.Parse(index_string);
                        // The value must cast to IEnumerable<object>, which holds for collections
                        // of reference types. An index past the end gives null. A collection of
                        // value types fails the cast, and the catch turns that into null.
                        return_value = ((IEnumerable<object>)return_value).ElementAtOrDefault(index);
                    }
                    if ((return_value != null)
                        && (!string.IsNullOrEmpty(path_remainder)))
                    {
                        // Recurses on the rest of the path; a null anywhere along it ends the walk
                        // with null.
                        return_value = GetPropertyValue(context, return_value, path_remainder);
                    }
                    return return_value;
                }
            }
            catch (Exception ex)
            {
                ((ILogger)context).LogException(LogLevel.Warning, ex);
            }
            return null;
        }

        private static readonly char[] PROPERTY_DELIMITER = new[] { '.' };
    }
}
