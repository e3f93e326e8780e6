// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): the host's context, which logs to a
// TextWriter, replaces <<NAME>> placeholders from the host's field values and answers list choices from a queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    public class HostContext : IContext
    {
        // Indexed by LogLevel, one name for each group of aliases.
        private static readonly string[] LEVEL_NAMES = { "Spam", "Trace", "Verbose", "Debug", "Info", "Warning", "Error" };

        private readonly TextWriter _log;

        public HostContext(TextWriter log = null)
        {
            _log = log ?? Console.Out;
            FormTools = new FormTools(ListAnswers);
        }

        public Dictionary<string, string> FieldValues { get; } = new Dictionary<string, string>();

        public Queue<string> ListAnswers { get; } = new Queue<string>();

        public List<string> UserErrors { get; } = new List<string>();

        public bool RunningAsService { get; set; }

        public bool RoutingMode { get; set; }

        public IWin32Window OwnerWindow { get; set; }

        public FormTools FormTools { get; }

        public string ReplacePlaceholders(string text)
        {
            return text == null ? null : Regex.Replace(text, "<<([^<>]+)>>", match => FieldValues.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);
        }

        public void LogDebugMessage(LogLevel level, string message, params object[] args)
        {
            _log.WriteLine($"[{LEVEL_NAMES[(int)level]}] {(args == null || args.Length == 0 ? message : string.Format(message, args))}");
        }

        public void LogDebugMessage(string message, params object[] args)
        {
            LogDebugMessage(LogLevel.Debug, message, args);
        }

        public void LogException(LogLevel level, Exception exception, bool include_stack_trace = true)
        {
            LogDebugMessage(level, include_stack_trace ? exception.ToString() : exception.GetType().Name + ": " + exception.Message);
        }

        public void LogException(Exception exception)
        {
            LogException(LogLevel.Error, exception);
        }

        public void LogUserErrorMessage(string message)
        {
            UserErrors.Add(message);
            _log.WriteLine("ERROR: " + message);
        }
    }
}
