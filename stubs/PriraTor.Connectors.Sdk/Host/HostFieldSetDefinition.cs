// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): the host's upload field set definition,
// which an upload action fills with fields, field sets and templates.
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;

namespace PriraTor.Connectors.Sdk.Client
{
    public class HostFieldSetDefinition : IFieldSetDefinition
    {
        private readonly List<FieldDefinition> _fields = new List<FieldDefinition>();
        private readonly Collection _field_sets = new Collection();
        private readonly Collection _templates = new Collection();

        // The root definition.
        public HostFieldSetDefinition() : this("", (string[])null)
        {
        }

        private HostFieldSetDefinition(string name, string[] available_field_types)
        {
            Name = name;
            AvailableFieldTypes = available_field_types;
        }

        // A set derived from a template shares the template's fields, sets and templates.
        private HostFieldSetDefinition(string name, HostFieldSetDefinition template) : this(name, template.AvailableFieldTypes)
        {
            TemplateName = template.Name;
            AllowArbitraryFieldNameEntry = template.AllowArbitraryFieldNameEntry;
            _fields = template._fields;
            _field_sets = template._field_sets;
            _templates = template._templates;
        }

        public string Name { get; }

        public string TemplateName { get; }

        public bool AllowArbitraryFieldNameEntry { get; set; }

        public string[] AvailableFieldTypes { get; set; }

        public IEnumerable<FieldDefinition> Fields => _fields;

        public IFieldSetDefinitionCollection FieldSets => _field_sets;

        public IFieldSetDefinitionCollection Templates => _templates;

        public void AddField(string name, string default_value, bool required, string[] available_field_types, string field_type, int min_length = 0, int length = 0,
            ValueRequiredTypes required_type = ValueRequiredTypes.None, bool browseable = false)
        {
            _fields.Add(new FieldDefinition { Name = name, DefaultValue = default_value, FieldType = field_type, Required = required, Browseable = browseable });
        }

        public IFieldSetDefinition AddFieldSet(string name, string[] available_field_types, bool visible = true, ValueRequiredTypes required_type = ValueRequiredTypes.None)
        {
            return _field_sets.AddFieldSet(name, available_field_types);
        }

        public IFieldSetDefinition AddFieldSet(string name, IFieldSetDefinition template, ValueRequiredTypes required_type = ValueRequiredTypes.None)
        {
            var definition = Derive(name, template);
            _field_sets.Add(definition);
            return definition;
        }

        internal static HostFieldSetDefinition Derive(string name, IFieldSetDefinition template)
        {
            return new HostFieldSetDefinition(name, (HostFieldSetDefinition)template);
        }

        private class Collection : List<IFieldSetDefinition>, IFieldSetDefinitionCollection
        {
            public IFieldSetDefinition AddFieldSet(string name, string[] available_field_types, bool visible = true, ValueRequiredTypes required_type = ValueRequiredTypes.None)
            {
                var definition = new HostFieldSetDefinition(name, available_field_types);
                Add(definition);
                return definition;
            }
        }
    }
}
