using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using DevOpsServer;
using Evmeto.Azure.DevOps.Commands.Domain;
using Microsoft.AspNetCore.Builder;

namespace Evmeto.Azure.DevOps.Tests
{
    /// <summary>
    /// Starts the server stand-in in-process on a free loopback port, with a fresh store per test class.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string Collection = "DefaultCollection";
        public const string Project = "Phoenix";
        public const string Token = "pat4alice7q2w9e4r1t6y3u8i5o0p2a7s";

        private readonly WebApplication _app;

        public ServerFixture()
        {
            _app = DevOpsServerApp.Start("http://127.0.0.1:0");
            Url = _app.Urls.First();
        }

        public string Url { get; }

        /// <summary>
        /// TFS with a collection, signing in with a user name and password.
        /// </summary>
        public ConnectionProperties Tfs(string password = "P@ssw0rd") => new ConnectionProperties
        {
            AuthenticationType = "Basic",
            WebServiceType = "TFS",
            WebServiceUrl = Url + "/tfs",
            UserName = "alice",
            Password = password
        };

        /// <summary>
        /// DevOps: the URL is the organization, no collection, signing in with a token.
        /// </summary>
        public ConnectionProperties DevOps() => new ConnectionProperties
        {
            AuthenticationType = "Personal Access Token",
            WebServiceType = "DevOps",
            WebServiceUrl = Url + "/fabrikam",
            PersonalAccessToken = Token
        };

        /// <summary>
        /// The designer's properties for the same two connections.
        /// </summary>
        public Dictionary<string, string> TfsProperties(params string[] keyValues) => Properties(new[]
            { "AuthenticationType", "Basic", "WebServiceType", "TFS", "WebServiceUrl", Url + "/tfs", "Username", "alice", "Password", "P@ssw0rd" }.Concat(keyValues).ToArray());

        public Dictionary<string, string> DevOpsProperties(params string[] keyValues) => Properties(new[]
            { "AuthenticationType", "Personal Access Token", "WebServiceType", "DevOps", "WebServiceUrl", Url + "/fabrikam", "PersonalAccessToken", Token }.Concat(keyValues).ToArray());

        public static PSObject Filter(string name, string @operator, object value)
        {
            var filter = new PSObject();
            filter.Properties.Add(new PSNoteProperty("Name", name));
            filter.Properties.Add(new PSNoteProperty("Operator", @operator));
            filter.Properties.Add(new PSNoteProperty("Value", value));
            return filter;
        }

        /// <summary>
        /// Designer properties from key, value pairs; a later pair overrides an earlier one.
        /// </summary>
        public static Dictionary<string, string> Properties(params string[] keyValues)
        {
            var properties = new Dictionary<string, string>();
            for (var i = 0; i < keyValues.Length; i += 2)
            {
                properties[keyValues[i]] = keyValues[i + 1];
            }

            return properties;
        }

        public void Dispose()
        {
            _app.StopAsync().GetAwaiter().GetResult();
        }
    }
}
