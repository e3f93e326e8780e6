// The host's part, so that each job of the connector runs from the command line: it creates Connector, loads it,
// reads settings and field values from files through the SDK stand-in's host-side classes, calls one action and
// prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Xero.Client;

namespace PriraTor.Connectors.Xero.Example
{
    public static class Program
    {
        /// <summary>
        /// Only "connect", "kfi", "kfi-dialog", "kfi-setting", "options" and "validate" have their
        /// own switch cases; "fields", "browse", "upload" and any other first word all reach the
        /// default branch that creates an upload action.
        /// </summary>
        private const string USAGE = @"usage: XeroExample.exe COMMAND [options]
  connect      --settings FILE [--save FILE] [--choose TENANT]      sign in and choose the tenant
  kfi          --settings FILE --field FILE [--action ID] [--value V] [--placeholder F1=V]...
  kfi-dialog   --settings FILE --field FILE [--ui CONTROL[=VALUE]]...
  kfi-setting  --field FILE --setting ID [--action ID] [--choose ITEM]...
  options      --settings FILE --field FILE [--placeholder F1=V]...
  validate     --settings FILE --field FILE [--value V]... [--placeholder F1=V]...
  fields       --action ID
  browse       --settings FILE --action ID [--values FILE] [--set PATH] --name FIELD [--choose ITEM]...
  upload       --settings FILE --action ID --values FILE --document FILE [--field FILE]";

        /// <summary>
        /// Windows Forms expects a single-threaded apartment on the thread that shows its forms,
        /// and "kfi-dialog" shows the connector's browse dialog on this thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Exit codes: 2 means no command was given, 0 means the action succeeded, and 1 means
            // anything else.
            if (args.Length == 0)
            {
                Console.WriteLine(USAGE);
                return 2;
            }

            var options = new Dictionary<string, List<string>>();
            // args[0] is the command, so pairs are read from index 1 on as "--key value". A last
            // option with no value is dropped, and a value is taken by position even if it starts
            // with '-'. For example, "kfi --value A --value B" gives value=[A, B].
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                var key = args[i].TrimStart('-');
                if (!options.ContainsKey(key))
                {
                    options.Add(key, new List<string>());
                }
                options[key].Add(args[i + 1]);
            }
            // option gives the last value given for a key, so a repeated single option keeps the
            // later one. all gives every value in command-line order, or none.
            string option(string key) => options.TryGetValue(key, out var values) ? values.Last() : null;
            IEnumerable<string> all(string key) => options.TryGetValue(key, out var values) ? values : Enumerable.Empty<string>();

            var context = new HostContext();
            // Each placeholder is split at its first '=', so "F1=a=b" sets F1 to "a=b". A later
            // placeholder with the same name overwrites the earlier one. Text without '=' makes
            // Substring(0, -1) throw.
            foreach (var placeholder in all("placeholder"))
            {
                var pos = placeholder.IndexOf('=');
                context.FieldValues[placeholder.Substring(0, pos)] = placeholder.Substring(pos + 1);
            }
            // Answers are queued in the order they were given on the command line.
            foreach (var answer in all("choose"))
            {
                context.ListAnswers.Enqueue(answer);
            }

            // The connector is loaded before it registers its actions and defines its connection
            // settings. The settings file is read only after the definitions exist.
            var connector = new Connector();
            connector.Load(context);
            var actions = new HostConnectorActions();
            connector.RegisterActions(context, actions);

            var connection_settings = new HostSettings();
            connector.SettingDefinitions(context, connection_settings);
            if (option("settings") != null)
            {
                connection_settings.LoadValues(option("settings"));
            }

            var action_settings = new HostSettings();
            bool is_valid = false;
            ActionResult result;
            switch (args[0])
            {
                case "connect":
                    // The tenant is browsed only when sign-in returned true. The values are saved
                    // either way, to --save or else back over the --settings file. The exit code
                    // is 0 only when the tenant was chosen.
                    var signed_in = connection_settings.Browse("AuthorisationToken", connection_settings, context);
                    var chosen = signed_in && connection_settings.Browse("Tenant", connection_settings, context);
                    connection_settings.SaveValues(option("save") ?? option("settings"));
                    Console.WriteLine("Tenant: " + connection_settings["Tenant"].Value);
                    return chosen ? 0 : 1;

                case "kfi":
                case "kfi-dialog":
                case "options":
                case "kfi-setting":
                    // "options" always uses LookupTrackingCategoryOptions and ignores --action.
                    // For the other three commands, a missing --action becomes the empty id "".
                    var kfi = actions.Create<IKfiBrowse>(args[0] == "options" ? "LookupTrackingCategoryOptions" : option("action") ?? "");
                    LoadActionSettings(context, kfi.SettingDefinitions, action_settings, option("field"));
                    if (args[0] == "kfi-setting")
                    {
                        // "kfi-setting" browses one action setting, with the connection settings
                        // passed alongside, and prints its value. It returns without calling the
                        // action itself.
                        var applied = action_settings.Browse(option("setting"), connection_settings, context);
                        Console.WriteLine(option("setting") + ": " + action_settings[option("setting")].Value);
                        return applied ? 0 : 1;
                    }
                    // The --value entries are the display values passed in. Both lists are passed
                    // to the action and printed afterwards, so anything the action added or
                    // changed in them shows in the output.
                    var display_values = all("value").ToList();
                    var hidden_values = new List<string>();
                    if (args[0] == "kfi-dialog")
                    {
                        // The FormDriver built from the --ui entries is disposed as soon as the
                        // dialog call returns.
                        using (new FormDriver(all("ui")))
                        {
                            result = kfi.ShowBrowseDialog(context, connection_settings, action_settings, display_values, hidden_values);
                        }
                    }
                    else
                    {
                        result = kfi.GetFieldValues(context, connection_settings, action_settings, display_values, hidden_values);
                    }
                    Console.WriteLine("Display values: " + string.Join(" | ", display_values));
                    Console.WriteLine("Output values: " + string.Join(" | ", hidden_values));
                    break;

                case "validate":
                    var validation = actions.Create<IValidation>(option("action") ?? "");
                    LoadActionSettings(context, validation.SettingDefinitions, action_settings, option("field"));
                    var errors = new List<string>();
                    // is_valid and the errors list are filled by the action and printed even when
                    // the result is not Success.
                    result = validation.ValidateValues(context, connection_settings, action_settings, all("value").ToList(), errors, out is_valid);
                    Console.WriteLine("Valid: " + is_valid);
                    Console.WriteLine("Errors: " + string.Join(" | ", errors));
                    break;

                default:
                    // Unlike the other branches, a missing --action passes null here, not "".
                    var upload = actions.Create<IUploadDocument>(option("action"));
                    LoadActionSettings(context, upload.SettingDefinitions, action_settings, option("field"));
                    var definition = new HostFieldSetDefinition();
                    // The action fills the empty definition. "fields" prints that tree and stops
                    // there, while "browse" and "upload" load values into it.
                    result = upload.GetBuiltinUploadFields(context, connection_settings, action_settings, definition);
                    if (args[0] == "fields")
                    {
                        PrintDefinition(definition, "");
                        break;
                    }
                    // Without --values, the field set is loaded from no lines.
                    var lines = option("values") != null ? File.ReadAllLines(option("values")) : new string[0];
                    IFieldSet field_set = HostFieldSet.Load(definition, lines);
                    if (args[0] == "browse")
                    {
                        // --set walks nested field sets, so "Lines/Tracking" goes to
                        // FieldSets["Lines"] and then to its FieldSets["Tracking"]. Empty segments
                        // are skipped, and no --set stays at the top level.
                        foreach (var set_name in (option("set") ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            field_set = field_set.FieldSets[set_name];
                        }
                        // The named field's current value, or "" if there is no such field, is
                        // passed by ref so the action can replace it. Whatever it holds afterwards
                        // is printed.
                        var field_value = field_set.Fields.FirstOrDefault(f => f.Name == option("name"))?.Value ?? "";
                        result = upload.BrowseStaticFieldValue(context, connection_settings, action_settings, field_set, option("name"), ref field_value);
                        Console.WriteLine(option("name") + ": " + field_value);
                    }
                    else
                    {
                        // The document path comes from --document, and the last three arguments
                        // are passed as null.
                        result = upload.UploadDocument(context, connection_settings, action_settings, field_set, option("document"), null, null, null);
                    }
                    break;
            }

            // The result is printed for every command except "connect" and "kfi-setting", which
            // return earlier.
            Console.WriteLine("Result: " + result);
            return result == ActionResult.Success ? 0 : 1;
        }

        /// <summary>
        /// The action's setting definitions are registered before any values are loaded from the
        /// --field file. The bool returned by the definitions call is ignored.
        /// </summary>
        private static void LoadActionSettings(IContext context, Func<IContext, ISettings, bool> setting_definitions, HostSettings settings, string path)
        {
            setting_definitions(context, settings);
            if (path != null)
            {
                settings.LoadValues(path);
            }
        }

        /// <summary>
        /// Prints fields first, then templates, then nested field sets, recursing into each with
        /// four more spaces of indent. A required, browseable field prints as "Name (Type,
        /// required, browseable) = 'default'".
        /// </summary>
        private static void PrintDefinition(IFieldSetDefinition definition, string indent)
        {
            foreach (var field in definition.Fields)
            {
                Console.WriteLine($"{indent}{field.Name} ({field.FieldType}{(field.Required ? ", required" : "")}{(field.Browseable ? ", browseable" : "")}) = '{field.DefaultValue}'");
            }
            foreach (var template in definition.Templates)
            {
                Console.WriteLine($"{indent}[template {template.Name}]");
                PrintDefinition(template, indent + "    ");
            }
            foreach (var set in definition.FieldSets)
            {
                Console.WriteLine($"{indent}[{set.Name}]");
                PrintDefinition(set, indent + "    ");
            }
        }
    }
}
