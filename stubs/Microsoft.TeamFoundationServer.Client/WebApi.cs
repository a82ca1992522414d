// Stand-in for Microsoft's Azure DevOps .NET client: the connection, the HTTP plumbing and JSON Patch.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssConnection
    {
        public VssConnection(Uri baseUrl, VssCredentials credentials)
        {
            Uri = baseUrl;
            Credentials = credentials;
        }

        public Uri Uri { get; }

        public VssCredentials Credentials { get; }

        /// <summary>
        /// This builds a new client on every call, while the real VssConnection caches one client
        /// per type for the connection and hands that same instance back.
        /// </summary>
        public T GetClient<T>() where T : VssHttpClientBase
        {
            return (T)Activator.CreateInstance(typeof(T), Uri, Credentials);
        }
    }

    /// <summary>
    /// Sends each call as a real HTTP request with JSON to the connection's URL, with its credentials.
    /// </summary>
    public abstract class VssHttpClientBase
    {
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) }
        };

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        protected VssHttpClientBase(Uri baseUrl, VssCredentials credentials)
        {
            _baseUrl = baseUrl.AbsoluteUri.TrimEnd('/');
            var handler = new HttpClientHandler();
            if (credentials?.Windows != null)
            {
                handler.Credentials = credentials.Windows.Credentials;
            }

            _httpClient = new HttpClient(handler);
            if (credentials?.Basic != null)
            {
                var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Basic.UserName + ":" + credentials.Basic.Password));
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
            }
        }

        /// <summary>
        /// The path is relative to the connection's URL, e.g. "_apis/projects" or "Project/_apis/wit/...".
        /// </summary>
        protected async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, _baseUrl + "/" + path) { Content = content };
            var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                string message = null;
                try
                {
                    message = (string)JObject.Parse(body)["message"];
                }
                catch (JsonException)
                {
                }

                throw new VssServiceResponseException(response.StatusCode, message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}", null);
            }

            return response;
        }

        protected Task<T> SendAsync<T>(HttpMethod method, string path, object body = null, string mediaType = "application/json")
        {
            var content = body == null ? null : new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, mediaType);
            return SendAsync<T>(method, path, content);
        }

        protected async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent content)
        {
            var response = await SendAsync(method, path, content).ConfigureAwait(false);
            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<T>(json, JsonSettings);
        }

        protected async Task<List<T>> GetListAsync<T>(string path)
        {
            return (await SendAsync<ListAnswer<T>>(HttpMethod.Get, path).ConfigureAwait(false)).Value;
        }

        protected static string Escape(string segment) => Uri.EscapeDataString(segment);

        protected sealed class ListAnswer<T>
        {
            public List<T> Value { get; set; }
        }
    }

    public class VssServiceResponseException : Exception
    {
        /// <summary>
        /// The status code passed in is dropped here, while the real exception keeps it in its
        /// HttpStatusCode property.
        /// </summary>
        public VssServiceResponseException(HttpStatusCode code, string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    /// <summary>
    /// This lists only Add and Remove; the real enum also has Replace, Move, Copy and Test.
    /// </summary>
    public enum Operation
    {
        Add,
        Remove
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }

    /// <summary>
    /// The real operation also has a From property, which move and copy operations use.
    /// </summary>
    public class JsonPatchOperation
    {
        [JsonProperty("op")]
        public Patch.Operation Operation { get; set; }

        public string Path { get; set; }

        public object Value { get; set; }
    }
}
