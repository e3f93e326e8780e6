// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): the action contracts a connector registers.
using System;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Client.Actions
{
    public enum KfiFieldTypes
    {
        Text,
        ListWithSearch,
        OpenListBox
    }

    public interface IConnectorActions
    {
        void RegsiterType<TInterface, TImplementation>(Func<TImplementation> factory) where TImplementation : class, TInterface;
    }

    public interface IKfiBrowse
    {
        bool SettingDefinitions(IContext context, ISettings setting_definitions);

        ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data);

        ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type);

        ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);

        ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values);
    }

    public interface IValidation
    {
        bool SettingDefinitions(IContext context, ISettings setting_definitions);

        ActionResult ValidateValues(IContext context, ISettings connection_settings, ISettings validation_settings, IEnumerable<string> values_to_validate,
            IList<string> validation_errors, out bool is_valid);
    }

    public interface IUploadDocument
    {
        bool SettingDefinitions(IContext context, ISettings setting_definitions);

        ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set);

        ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields);

        ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name,
            ref string field_value);

        ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path,
            string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }
}
