// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): the field values the host hands to an
// upload action, filled from "Set/Sub set/Field=Value" lines against the action's field set definition.
using System;
using System.Collections.Generic;
using System.Linq;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;

namespace PriraTor.Connectors.Sdk.Client
{
    public class HostFieldSet : IFieldSet
    {
        private readonly HostFieldSet _parent;
        private readonly View<ITargetField> _fields;
        private readonly View<IFieldSet> _field_sets;
        private bool _has_values;

        private HostFieldSet(IFieldSetDefinition definition, HostFieldSet parent)
        {
            Definition = definition;
            _parent = parent;
            _fields = new View<ITargetField>(definition.Fields.Select(f => new Field { Name = f.Name, Value = f.DefaultValue }), f => f.Name);
            _field_sets = new View<IFieldSet>(definition.FieldSets.Select(d => new HostFieldSet(d, this)), s => s.Name);
        }

        public string Name => Definition.Name;

        public IFieldSet Root => _parent?.Root ?? this;

        public IFieldSetDefinition Definition { get; }

        public bool IsIgnored => _parent != null && !_has_values;

        public IFieldsView<ITargetField> Fields => _fields;

        // The defined fields and sets come first; arbitrary fields and derived sets are added after them.
        public IFieldsView<ITargetField> BuiltinFields => new View<ITargetField>(_fields.Take(Definition.Fields.Count()), f => f.Name);

        public IFieldsView<IFieldSet> FieldSets => _field_sets;

        public IFieldsView<IFieldSet> BuiltinFieldSets => new View<IFieldSet>(_field_sets.Take(Definition.FieldSets.Count()), s => s.Name);

        public IFieldSet this[string field_set_name] => _field_sets[field_set_name];

        private string Label => _parent == null ? "(root)" : Name;

        // Lines "Set/Sub set/Field=Value"; blank lines and lines starting with '#' are skipped. A set that isn't defined is
        // derived from its parent's one template; a field that isn't defined is an arbitrary field where the set allows them.
        public static HostFieldSet Load(IFieldSetDefinition definition, IEnumerable<string> lines)
        {
            var root = new HostFieldSet(definition, null);

            foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var separator = line.IndexOf('=');
                if (separator < 0)
                {
                    throw new FormatException("Expected Set/Field=Value: " + line);
                }
                var path = line.Substring(0, separator).Split('/').Select(part => part.Trim()).ToArray();
                var field_set = path.Take(path.Length - 1).Aggregate(root, (set, name) => set.GetOrAddFieldSet(name));
                field_set.SetField(path.Last(), line.Substring(separator + 1).Trim());
            }

            return root;
        }

        private HostFieldSet GetOrAddFieldSet(string name)
        {
            var field_set = (HostFieldSet)_field_sets.FirstOrDefault(s => s.Name == name);
            if (field_set == null)
            {
                var templates = Definition.Templates.ToList();
                if (templates.Count != 1)
                {
                    throw new InvalidOperationException($"Field set '{Label}' defines no field set '{name}' and has {templates.Count} templates to derive it from");
                }
                field_set = new HostFieldSet(HostFieldSetDefinition.Derive(name, templates[0]), this);
                _field_sets.Add(field_set);
            }
            return field_set;
        }

        private void SetField(string name, string value)
        {
            var field = (Field)_fields.FirstOrDefault(f => f.Name == name);
            if (field == null)
            {
                if (!Definition.AllowArbitraryFieldNameEntry && Definition.Fields.Any())
                {
                    throw new InvalidOperationException($"Field set '{Label}' defines no field '{name}' and takes no arbitrary fields");
                }
                field = new Field { Name = name };
                _fields.Add(field);
            }
            field.Value = value;

            for (var field_set = this; field_set != null; field_set = field_set._parent)
            {
                field_set._has_values = true;
            }
        }

        private class Field : ITargetField
        {
            public string Name { get; set; }

            public string Value { get; set; }
        }

        private class View<T> : List<T>, IFieldsView<T>
        {
            private readonly Func<T, string> _name_of;

            public View(IEnumerable<T> items, Func<T, string> name_of) : base(items)
            {
                _name_of = name_of;
            }

            public T this[string name] => this.FirstOrDefault(item => _name_of(item) == name) ?? throw new KeyNotFoundException($"No '{name}'");
        }
    }
}
