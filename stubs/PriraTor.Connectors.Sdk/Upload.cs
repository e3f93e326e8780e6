// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): upload field set definitions and values.
using System.Collections.Generic;

namespace PriraTor.Connectors.Sdk.Client.Actions.Upload
{
    public enum ValueRequiredTypes
    {
        None,
        Ignored = None,
        Required,
        Always = Required,
        OnUpload,
        RequiredForUploadActions = OnUpload,
        FormUserAndSystem = OnUpload,
        IfKeyFieldEmpty
    }

    public class FieldDefinition
    {
        public string Name { get; set; }

        public string DefaultValue { get; set; }

        public string FieldType { get; set; }

        public bool Required { get; set; }

        public bool Browseable { get; set; }
    }

    public interface IFieldSetDefinitionCollection : IEnumerable<IFieldSetDefinition>
    {
        IFieldSetDefinition AddFieldSet(string name, string[] available_field_types, bool visible = true, ValueRequiredTypes required_type = ValueRequiredTypes.None);
    }

    public interface IFieldSetDefinition
    {
        string Name { get; }

        // Name of the template the set was derived from, or null.
        string TemplateName { get; }

        bool AllowArbitraryFieldNameEntry { get; set; }

        string[] AvailableFieldTypes { get; set; }

        IEnumerable<FieldDefinition> Fields { get; }

        IFieldSetDefinitionCollection FieldSets { get; }

        IFieldSetDefinitionCollection Templates { get; }

        void AddField(string name, string default_value, bool required, string[] available_field_types, string field_type, int min_length = 0, int length = 0,
            ValueRequiredTypes required_type = ValueRequiredTypes.None, bool browseable = false);

        IFieldSetDefinition AddFieldSet(string name, string[] available_field_types, bool visible = true, ValueRequiredTypes required_type = ValueRequiredTypes.None);

        IFieldSetDefinition AddFieldSet(string name, IFieldSetDefinition template, ValueRequiredTypes required_type = ValueRequiredTypes.None);
    }

    public static class FieldSetDefinitionExtensions
    {
        // The camel-case form of AddField; a read-only field takes its value from a browse.
        public static void AddField(this IFieldSetDefinition definition, string name, string defaultValue, bool required, string[] availableFieldTypes, string fieldType,
            ValueRequiredTypes requiredValueType = ValueRequiredTypes.None, int maxLength = 0, bool readOnly = false)
        {
            definition.AddField(name, defaultValue, required, availableFieldTypes, fieldType, 0, maxLength, requiredValueType, readOnly);
        }
    }

    public interface ITargetField
    {
        string Name { get; }

        string Value { get; }
    }

    public interface IFieldsView<T> : IEnumerable<T>
    {
        T this[string name] { get; }
    }

    public interface IFieldSet
    {
        string Name { get; }

        IFieldSet Root { get; }

        IFieldSetDefinition Definition { get; }

        bool IsIgnored { get; }

        IFieldsView<ITargetField> Fields { get; }

        IFieldsView<ITargetField> BuiltinFields { get; }

        IFieldsView<IFieldSet> FieldSets { get; }

        IFieldsView<IFieldSet> BuiltinFieldSets { get; }

        IFieldSet this[string field_set_name] { get; }
    }

    public interface ICustomFields
    {
    }
}
