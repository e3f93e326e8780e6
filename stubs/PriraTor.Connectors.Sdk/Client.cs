// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): connector, context and settings contracts.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client
{
    public enum ActionResult
    {
        Success,
        Ok = Success,
        Succeeded = Success,
        Failure,
        Error = Failure,
        Failed = Failure,
        LogAndReturnFailure = Failure,
        UserCancel,
        Cancel = UserCancel,
        Unsupported,
        Unhandled = Unsupported,
        NoAction = Unsupported,
        NotImplemented = Unsupported
    }

    public enum ConnectorEditModes
    {
        Normal,
        ReadOnly,
        Mandatory
    }

    public enum ConnectorTextBoxValidations
    {
        None,
        Placeholders
    }

    public enum ConnectorBrowseButtons
    {
        Standard
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : Attribute
    {
        public ActionDescriptorAttribute(string id, string display_name)
        {
            Id = id;
            DisplayName = display_name;
        }

        public string Id { get; }

        public string DisplayName { get; }
    }

    public interface IConnector
    {
        string Id { get; }

        string DisplayName { get; }

        string Description { get; }

        string DocumentationPath { get; }

        bool SettingDefinitions(IContext context, ISettings setting_definitions);

        void RegisterActions(IContext context, IConnectorActions actions);

        ActionResult Load(IContext context);

        ActionResult Heartbeat(IContext context);

        ActionResult Unload(IContext context);
    }

    public interface IContext : IContextBase, ILogger
    {
        IWin32Window OwnerWindow { get; }

        FormTools FormTools { get; }

        void LogUserErrorMessage(string message);
    }

    public interface ISetting
    {
        string Id { get; }

        string Value { get; set; }

        bool Checked { get; }

        bool Visible { get; set; }
    }

    public interface ISettings
    {
        ISetting this[string id] { get; }

        event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        ISettings AddSetting(string id, string value, string checked_value = "true");
    }

    public class SettingBrowsingEventArgs : EventArgs
    {
        public IContext Context { get; set; }

        public ISetting CurrentSetting { get; set; }

        public ISettings ActionSettings { get; set; }

        public ISettings ConnectionSettings { get; set; }

        public string NewValue { get; set; }

        public bool Cancel { get; set; }
    }

    // The kinds of setting differ only in the host's editor; each keeps its id and starting value.
    public static class SettingDefinitionExtensions
    {
        public static ISettings AddTextSetting(this ISettings settings, string setting_key, string setting_caption, string hint = "",
            ConnectorTextBoxValidations validation = ConnectorTextBoxValidations.None, string default_or_current_value = "", string group = "", string tooltip = "")
        {
            return settings.AddSetting(setting_key, default_or_current_value);
        }

        public static ISettings AddPasswordSetting(this ISettings settings, string setting_key, string setting_caption, string hint = "")
        {
            return settings.AddSetting(setting_key, "");
        }

        public static ISettings AddBrowseSetting(this ISettings settings, string setting_key, string setting_caption, string hint = "",
            ConnectorBrowseButtons buttons = ConnectorBrowseButtons.Standard)
        {
            return settings.AddSetting(setting_key, "");
        }

        public static ISettings AddListSetting(this ISettings settings, string setting_key, string setting_caption, string hint, ConnectorEditModes display_mode,
            string setting_value, IEnumerable<string> possible_list_values, string group = "", string tooltip = "")
        {
            return settings.AddSetting(setting_key, setting_value);
        }

        public static ISettings AddCheckBoxSetting(this ISettings settings, string setting_key, string setting_caption, string hint, string checked_value,
            string unchecked_value, bool default_state, string group = "", string tooltip = "")
        {
            return settings.AddSetting(setting_key, default_state ? checked_value : unchecked_value, checked_value);
        }
    }
}
