/*
 * Turns PowerShell-style inputs into Azure DevOps work item requests and runs them through an
 * IDevOpsClient. Each command processor is set up through chained With… methods that store values
 * in private fields, and its Process method then builds a client from ConnectionProperties and
 * performs the requests. Most processors go through CommandProcessorBase.Execute, which turns
 * every failure into a DevOpsClientException; the delete and attachment-download processors repeat
 * the same three catch blocks inline. Hashtable field values become JSON Patch documents in
 * WorkItemPatchDocumentBuilder, typed by field definitions fetched from the collection, and
 * QueryBuilder turns filter objects into a WIQL Select statement. Attachment commands find
 * AttachedFile relations through the WorkItemEx extensions, which read the attachment id from the
 * relation URL.
 */
using Evmeto.Azure.DevOps.Library;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using System.Collections;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.IntegrationModule.Common;
using System.Management.Automation;
using Evmeto.Azure.DevOps.Commands.Domain;

namespace Evmeto.Azure.DevOps.Commands.Domain
{
    /// <summary>
    /// Builds JSON Patch documents for creating or updating a work item. Each Hashtable entry whose
    /// key is a known field reference name becomes one operation on /fields/{key}, with its value
    /// converted to the field's declared type by GetPatchOperationValue.
    /// </summary>
    public class WorkItemPatchDocumentBuilder
    {
        /// <summary>
        /// One converter instance serves every call on this builder, and GetPatchOperationValue
        /// does all type conversions through it.
        /// </summary>
        private readonly ValueConverter _valueConverter = new ValueConverter();

        /// <summary>
        /// The fields dictionary is keyed by reference name with the default string comparer, so
        /// matching is ordinal and case-sensitive: "System.Title" finds the field, "system.title"
        /// produces nothing.
        /// </summary>
        public JsonPatchDocument CreateForNewWorkItem(Dictionary<string, WorkItemField> fields, Hashtable values)
        {
            // An empty Hashtable, or one where every entry is skipped, returns an empty document.
            var patchDocument = new JsonPatchDocument();

            // Every Hashtable key must be a string, or the cast throws InvalidCastException before
            // any operation is built. Hashtable enumeration order is unspecified, so patch
            // operations come out in no fixed order.
            foreach (var pair in values.Cast<DictionaryEntry>().ToDictionary(kvp => (string)kvp.Key, kvp => kvp.Value))
            {
                WorkItemField field;
                // Keys with no matching field definition are dropped silently, so a misspelled
                // reference name produces no operation and no error.
                if (fields.TryGetValue(pair.Key, out field))
                {
                    // A new item has no stored value to clear, so null and DBNull inputs are
                    // skipped rather than sent as Remove.
                    if ((pair.Value == null) || (pair.Value.IsType(typeof(DBNull))))
                    {
                        continue;
                    }
                    else
                    {
                        // Conversion runs while the document is being built, so an exception from
                        // any value leaves the method and no partial document is returned.
                        patchDocument.Add(new JsonPatchOperation { Operation = Operation.Add, Path = $"/fields/{pair.Key}", Value = GetPatchOperationValue(field, pair.Value) });
                    }
                }
            }

            return patchDocument;
        }

        /// <summary>
        /// Uses the same key matching as CreateForNewWorkItem, but empty inputs clear fields
        /// instead of being skipped. UpdateWorkItemCommandProcessor builds this document once and
        /// sends it to every listed id.
        /// </summary>
        public JsonPatchDocument CreateForUpdateWorkItem(Dictionary<string, WorkItemField> fields, Hashtable values)
        {
            var patchDocument = new JsonPatchDocument();

            foreach (var pair in values.Cast<DictionaryEntry>().ToDictionary(kvp => (string)kvp.Key, kvp => kvp.Value))
            {
                WorkItemField field;
                if (fields.TryGetValue(pair.Key, out field))
                {
                    // Add is the default because, under JSON Patch, an add on a member that
                    // already exists replaces it, so this also overwrites fields that already hold
                    // a value.
                    var operation = Operation.Add;

                    // On update, null or DBNull means clear the field. It becomes a Remove
                    // operation on the same /fields path, which carries no value.
                    if ((pair.Value == null) || (pair.Value.IsType(typeof(DBNull))))
                    {
                        operation = Operation.Remove;
                    }

                    // Only Add and Remove can be chosen above, so these two cases cover every
                    // path.
                    switch (operation)
                    {
                        case Operation.Add:
                            patchDocument.Add(new JsonPatchOperation { Operation = Operation.Add, Path = $"/fields/{pair.Key}", Value = GetPatchOperationValue(field, pair.Value) });
                            break;
                        case Operation.Remove:
                            patchDocument.Add(new JsonPatchOperation { Operation = Operation.Remove, Path = $"/fields/{pair.Key}" });
                            break;
                    }

                }
            }

            return patchDocument;
        }

        /// <summary>
        /// Chooses the CLR target type from the field's FieldType, and the returned object carries
        /// that type: bool, DateTime in UTC, int, double, Guid or string.
        /// </summary>
        private object GetPatchOperationValue(WorkItemField field, object value)
        {
            switch (field.Type)
            {
                case FieldType.Boolean:
                    return _valueConverter.Convert<bool>(value);

                case FieldType.DateTime:
                    // ConvertTimeToUtc treats a DateTime of Unspecified kind as local time and
                    // leaves Utc values unchanged. A 10:00 local value at UTC+2 is therefore sent
                    // as 08:00Z.
                    return TimeZoneInfo.ConvertTimeToUtc(_valueConverter.Convert<DateTime>(value));

                case FieldType.Integer:
                // Picklist integer fields are converted exactly like plain integer fields, and
                // picklist doubles like plain doubles below.
                case FieldType.PicklistInteger:
                    return _valueConverter.Convert<int>(value);

                case FieldType.Double:
                case FieldType.PicklistDouble:
                    return _valueConverter.Convert<double>(value);

                case FieldType.Guid:
                    return _valueConverter.Convert<Guid>(value);

                case FieldType.String:
                // Unknown field types fall through to string conversion, so the value is sent as
                // text.
                default:
                    return _valueConverter.Convert<string>(value);
            }
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Domain
{
    /// <summary>
    /// A flat description of one AttachedFile relation.
    /// GetAttachmentInfoCommandProcessor.CreateAttachmentInfo fills it, and IsMatch filters it by
    /// property name through reflection.
    /// </summary>
    [Serializable]
    public class AttachmentInfo
    {
        /// <summary>
        /// Parsed from the last '/'-separated segment of the relation URL.
        /// </summary>
        public Guid AttachmentId { get; set; }

        /// <summary>
        /// Copied from the work item id the processor was asked for, not read from the relation.
        /// </summary>
        public int WorkItemId { get; set; }

        /// <summary>
        /// Read from the relation attribute resourceCreatedDate; a missing attribute reaches the
        /// converter as null.
        /// </summary>
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Read from the relation attribute resourceModifiedDate.
        /// </summary>
        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Read from the relation attribute resourceSize.
        /// </summary>
        public long ContentLength { get; set; }

        /// <summary>
        /// Read from the relation attribute comment.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Read from the relation attribute name.
        /// </summary>
        public string Name { get; set; }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Domain
{
    /// <summary>
    /// Raw connection settings that CommandProcessorBase.CreateDevOpsClient reads on every client
    /// creation. The two type strings must match its case-sensitive switch values exactly.
    /// </summary>
    [Serializable]
    public class ConnectionProperties
    {
        /// <summary>
        /// Accepted values: Windows, Basic or Personal Access Token.
        /// </summary>
        public string AuthenticationType { get; set; }
        /// <summary>
        /// Accepted values: DevOps, DevOps Server or TFS.
        /// </summary>
        public string WebServiceType { get; set; }
        /// <summary>
        /// With the DevOps service type, a value ending in TFS in any letter case is rejected.
        /// </summary>
        public string WebServiceUrl { get; set; }
        /// <summary>
        /// UserName and Password are used only for Windows and Basic authentication.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Used only for Personal Access Token authentication, where it is sent in the password
        /// position.
        /// </summary>
        public string PersonalAccessToken { get; set; }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Domain
{
    /// <summary>
    /// Extension helpers that recognise attachment relations. RemoveAttachmentCommandProcessor uses
    /// FindAttachment, and GetAttachmentInfoCommandProcessor uses TryParseAttachmentIdFromUrl
    /// directly.
    /// </summary>
    public static class WorkItemEx
    {
        /// <summary>
        /// Callers fetch the item with WorkItemExpand.Relations so that its relation list is
        /// filled; the first matching relation in list order is returned.
        /// </summary>
        public static WorkItemRelation FindAttachment(this WorkItem workItem, Guid attachmentId)
        {
            if (workItem == null)
                throw new ArgumentNullException(nameof(workItem));

            if (workItem.Relations == null)
                return null;

            // Match only relations of type "AttachedFile" (case-insensitive) whose URL ends in the
            // requested id. Returns null when the item has no relations or none match.
            return workItem.Relations.FirstOrDefault(x => x.Rel.Equals("AttachedFile", StringComparison.OrdinalIgnoreCase)
                                                       && x.Url.TryParseAttachmentIdFromUrl(out var id)
                                                       && attachmentId == id);
        }

        /// <summary>
        /// The URL is split on every '/' and only the last piece is parsed, so a URL with no '/' is
        /// parsed whole. On failure, result is Guid.Empty and false is returned.
        /// </summary>
        public static bool TryParseAttachmentIdFromUrl(this string url, out Guid result)
        {
            // The attachment id is taken as the last '/'-separated segment of the URL. A URL with
            // a trailing slash leaves an empty last segment, so parsing fails and the relation is
            // skipped.
            var splitParts = url.Split('/');
            return Guid.TryParse(splitParts[splitParts.Length - 1], out result);
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Domain
{
    /// <summary>
    /// Builds a WIQL query string from PowerShell filter objects, formatting each value according
    /// to the type of the field it names.
    /// </summary>
    public class QueryBuilder
    {
        /// <summary>
        /// Static, so one converter is shared by every Build call.
        /// </summary>
        private static readonly ValueConverter ValueConverter = new ValueConverter();

        /// <summary>
        /// Filters are always joined with AND, in array order. An empty filter array yields "Select
        /// * From WorkItems" with no Where clause.
        /// </summary>
        public static string Build(PSObject[] filters, Dictionary<string, WorkItemField> fields)
        {
            var queryStringBuilder = new StringBuilder();
            // A new parser is created on each call, and each filter PSObject becomes a
            // FilterDescriptor with Name, Operator and Value.
            var filterDescriptorParser = new FilterDescriptorParser();

            queryStringBuilder.Append("Select * From WorkItems");
            var whereClauseAdded = false;
            var andAdded = false;

            // Example: with System.State as a String field and System.Id as an Integer field,
            // filters State Equal Active and Id GreaterThan 5 give Select * From WorkItems Where
            // [System.State] = 'Active' AND [System.Id] > 5.
            foreach (var filter in filters)
            {
                var criteria = filterDescriptorParser.ParseFilter(filter);
                // Where is emitted once, before the first criterion. andAdded places AND only
                // between criteria, never before the first one.
                if (!whereClauseAdded)
                {
                    queryStringBuilder.Append(" Where");
                    whereClauseAdded = true;
                }

                if (andAdded)
                {
                    queryStringBuilder.Append(" AND");
                }

                // Any ']' is removed from the field name so it cannot close the bracketed
                // reference early. A null name gives "[]".
                queryStringBuilder.Append($" [{criteria.Name?.Replace("]", string.Empty)}]");
                // BuildOperator returns its own leading and trailing spaces, so no separator is
                // added here.
                queryStringBuilder.Append(BuildOperator(criteria));
                // The field lookup uses the raw criteria.Name, not the name with ']' removed that
                // was written above.
                queryStringBuilder.Append(BuildValue(fields, criteria.Name, criteria.Value));
                andAdded = true;
            }

            return queryStringBuilder.ToString();
        }

        /// <summary>
        /// Returns the WIQL comparison text for one filter, with a space on each side so it sits
        /// between the bracketed name and the value.
        /// </summary>
        private static string BuildOperator(FilterDescriptor criteria)
        {
            var stringBuilder = new StringBuilder();
            // After and GreaterThan share '>', and Before and LessThan share '<'. This lets date
            // and numeric filters use the same comparison.
            switch (criteria.Operator)
            {
                case FilterOperator.Contains:
                    stringBuilder.Append(" Contains ");
                    break;
                case FilterOperator.NotContains:
                    stringBuilder.Append(" NOT CONTAINS ");
                    break;
                case FilterOperator.Equal:
                    stringBuilder.Append(" = ");
                    break;
                case FilterOperator.GreaterThan:
                case FilterOperator.After:
                    stringBuilder.Append(" > ");
                    break;
                case FilterOperator.GreaterThanOrEqual:
                    stringBuilder.Append(" >= ");
                    break;
                case FilterOperator.Before:
                case FilterOperator.LessThan:
                    stringBuilder.Append(" < ");
                    break;
                case FilterOperator.LessThanOrEqual:
                    stringBuilder.Append(" <= ");
                    break;
                case FilterOperator.NotEqual:
                    stringBuilder.Append(" <> ");
                    break;
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the literal exactly as it is written into WIQL. Boolean, Integer and Double
        /// values are unquoted, while DateTime, Guid and string values are wrapped in single
        /// quotes.
        /// </summary>
        private static string BuildValue(Dictionary<string, WorkItemField> fields, string fieldName, object fieldValue)
        {
            WorkItemField field;
            // The value is formatted according to the field's type. Names with no field definition
            // fall back to a quoted string further down.
            if (fields.TryGetValue(fieldName, out field))
            {
                switch (field.Type)
                {
                    case FieldType.Boolean:
                        // bool.ToString writes True or False.
                        return ValueConverter.Convert<bool>(fieldValue).ToString();
                    case FieldType.DateTime:
                        // A null or empty string for a date, integer or double field becomes '' so
                        // the filter can test for an empty value.
                        if (fieldValue == null)
                        {
                            return "''";
                        }
                        if (fieldValue.IsType(typeof(string)) && string.IsNullOrEmpty((string)fieldValue))
                        {
                            return "''";
                        }
                        // The date is converted to UTC and written in round-trip "o" format inside
                        // quotes, for example '2020-01-02T08:00:00.0000000Z'.
                        return $"'{TimeZoneInfo.ConvertTimeToUtc(ValueConverter.Convert<DateTime>(fieldValue)):o}'";
                    case FieldType.Integer:
                        if (fieldValue == null)
                        {
                            return "''";
                        }
                        if (fieldValue.IsType(typeof(string)) && string.IsNullOrEmpty((string)fieldValue))
                        {
                            return "''";
                        }
                        // Invariant culture keeps the digits independent of the current culture's
                        // settings.
                        return ValueConverter.Convert<int>(fieldValue).ToString(CultureInfo.InvariantCulture);
                    case FieldType.Double:
                        if (fieldValue == null)
                        {
                            return "''";
                        }
                        if (fieldValue.IsType(typeof(string)) && string.IsNullOrEmpty((string)fieldValue))
                        {
                            return "''";
                        }
                        // The double is converted through decimal before formatting.
                        return ValueConverter.Convert<decimal>(fieldValue).ToString(CultureInfo.InvariantCulture);
                    case FieldType.Guid:
                        // Guid.ToString uses the default hyphenated 36-character form inside the
                        // quotes.
                        return $"'{ValueConverter.Convert<Guid>(fieldValue)}'";
                    default:
                        var text = ValueConverter.Convert<string>(fieldValue);
                        // Single quotes are doubled so the value stays one quoted literal: O'Brien
                        // becomes 'O''Brien'. A null result gives ''.
                        text = text?.Replace("'", "''");
                        return "'" + text + "'";
                }
            }

            // Uses the same quoting as the string case, so it's becomes 'it''s', and a null
            // conversion result gives ''.
            var stringValue = ValueConverter.Convert<string>(fieldValue);
            stringValue = stringValue?.Replace("'", "''");
            return "'" + stringValue + "'";
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Commands
{
    /// <summary>
    /// Deletes each listed work item. It creates the client itself rather than going through
    /// Execute, but maps errors with the same three catch blocks.
    /// </summary>
    [Serializable]
    public sealed class DeleteWorkItemCommandProcessor : CommandProcessorBase
    {
        private string _collection;
        /// <summary>
        /// Ids to delete, processed in array order.
        /// </summary>
        private int[] _workItemId;

        /// <summary>
        /// Each With… method returns this so that setup can be chained before Process, for example
        /// WithConnectionProperties(p).WithCollection(c).WithWorkItemId(ids).Process().
        /// </summary>
        public DeleteWorkItemCommandProcessor WithConnectionProperties(ConnectionProperties connectionProperties)
        {
            ConnectionProperties = connectionProperties;
            return this;
        }

        public DeleteWorkItemCommandProcessor WithCollection(string collectionName)
        {
            _collection = collectionName;
            return this;
        }

        public DeleteWorkItemCommandProcessor WithWorkItemId(int[] workItemId)
        {
            _workItemId = workItemId;
            return this;
        }

        public void Process()
        {
            try
            {
                var devOpsClient = CreateDevOpsClient();

                // Items are deleted one at a time. The first failure stops the loop, and items
                // already deleted stay deleted.
                foreach (var workItemId in _workItemId)
                {
                    devOpsClient.DeleteWorkItem(_collection, workItemId, false);
                }
            }
            catch (AggregateException ae)
            {
                // Each inner exception contributes its whole InnerException chain through
                // GetErrorMessage, and all the messages are joined with ';' into one
                // DevOpsClientException.
                var errors = new List<string>();
                foreach (var ex in ae.InnerExceptions)
                {
                    errors.AddRange(GetErrorMessage(ex));
                }

                throw new DevOpsClientException("An error has occured. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + string.Join(";", errors) + "'");

            }
            catch (Microsoft.VisualStudio.Services.WebApi.VssServiceResponseException vse)
            {
                // This catch comes before the general Exception catch, so server responses get the
                // server-error wording.
                throw new DevOpsClientException("A server error has occurred. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + vse.Message + "'.");
            }
            catch (Exception e)
            {
                // Any other failure is rewrapped with only its top-level message. This includes
                // the RuntimeException that CreateDevOpsClient throws for a bad service or
                // authentication type.
                throw new DevOpsClientException("An error has occured. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + e.Message + "'.");
            }
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Commands
{
    /// <summary>
    /// Downloads the bytes of one attachment by its id; no work item id is needed.
    /// </summary>
    [Serializable]
    public sealed class GetAttachmentContentCommandProcessor :CommandProcessorBase
    {
        private string _collection;
        /// <summary>
        /// Stays Guid.Empty until WithAttachmentId is called.
        /// </summary>
        private Guid _attachmentId;

        public GetAttachmentContentCommandProcessor WithConnectionProperties(ConnectionProperties connectionProperties)
        {
            ConnectionProperties = connectionProperties;
            return this;
        }

        public GetAttachmentContentCommandProcessor WithCollection(string collectionName)
        {
            _collection = collectionName;
            return this;
        }

        public GetAttachmentContentCommandProcessor WithAttachmentId(Guid attachmentId)
        {
            _attachmentId = attachmentId;
            return this;
        }

        public byte[] Process()
        {
            try
            {
                // A fresh client is built for each call from the current ConnectionProperties.
                return CreateDevOpsClient().GetAttachment(_collection, _attachmentId);
            }
            catch (AggregateException ae)
            {
                var errors = new List<string>();
                foreach (var ex in ae.InnerExceptions)
                {
                    errors.AddRange(GetErrorMessage(ex));
                }

                throw new DevOpsClientException("An error has occured. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + string.Join(";", errors) + "'");

            }
            catch (Microsoft.VisualStudio.Services.WebApi.VssServiceResponseException vse)
            {
                throw new DevOpsClientException("A server error has occurred. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + vse.Message + "'.");
            }
            catch (Exception e)
            {
                throw new DevOpsClientException("An error has occured. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + e.Message + "'.");
            }
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Commands
{
    /// <summary>
    /// Creates a work item of the given type in a project from a Hashtable of field values and
    /// returns the nullable id given back by CreateWorkItem.
    /// </summary>
    [Serializable]
    public sealed class NewWorkItemCommandProcessor : CommandProcessorBase
    {
        private string _collection;
        private string _project;
        private string _workItemType;
        /// <summary>
        /// Keys are field reference names, and the values are raw inputs that the patch builder
        /// converts per field type.
        /// </summary>
        private Hashtable _values;

        public NewWorkItemCommandProcessor WithConnectionProperties(ConnectionProperties connectionProperties)
        {
            ConnectionProperties = connectionProperties;
            return this;
        }

        public NewWorkItemCommandProcessor WithCollection(string collectionName)
        {
            _collection = collectionName;
            return this;
        }

        public NewWorkItemCommandProcessor WithProject(string projectName)
        {
            _project = projectName;
            return this;
        }

        public NewWorkItemCommandProcessor WithWorkItemType(string workItemType)
        {
            _workItemType = workItemType;
            return this;
        }

        public NewWorkItemCommandProcessor WithValues(Hashtable values)
        {
            _values = values;
            return this;
        }

        public int? Process()
        {
            return Execute(devOpsClient =>
            {
                // All field definitions of the collection are fetched on every Process call and
                // keyed by ReferenceName; ToDictionary throws if two definitions share a reference
                // name.
                var fields = devOpsClient.GetAllFields(_collection).ToDictionary(f => f.ReferenceName, f => f);
                // The builder drops unknown keys and empty values, so the new item receives only
                // recognised, non-empty fields.
                return devOpsClient.CreateWorkItem(_collection, _project, _workItemType, CreatePatchDocumentForNewWorkItem(fields, _values));
            });
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Commands
{
    /// <summary>
    /// Applies one set of field changes to each listed work item; null or DBNull values clear
    /// fields.
    /// </summary>
    [Serializable]
    public sealed class UpdateWorkItemCommandProcessor : CommandProcessorBase
    {
        private string _collection;
        private int[] _workItemId;
        private Hashtable _values;

        public UpdateWorkItemCommandProcessor WithConnectionProperties(ConnectionProperties connectionProperties)
        {
            ConnectionProperties = connectionProperties;
            return this;
        }

        public UpdateWorkItemCommandProcessor WithCollection(string collectionName)
        {
            _collection = collectionName;
            return this;
        }

        public UpdateWorkItemCommandProcessor WithWorkItemId(int[] workItemId)
        {
            _workItemId = workItemId;
            return this;
        }

        public UpdateWorkItemCommandProcessor WithValues(Hashtable values)
        {
            _values = values;
            return this;
        }

        public void Process()
        {
            Execute(devOpsClient =>
            {
                var fields = devOpsClient.GetAllFields(_collection).ToDictionary(f => f.ReferenceName, f => f);
                // The document is built once, before any update is sent, so a conversion failure
                // stops the command before any item changes.
                var patchDocument = CreatePatchDocumentForUpdateWorkItem(fields, _values);

                // The same changes go to each item in turn; the first failure stops the loop.
                foreach (var workItemId in _workItemId)
                {
                    devOpsClient.UpdateWorkItem(_collection, workItemId, patchDocument);
                }
            });
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Commands
{
    /// <summary>
    /// Reads work items and turns each into a PSObject for the PowerShell pipeline.
    /// </summary>
    [Serializable]
    public sealed class GetWorkItemCommandProcessor : CommandProcessorBase
    {
        private string _collection;
        private int[] _workItemId;
        private string _query;
        private PSObject[] _filters;

        public GetWorkItemCommandProcessor WithConnectionProperties(ConnectionProperties connectionProperties)
        {
            ConnectionProperties = connectionProperties;
            return this;
        }

        public GetWorkItemCommandProcessor WithCollection(string collectionName)
        {
            _collection = collectionName;
            return this;
        }

        public GetWorkItemCommandProcessor WithWorkItemId(int[] workItemId)
        {
            _workItemId = workItemId;
            return this;
        }

        public GetWorkItemCommandProcessor WithQuery(string query)
        {
            _query = query;
            return this;
        }

        public GetWorkItemCommandProcessor WithFilters(PSObject[] filters)
        {
            _filters = filters;
            return this;
        }

        /// <summary>
        /// Reads by ids when they are given, else by the filters (an empty array reads every work
        /// item), else by the WIQL query. Each work item becomes one object whose properties are
        /// its fields' reference names.
        /// </summary>
        public List<PSObject> Process()
        {
            return Execute(devOpsClient =>
            {
                List<WorkItem> workItems;
                // A non-null id array takes priority even when it is empty, and an empty array
                // gives an empty result.
                if (_workItemId != null)
                {
                    // Makes one request per id, in array order, with nothing expanded, so
                    // relations are not loaded.
                    workItems = _workItemId.Select(id => devOpsClient.GetWorkItem(_collection, id, WorkItemExpand.None)).ToList();
                }
                else if (_filters != null)
                {
                    // Field definitions are needed only on this path, to type the filter values in
                    // QueryBuilder.
                    var fields = devOpsClient.GetAllFields(_collection).ToDictionary(f => f.ReferenceName, f => f);
                    workItems = devOpsClient.GetWorkItems(_collection, QueryBuilder.Build(_filters, fields));
                }
                else
                {
                    // Used only when neither ids nor filters were set.
                    workItems = devOpsClient.GetWorkItems(_collection, _query);
                }

                return workItems.Select(workItem =>
                {
                    var result = new PSObject();
                    // Only the fields returned with each item become properties, so objects in the
                    // same result can have different property sets.
                    foreach (var field in workItem.Fields)
                    {
                        result.Properties.Add(new PSNoteProperty(field.Key, field.Value));
                    }

                    return result;
                }).ToList();
            });
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Commands
{
    /// <summary>
    /// Uploads content as a named file, links it to a work item and returns the attachment id from
    /// the client.
    /// </summary>
    [Serializable]
    public sealed class AddAttachmentContentCommandProcessor : CommandProcessorBase
    {
        private string _collection;
        private int _workItemId;
        private string _fileName;
        /// <summary>
        /// Holds the whole file content in memory.
        /// </summary>
        private byte[] _content;
        private string _comment;

        public AddAttachmentContentCommandProcessor WithConnectionProperties(ConnectionProperties connectionProperties)
        {
            ConnectionProperties = connectionProperties;
            return this;
        }

        public AddAttachmentContentCommandProcessor WithCollection(string collectionName)
        {
            _collection = collectionName;
            return this;
        }

        public AddAttachmentContentCommandProcessor WithWorkItemId(int workItemId)
        {
            _workItemId = workItemId;
            return this;
        }

        public AddAttachmentContentCommandProcessor WithFileName(string fileName)
        {
            _fileName = fileName;
            return this;
        }

        public AddAttachmentContentCommandProcessor WithContent(byte[] content)
        {
            _content = content;
            return this;
        }

        public AddAttachmentContentCommandProcessor WithComment(string comment)
        {
            _comment = comment;
            return this;
        }

        public Guid Process()
        {
            return Execute(devOpsClient => devOpsClient.AddAttachment(_collection, _workItemId, _fileName, _content, _comment));
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Commands
{
    [Serializable]
    public sealed class GetAttachmentInfoCommandProcessor : CommandProcessorBase
    {
        /// <summary>
        /// Used both to read relation attributes in CreateAttachmentInfo and, through reflection,
        /// to convert filter values in IsMatch.
        /// </summary>
        private readonly ValueConverter _valueConverter = new ValueConverter();
        private string _collection;
        private int _workItemId;
        private PSObject[] _filters;

        public GetAttachmentInfoCommandProcessor WithConnectionProperties(ConnectionProperties connectionProperties)
        {
            ConnectionProperties = connectionProperties;
            return this;
        }

        public GetAttachmentInfoCommandProcessor WithCollection(string collectionName)
        {
            _collection = collectionName;
            return this;
        }

        public GetAttachmentInfoCommandProcessor WithWorkItemId(int workItemId)
        {
            _workItemId = workItemId;
            return this;
        }

        public GetAttachmentInfoCommandProcessor WithFilters(PSObject[] filters)
        {
            _filters = filters;
            return this;
        }

        /// <summary>
        /// Lists the work item's AttachedFile relations, kept where every filter holds.
        /// </summary>
        public List<AttachmentInfo> Process()
        {
            return Execute(devOpsClient =>
            {
                var filterDescriptorParser = new FilterDescriptorParser();
                // Filters are parsed and materialised with ToList before the work item is
                // requested, so a filter that fails to parse stops the command before that
                // request.
                var filters = _filters.Select(filterDescriptorParser.ParseFilter).ToList();
                // Relations must be expanded here, or the attachment links would not be on the
                // returned item.
                var workItem = devOpsClient.GetWorkItem(_collection, _workItemId, WorkItemExpand.Relations);

                // Relations whose URL does not end in a GUID are dropped before
                // CreateAttachmentInfo, so that method can ignore its own parse result.
                return (workItem.Relations ?? new List<WorkItemRelation>())
                    .Where(x => x.Rel.Equals("AttachedFile", StringComparison.OrdinalIgnoreCase) && x.Url.TryParseAttachmentIdFromUrl(out _))
                    .Select(CreateAttachmentInfo)
                    .Where(info => filters.All(filter => IsMatch(info, filter)))
                    .ToList();
            });
        }

        /// <summary>
        /// The local Attribute function returns null when the attributes map is missing or lacks
        /// the key, and that null is passed to the converter.
        /// </summary>
        private AttachmentInfo CreateAttachmentInfo(WorkItemRelation relation)
        {
            relation.Url.TryParseAttachmentIdFromUrl(out var attachmentId);
            object Attribute(string name) => relation.Attributes != null && relation.Attributes.TryGetValue(name, out var value) ? value : null;

            return new AttachmentInfo
            {
                AttachmentId = attachmentId,
                WorkItemId = _workItemId,
                CreatedDate = _valueConverter.Convert<DateTime>(Attribute("resourceCreatedDate")),
                ModifiedDate = _valueConverter.Convert<DateTime>(Attribute("resourceModifiedDate")),
                ContentLength = _valueConverter.Convert<long>(Attribute("resourceSize")),
                Comment = _valueConverter.Convert<string>(Attribute("comment")),
                Name = _valueConverter.Convert<string>(Attribute("name"))
            };
        }

        /// <summary>
        /// The filter's name matches an AttachmentInfo property regardless of case, and its value is
        /// converted to that property's type before the operator compares the two.
        /// </summary>
        private bool IsMatch(AttachmentInfo info, FilterDescriptor filter)
        {
            // Example: a filter named contentlength finds ContentLength. An unknown name throws,
            // and Execute rewraps that error into a DevOpsClientException that carries this text.
            var property = typeof(AttachmentInfo).GetProperty(filter.Name ?? string.Empty, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)
                           ?? throw new DevOpsClientException($"The filter '{filter.Name}' does not name an attachment property.");
            var actual = property.GetValue(info);
            // Convert is generic, so the property type, known only at run time, is applied through
            // MakeGenericMethod: for ContentLength the filter value "1000" goes through
            // Convert<long>.
            var expected = typeof(ValueConverter).GetMethod(nameof(ValueConverter.Convert)).MakeGenericMethod(property.PropertyType).Invoke(_valueConverter, new[] { filter.Value });
            if (expected is DateTime date)
            {
                expected = TimeZoneInfo.ConvertTimeToUtc(date);
            }

            // String properties compare without regard to case, and other types use
            // Comparer.Default. For example, ContentLength 2048 against an expected 1000 compares
            // positive, so GreaterThan matches.
            var comparison = actual is string text
                ? string.Compare(text, (string)expected, StringComparison.OrdinalIgnoreCase)
                : Comparer.Default.Compare(actual, expected);
            // Contains compares the string forms of both sides for any property type, and a null
            // side counts as empty. A Name filter "rep" matches report.pdf, and an empty expected
            // value matches every attachment.
            var contains = (actual?.ToString() ?? string.Empty).IndexOf(expected?.ToString() ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;

            switch (filter.Operator)
            {
                case FilterOperator.Contains:
                    return contains;
                case FilterOperator.NotContains:
                    return !contains;
                case FilterOperator.Equal:
                    return comparison == 0;
                case FilterOperator.NotEqual:
                    return comparison != 0;
                case FilterOperator.GreaterThan:
                case FilterOperator.After:
                    return comparison > 0;
                case FilterOperator.GreaterThanOrEqual:
                    return comparison >= 0;
                case FilterOperator.LessThan:
                case FilterOperator.Before:
                    return comparison < 0;
                case FilterOperator.LessThanOrEqual:
                    return comparison <= 0;
                default:
                    // An operator outside this list rejects every attachment.
                    return false;
            }
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Commands
{
    /// <summary>
    /// Removes one attachment link from a work item by rewriting its relation list.
    /// </summary>
    [Serializable]
    public sealed class RemoveAttachmentCommandProcessor : CommandProcessorBase
    {
        private string _collection;
        private int _workItemId;
        private Guid _attachmentId;

        public RemoveAttachmentCommandProcessor WithConnectionProperties(ConnectionProperties connectionProperties)
        {
            ConnectionProperties = connectionProperties;
            return this;
        }

        public RemoveAttachmentCommandProcessor WithCollection(string collectionName)
        {
            _collection = collectionName;
            return this;
        }

        public RemoveAttachmentCommandProcessor WithWorkItemId(int workItemId)
        {
            _workItemId = workItemId;
            return this;
        }

        public RemoveAttachmentCommandProcessor WithAttachmentId(Guid attachmentId)
        {
            _attachmentId = attachmentId;
            return this;
        }

        /// <summary>
        /// Unlinks the attachment by the index of its relation; the uploaded content stays on the
        /// server.
        /// </summary>
        public void Process()
        {
            Execute(devOpsClient =>
            {
                var workItem = devOpsClient.GetWorkItem(_collection, _workItemId, WorkItemExpand.Relations);
                // Throws when no AttachedFile relation carries this id, and Execute rewraps the
                // message.
                var relation = workItem.FindAttachment(_attachmentId)
                               ?? throw new DevOpsClientException($"The work item {_workItemId} has no attachment {_attachmentId}.");
                // The patch removes by position, and IndexOf gives the zero-based index in the
                // list just fetched: the third relation is removed through /relations/2.
                var patchDocument = new JsonPatchDocument
                {
                    new JsonPatchOperation { Operation = Operation.Remove, Path = $"/relations/{workItem.Relations.IndexOf(relation)}" }
                };

                // The index is computed from the fetch made just above, and the patch is sent in
                // the same call.
                devOpsClient.UpdateWorkItem(_collection, _workItemId, patchDocument);
            });
        }
    }
}
namespace Evmeto.Azure.DevOps.Commands.Commands
{
    /// <summary>
    /// Shared base for all processors: it holds the connection settings, builds the client, wraps
    /// failures and hands patch building to WorkItemPatchDocumentBuilder. Deriving from
    /// MarshalByRefObject lets an instance created in another AppDomain be called through a proxy.
    /// </summary>
    [Serializable]
    public abstract class CommandProcessorBase : MarshalByRefObject
    {
        private readonly ValueConverter _valueConverter = new ValueConverter();
        /// <summary>
        /// Each processor instance has its own builder.
        /// </summary>
        private readonly WorkItemPatchDocumentBuilder _patchBuilder = new WorkItemPatchDocumentBuilder();

        public AppDomain AppDomain { get; set; }

        /// <summary>
        /// Must be set before Process, because CreateDevOpsClient reads it each time a client is
        /// created.
        /// </summary>
        public ConnectionProperties ConnectionProperties { get; set; }

        /// <summary>
        /// Throws RuntimeException when the service type or authentication type is not one of the
        /// exact, case-sensitive strings listed in the error messages.
        /// </summary>
        protected IDevOpsClient CreateDevOpsClient()
        {
            // Starts as DevOps and keeps that value when the service type string is DevOps.
            var webServiceType = WebServiceType.DevOps;
            switch (ConnectionProperties.WebServiceType)
            {
                case "DevOps":
                    // Under "DevOps", a URL ending in TFS in any letter case is rejected. This
                    // stops a TFS server from being addressed with the DevOps service type.
                    if (ConnectionProperties.WebServiceUrl.ToUpper().EndsWith("TFS"))
                    {
                        throw new RuntimeException("Invalid Web Service Type. The specified URL is for TFS. Please specify TFS for Web Service Type.");
                    }
                    break;
                case "TFS":
                    webServiceType = WebServiceType.Tfs;
                    break;
                case "DevOps Server":
                    webServiceType = WebServiceType.DevOpsServer;
                    break;
                default:
                    throw new RuntimeException("Invalid Web Service Type. Valid options are DevOps, DevOps Server or TFS.");
            }

            // The authentication type is checked only after the service type, so an invalid
            // service type is reported first.
            switch (ConnectionProperties.AuthenticationType)
            {
                case "Windows":
                    // Windows and Basic both pass UserName and Password; only the authentication
                    // enum differs between them.
                    return new DevOpsClient(ConnectionProperties.WebServiceUrl, ConnectionProperties.UserName, ConnectionProperties.Password, webServiceType, WebAuthenticationType.Windows);
                case "Basic":
                    return new DevOpsClient(ConnectionProperties.WebServiceUrl, ConnectionProperties.UserName, ConnectionProperties.Password, webServiceType, WebAuthenticationType.Basic);
                case "Personal Access Token":
                    // Token sign-in passes an empty user name and sends the token in the password
                    // position. UserName and Password are ignored.
                    return new DevOpsClient(ConnectionProperties.WebServiceUrl, string.Empty, ConnectionProperties.PersonalAccessToken, webServiceType, WebAuthenticationType.PersonalAccessToken);
                default:
                    throw new RuntimeException("Invalid Authentication Type. Valid options are Windows, Basic or Personal Access Token.");
            }
        }

        /// <summary>
        /// Runs a call on a new client with the error handling of DeleteWorkItemCommandProcessor:
        /// every failure reaches the caller as a DevOpsClientException with the server's message.
        /// </summary>
        protected T Execute<T>(Func<IDevOpsClient, T> call)
        {
            try
            {
                // The client is created inside the try, so configuration errors from
                // CreateDevOpsClient are wrapped as well.
                return call(CreateDevOpsClient());
            }
            catch (AggregateException ae)
            {
                var errors = new List<string>();
                foreach (var ex in ae.InnerExceptions)
                {
                    errors.AddRange(GetErrorMessage(ex));
                }

                throw new DevOpsClientException("An error has occured. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + string.Join(";", errors) + "'");

            }
            catch (Microsoft.VisualStudio.Services.WebApi.VssServiceResponseException vse)
            {
                throw new DevOpsClientException("A server error has occurred. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + vse.Message + "'.");
            }
            catch (Exception e)
            {
                throw new DevOpsClientException("An error has occured. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + e.Message + "'.");
            }
        }

        /// <summary>
        /// Overload for calls with no result. It wraps the action in a Func that returns null, so
        /// the single error mapping in Execute&lt;T&gt; is reused.
        /// </summary>
        protected void Execute(Action<IDevOpsClient> call)
        {
            Execute<object>(devOpsClient =>
            {
                call(devOpsClient);
                return null;
            });
        }

        /// <summary>
        /// These two methods pass straight through to the instance's patch builder, which derived
        /// processors cannot reach directly.
        /// </summary>
        protected JsonPatchDocument CreatePatchDocumentForNewWorkItem(Dictionary<string, WorkItemField> fields, Hashtable values)
        {
            return _patchBuilder.CreateForNewWorkItem(fields, values);
        }

        protected JsonPatchDocument CreatePatchDocumentForUpdateWorkItem(Dictionary<string, WorkItemField> fields, Hashtable values)
        {
            return _patchBuilder.CreateForUpdateWorkItem(fields, values);
        }

        /// <summary>
        /// Flattens the exception and its InnerException chain, outermost message first. For
        /// example, A caused by B gives ["A", "B"].
        /// </summary>
        protected static List<string> GetErrorMessage(Exception e)
        {
            // The recursion ends at the innermost exception, so the list has one entry per
            // exception in the chain.
            var errorMessage = new List<string>() { e.Message };
            if (e.InnerException != null)
                errorMessage.AddRange(GetErrorMessage(e.InnerException));

            return errorMessage;
        }
    }
}
