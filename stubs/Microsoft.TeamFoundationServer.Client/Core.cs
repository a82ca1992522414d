// Stand-in for Microsoft's Azure DevOps .NET client: project collections and projects.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;

namespace Microsoft.TeamFoundation.Core.WebApi
{
    public class TeamProjectCollectionReference
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class TeamProjectCollection : TeamProjectCollectionReference
    {
    }

    public class TeamProjectReference
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class TeamProject : TeamProjectReference
    {
    }

    public class ProjectCollectionHttpClient : VssHttpClientBase
    {
        public ProjectCollectionHttpClient(Uri baseUrl, VssCredentials credentials)
            : base(baseUrl, credentials)
        {
        }

        public async Task<IEnumerable<TeamProjectCollectionReference>> GetProjectCollections()
        {
            return await GetListAsync<TeamProjectCollectionReference>("_apis/projectCollections").ConfigureAwait(false);
        }

        public Task<TeamProjectCollection> GetProjectCollection(string id)
        {
            return SendAsync<TeamProjectCollection>(HttpMethod.Get, "_apis/projectCollections/" + Escape(id));
        }
    }

    public class ProjectHttpClient : VssHttpClientBase
    {
        public ProjectHttpClient(Uri baseUrl, VssCredentials credentials)
            : base(baseUrl, credentials)
        {
        }

        /// <summary>
        /// This takes no state, top or skip arguments and returns a plain list with no continuation
        /// token, while the real client's GetProjects accepts them and returns a paged list.
        /// </summary>
        public async Task<IEnumerable<TeamProjectReference>> GetProjects()
        {
            return await GetListAsync<TeamProjectReference>("_apis/projects").ConfigureAwait(false);
        }

        public Task<TeamProject> GetProject(string id)
        {
            return SendAsync<TeamProject>(HttpMethod.Get, "_apis/projects/" + Escape(id));
        }
    }
}
