// Stand-in for an Azure DevOps Services / Server instance: host, routes and the in-memory store.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DevOpsServer
{
    public static class DevOpsServerApp
    {
        public static void Main(string[] args)
        {
            Build(args, null).Run();
        }

        public static WebApplication Start(string url)
        {
            var app = Build(new string[0], url);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private static WebApplication Build(string[] args, string url)
        {
            var dir = Path.GetDirectoryName(typeof(DevOpsServerApp).Assembly.Location);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = dir });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url ?? builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
            var app = builder.Build();
            app.Run(new Server(Path.Combine(dir, "data.json")).Handle);
            return app;
        }
    }

    internal class ApiException : Exception
    {
        public ApiException(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }

#pragma warning disable CS0649 // The seed classes are filled from data.json by the deserializer.
    internal class Data
    {
        public List<User> Users;
        public List<Collection> Collections;
        public Dictionary<string, List<string>> OperationSets;
        public List<Field> Fields;
        public List<Instance> CommonFields;
        public List<WitType> Types;
    }

    internal class User
    {
        public string Name, Password, Token;
    }

    internal class Collection
    {
        public Guid Id;
        public string Name;
        public List<Project> Projects;
        public int NextId = 1;
        public Dictionary<int, Item> Items = new Dictionary<int, Item>();
        public Dictionary<Guid, Attachment> Attachments = new Dictionary<Guid, Attachment>();
    }

    internal class Project
    {
        public Guid Id;
        public string Name;
    }

    internal class Field
    {
        public string Name, ReferenceName, Type, Description, Operations;
        public bool ReadOnly;
    }

    // A field on a work item type; Name is only given for a field missing from the field list.
    internal class Instance
    {
        public string Ref, Name, Default;
        public bool Required;
        public List<string> Allowed;
    }

    internal class WitType
    {
        public string Name;
        public List<Instance> Fields;
    }

    internal class Item
    {
        public int Id;
        public WitType Type;
        public Dictionary<string, object> Fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public List<JsonObject> Relations = new List<JsonObject>();
    }

    internal class Attachment
    {
        public string Name;
        public byte[] Bytes;
        public DateTime Created;
    }

    // Writes a whole double as 3.0, so the client reads a double field back as a double.
    internal class WholeDoubleConverter : JsonConverter<double>
    {
        public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.GetDouble();
        }

        public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
        {
            writer.WriteRawValue(value.ToString(value == Math.Floor(value) && Math.Abs(value) < 1e15 ? "0.0" : "R", CultureInfo.InvariantCulture));
        }
    }

    internal class Server
    {
        private const StringComparison Ci = StringComparison.OrdinalIgnoreCase;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            IncludeFields = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            Converters = { new WholeDoubleConverter() }
        };

        private readonly Data _data;

        public Server(string dataPath)
        {
            _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataPath), Json);
            foreach (var type in _data.Types)
            {
                type.Fields.InsertRange(0, _data.CommonFields);
            }
        }

        public async Task Handle(HttpContext context)
        {
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            object result;
            var status = 200;
            try
            {
                lock (_data)
                {
                    result = Dispatch(context.Request, body.ToArray());
                }
            }
            catch (Exception e) when (e is ApiException || e is JsonException || e is InvalidOperationException || e is FormatException)
            {
                var api = e as ApiException ?? new ApiException(400, e.Message);
                status = api.Status;
                // Errors carry only a message here, while the service's error body also has
                // members such as typeKey, errorCode and eventId.
                result = new { message = api.Message };
                if (status == 401)
                {
                    context.Response.Headers["WWW-Authenticate"] = "Basic realm=\"DevOpsServer\"";
                }
            }

            context.Response.StatusCode = status;
            if (result is byte[] bytes)
            {
                context.Response.ContentType = "application/octet-stream";
                await context.Response.Body.WriteAsync(bytes);
            }
            else
            {
                await context.Response.WriteAsJsonAsync(result, Json);
            }
        }

        private object Dispatch(HttpRequest request, byte[] body)
        {
            var user = Authenticate(request.Headers.Authorization);
            var path = request.Path.Value;
            var at = path.IndexOf("/_apis/", Ci);
            if (at < 0)
            {
                throw new ApiException(404, $"The resource '{path}' does not exist.");
            }

            var segments = path.Substring(0, at).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var rest = path.Substring(at + 7).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var n = rest.Length;
            var area = n > 0 ? rest[0].ToLowerInvariant() : "";
            var resource = n > 1 ? rest[1].ToLowerInvariant() : "";
            var get = request.Method == "GET";
            var post = request.Method == "POST";
            var host = request.Scheme + "://" + request.Host;

            if (area == "projectcollections" && get)
            {
                if (n == 1)
                {
                    return List(_data.Collections.Select(c => new { id = c.Id, name = c.Name }));
                }

                var one = _data.Collections.FirstOrDefault(c => c.Id.ToString().Equals(rest[1], Ci))
                    ?? throw new ApiException(404, $"TF400898: The collection '{rest[1]}' does not exist.");
                return new { id = one.Id, name = one.Name };
            }

            // Project routes name the project last and the collection before it.
            var projectScoped = (resource == "workitemtypes") || (resource == "workitems" && n == 3 && rest[2].StartsWith("$"));
            // Only work item types and typed creation count as project-scoped. So a WIQL query
            // sent as collection/project/_apis/wit/wiql takes the project name as the collection
            // name and fails with 404 in this stub, while the service also answers WIQL at project
            // level.
            var index = segments.Length - (projectScoped ? 2 : 1);
            var name = index >= 0 ? segments[index] : "";
            var collection = _data.Collections.FirstOrDefault(c => c.Name.Equals(name, Ci))
                ?? throw new ApiException(404, $"TF400898: The collection '{name}' does not exist.");
            var baseUrl = Prefix(host, segments, index + 1);
            var project = projectScoped ? FindProject(collection, segments[index + 1]) : null;

            if (area == "projects" && get && n <= 2)
            {
                return n == 1 ? List(collection.Projects.Select(ProjectJson)) : ProjectJson(FindProject(collection, rest[1]));
            }

            if (area == "wit" && resource == "workitemtypes" && get)
            {
                if (n == 2)
                {
                    return List(_data.Types.Select(TypeJson));
                }

                var type = FindType(rest[2]);
                if (n == 3)
                {
                    return TypeJson(type);
                }

                if (n == 4 && rest[3].Equals("fields", Ci))
                {
                    var expand = ((string)request.Query["$expand"] ?? "").Equals("allowedValues", Ci);
                    return List(type.Fields.Select(i => InstanceJson(i, expand)));
                }
            }

            if (area == "wit" && resource == "fields" && get && n <= 3)
            {
                return n == 2 ? List(_data.Fields.Select(FieldJson)) : FieldJson(RequireField(rest[2], 404));
            }

            if (area == "wit" && resource == "wiql" && post && n == 2)
            {
                return Query(collection, (string)JsonNode.Parse(body)?["query"] ?? "");
            }

            if (area == "wit" && resource == "workitems" && projectScoped && post)
            {
                return ItemJson(Create(collection, project, rest[2].Substring(1), JsonNode.Parse(body), user), null, true);
            }

            if (area == "wit" && resource == "workitems" && n == 3)
            {
                var id = int.TryParse(rest[2], out var number) ? number : throw new ApiException(400, $"The work item id '{rest[2]}' is not a number.");
                var item = FindItem(collection, id);
                switch (request.Method)
                {
                    case "GET":
                        return ItemJson(item, null, string.Equals(request.Query["$expand"], "relations", Ci));
                    case "PATCH":
                        return ItemJson(Update(collection, item, JsonNode.Parse(body), user), null, true);
                    case "DELETE":
                        collection.Items.Remove(id);
                        // The item is dropped from the store at once and the answer is JSON null,
                        // whereas the service moves a deleted work item to the recycle bin and
                        // answers with a description of the deletion.
                        return null;
                }
            }

            if (area == "wit" && resource == "workitemsbatch" && post && n == 2)
            {
                var batch = JsonNode.Parse(body);
                var only = (batch?["fields"] as JsonArray)?.Select(f => RequireField((string)f, 400).ReferenceName).ToList();
                var ids = (batch?["ids"] as JsonArray) ?? throw new ApiException(400, "The request must list the ids of the work items.");
                return List(ids.Select(i => ItemJson(FindItem(collection, (int)i), only, false)).ToList());
            }

            if (area == "wit" && resource == "attachments" && post && n == 2)
            {
                var fileName = (string)request.Query["fileName"];
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new ApiException(400, "The fileName parameter is required.");
                }

                var id = Guid.NewGuid();
                collection.Attachments[id] = new Attachment { Name = fileName, Bytes = body, Created = DateTime.UtcNow };
                return new { id, url = baseUrl + "/_apis/wit/attachments/" + id };
            }

            if (area == "wit" && resource == "attachments" && get && n == 3)
            {
                return Guid.TryParse(rest[2], out var id) && collection.Attachments.TryGetValue(id, out var file) ? file.Bytes
                    : throw new ApiException(404, $"TF401001: The attachment '{rest[2]}' does not exist.");
            }

            throw new ApiException(404, $"No route answers {request.Method} {path}.");
        }

        private string Authenticate(string header)
        {
            var user = "";
            string password = null;
            if (header != null && header.StartsWith("Basic ", Ci))
            {
                try
                {
                    var text = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                    var colon = text.IndexOf(':');
                    if (colon >= 0)
                    {
                        user = text.Substring(0, colon);
                        password = text.Substring(colon + 1);
                    }
                }
                catch (FormatException)
                {
                }
            }

            var known = _data.Users.FirstOrDefault(u => u.Name.Equals(user, Ci) && u.Password == password);
            if (known != null)
            {
                return known.Name;
            }

            // A token signs in as the user that owns it, whatever user name comes with it.
            var owner = _data.Users.FirstOrDefault(u => password != null && u.Token == password);
            if (owner != null)
            {
                return owner.Name;
            }

            throw new ApiException(401, $"TF400813: The user '{user}' is not authorized to access this resource.");
        }

        private static string Prefix(string host, string[] segments, int count)
        {
            return host + string.Concat(segments.Take(count).Select(s => "/" + Uri.EscapeDataString(s)));
        }

        private static object List(IEnumerable<object> items)
        {
            // List bodies carry only value here; the service's list responses also carry a count.
            return new { value = items.ToList() };
        }

        private static Project FindProject(Collection collection, string name)
        {
            return collection.Projects.FirstOrDefault(p => p.Name.Equals(name, Ci) || p.Id.ToString().Equals(name, Ci))
                ?? throw new ApiException(404, $"TF200016: The following project does not exist: {name}. Verify that the name of the project is correct and that the project exists on the specified Azure DevOps Server.");
        }

        private static object ProjectJson(Project p)
        {
            return new { id = p.Id, name = p.Name };
        }

        private WitType FindType(string name)
        {
            return _data.Types.FirstOrDefault(t => t.Name.Equals(name, Ci))
                ?? throw new ApiException(404, $"VS402323: Work item type {name} does not exist.");
        }

        private static object TypeJson(WitType t)
        {
            return new { name = t.Name, fields = t.Fields.Select(i => new { referenceName = i.Ref }).ToList() };
        }

        private string InstanceName(Instance i)
        {
            return i.Name ?? FindField(i.Ref)?.Name ?? i.Ref;
        }

        private object InstanceJson(Instance i, bool allowedValues)
        {
            var json = new Dictionary<string, object>
            {
                ["referenceName"] = i.Ref, ["name"] = InstanceName(i), ["alwaysRequired"] = i.Required, ["defaultValue"] = i.Default
            };
            if (allowedValues)
            {
                json["allowedValues"] = i.Allowed ?? new List<string>();
            }

            return json;
        }

        public Field FindField(string name)
        {
            return _data.Fields.FirstOrDefault(f => f.ReferenceName.Equals(name, Ci));
        }

        private Field RequireField(string name, int status)
        {
            return FindField(name) ?? throw new ApiException(status, $"TF51535: Cannot find field {name}.");
        }

        private object FieldJson(Field f)
        {
            var operations = _data.OperationSets[f.Operations].Select(o => new { referenceName = "SupportedOperations." + o });
            return new { name = f.Name, referenceName = f.ReferenceName, type = f.Type, readOnly = f.ReadOnly, description = f.Description, supportedOperations = operations.ToList() };
        }

        private static Item FindItem(Collection collection, int id)
        {
            return collection.Items.TryGetValue(id, out var item) ? item
                : throw new ApiException(404, $"TF401232: Work item {id} does not exist, or you do not have permissions to read it.");
        }

        private static object ItemJson(Item item, List<string> only, bool relations)
        {
            var fields = new Dictionary<string, object>();
            foreach (var pair in item.Fields.Where(p => only == null || only.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
            {
                fields[pair.Key] = pair.Value is DateTime date ? FormatDate(date) : pair.Value;
            }

            // Items come back with id and fields only, plus relations when asked, without the rev,
            // url and _links members the service sends.
            var json = new Dictionary<string, object> { ["id"] = item.Id, ["fields"] = fields };
            if (relations && item.Relations.Count > 0)
            {
                json["relations"] = item.Relations.Select(r => r.DeepClone()).ToList();
            }

            return json;
        }

        private Item Create(Collection collection, Project project, string typeName, JsonNode patch, string user)
        {
            var type = FindType(typeName);
            var item = new Item { Type = type };
            Apply(collection, item, patch);
            var now = DateTime.UtcNow;
            item.Fields["System.Rev"] = 1L;
            item.Fields["System.CreatedDate"] = item.Fields["System.ChangedDate"] = now;
            // Identity fields hold the bare user name here, while the service returns them as
            // identity references with a display name and a unique name.
            item.Fields["System.CreatedBy"] = item.Fields["System.ChangedBy"] = user;
            item.Fields["System.TeamProject"] = project.Name;
            item.Fields["System.WorkItemType"] = type.Name;
            // Area and iteration paths are stored as given, with the project name as a fallback;
            // the service rejects a path that does not exist in the project.
            item.Fields.TryAdd("System.AreaPath", project.Name);
            item.Fields.TryAdd("System.IterationPath", project.Name);
            foreach (var instance in type.Fields.Where(i => i.Default != null && FindField(i.Ref) != null))
            {
                item.Fields.TryAdd(instance.Ref, Coerce(FindField(instance.Ref), instance.Default));
            }

            Validate(item);
            item.Id = collection.NextId++;
            item.Fields["System.Id"] = (long)item.Id;
            collection.Items[item.Id] = item;
            return item;
        }

        // Works on a copy, so a refused update leaves the stored item as it was.
        private Item Update(Collection collection, Item old, JsonNode patch, string user)
        {
            var item = new Item
            {
                Id = old.Id, Type = old.Type, Fields = new Dictionary<string, object>(old.Fields, StringComparer.OrdinalIgnoreCase),
                Relations = new List<JsonObject>(old.Relations)
            };
            Apply(collection, item, patch);
            item.Fields["System.Rev"] = (long)item.Fields["System.Rev"] + 1;
            item.Fields["System.ChangedDate"] = DateTime.UtcNow;
            item.Fields["System.ChangedBy"] = user;
            Validate(item);
            collection.Items[item.Id] = item;
            return item;
        }

        private void Apply(Collection collection, Item item, JsonNode patch)
        {
            var operations = patch as JsonArray ?? throw new ApiException(400, "The request body must be a JSON Patch array.");
            foreach (var operation in operations)
            {
                var op = ((string)operation?["op"] ?? "").ToLowerInvariant();
                var path = (string)operation?["path"] ?? "";
                var value = operation?["value"];
                if (path.StartsWith("/fields/", Ci))
                {
                    var name = path.Substring(8);
                    var field = FindField(name);
                    if (field == null || !item.Type.Fields.Any(i => i.Ref.Equals(field.ReferenceName, Ci)))
                    {
                        throw new ApiException(400, $"TF51535: Cannot find field {name}.");
                    }

                    if (field.ReadOnly)
                    {
                        throw new ApiException(400, $"TF401326: Invalid field status 'ReadOnly' for field '{field.ReferenceName}'.");
                    }

                    var text = value is JsonValue v ? (v.GetValueKind() == JsonValueKind.String ? (string)v : v.ToJsonString()) : null;
                    if (value != null && !(value is JsonValue))
                    {
                        throw new ApiException(400, $"The value {value.ToJsonString()} is not valid for field '{field.ReferenceName}'.");
                    }

                    // Removing, or setting null or an empty string, clears the field.
                    if (op == "remove" || (op == "add" && string.IsNullOrEmpty(text)))
                    {
                        item.Fields.Remove(field.ReferenceName);
                        continue;
                    }

                    if (op == "add")
                    {
                        item.Fields[field.ReferenceName] = Coerce(field, text);
                        continue;
                    }
                }
                else if (op == "add" && path == "/relations/-")
                {
                    item.Relations.Add(Relation(collection, value));
                    continue;
                }
                else if (op == "remove" && path.StartsWith("/relations/"))
                {
                    if (!int.TryParse(path.Substring(11), out var index) || index < 0 || index >= item.Relations.Count)
                    {
                        throw new ApiException(400, $"The relation index '{path.Substring(11)}' is out of range; the work item has {item.Relations.Count} relations.");
                    }

                    item.Relations.RemoveAt(index);
                    continue;
                }

                // Field patches honour only add and remove here. A test operation, which the
                // service uses for example to check /rev, ends in a 400, and so does any other
                // operation.
                throw new ApiException(400, $"The patch operation '{op}' on path '{path}' is not supported.");
            }
        }

        private static JsonObject Relation(Collection collection, JsonNode value)
        {
            var relation = value?.DeepClone() as JsonObject;
            // Only AttachedFile relations are accepted, while the service also adds work item
            // links (such as parent or related) and hyperlinks.
            if (!"AttachedFile".Equals((string)relation?["rel"], Ci))
            {
                throw new ApiException(400, "Only AttachedFile relations can be added.");
            }

            var url = (string)relation["url"] ?? "";
            var last = url.Split('?')[0].TrimEnd('/');
            if (!Guid.TryParse(last.Substring(last.LastIndexOf('/') + 1), out var id) || !collection.Attachments.TryGetValue(id, out var file))
            {
                throw new ApiException(400, $"TF401001: The attachment '{url}' does not exist.");
            }

            var attributes = relation["attributes"] as JsonObject;
            if (attributes == null)
            {
                relation["attributes"] = attributes = new JsonObject();
            }

            attributes["name"] = file.Name;
            attributes["resourceSize"] = file.Bytes.Length;
            attributes["resourceCreatedDate"] = FormatDate(file.Created);
            attributes["resourceModifiedDate"] = FormatDate(file.Created);
            return relation;
        }

        private void Validate(Item item)
        {
            foreach (var instance in item.Type.Fields)
            {
                item.Fields.TryGetValue(instance.Ref, out var value);
                if (instance.Required && value == null)
                {
                    throw new ApiException(400, $"TF401320: Rule Error for field {InstanceName(instance)}. Error code: Required, InvalidEmpty.");
                }

                if (value != null && instance.Allowed != null && !instance.Allowed.Contains(Text(value)))
                {
                    throw new ApiException(400, $"TF401320: Rule Error for field {InstanceName(instance)}. Error code: InvalidListValue.");
                }
            }
        }

        private object Query(Collection collection, string text)
        {
            var wiql = new Wiql(text, this);
            var items = collection.Items.Values.Where(wiql.Matches).ToList();
            items.Sort(wiql.Compare);
            // Results list bare ids only; the service also returns each item's url together with
            // the query type, the columns and the time the query ran.
            return new { workItems = items.Select(i => new { id = i.Id }).ToList() };
        }

        // Converts a text (a JSON value or a WIQL literal) to the stored type of the field.
        public static object Coerce(Field field, string text)
        {
            object value = null;
            switch (field.Type)
            {
                case "integer":
                case "picklistInteger":
                    if (long.TryParse(text, NumberStyles.Integer, Inv, out var whole))
                    {
                        value = whole;
                    }
                    else if (double.TryParse(text, NumberStyles.Float, Inv, out var real) && real == Math.Floor(real) && Math.Abs(real) < 9e18)
                    {
                        value = (long)real;
                    }

                    break;
                case "double":
                case "picklistDouble":
                    if (double.TryParse(text, NumberStyles.Float, Inv, out var number))
                    {
                        value = number;
                    }

                    break;
                case "boolean":
                    if (bool.TryParse(text, out var flag))
                    {
                        value = flag;
                    }

                    break;
                case "dateTime":
                    if (DateTime.TryParse(text, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
                    {
                        value = date;
                    }

                    break;
                case "guid":
                    if (Guid.TryParse(text, out var guid))
                    {
                        value = guid;
                    }

                    break;
                default:
                    value = text;
                    break;
            }

            return value ?? throw new ApiException(400, $"The value '{text}' is not valid for field '{field.ReferenceName}' of type '{field.Type}'.");
        }

        public static string Text(object value)
        {
            return value is DateTime date ? FormatDate(date) : Convert.ToString(value, Inv);
        }

        public static string FormatDate(DateTime date)
        {
            return date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", Inv);
        }
    }
}
