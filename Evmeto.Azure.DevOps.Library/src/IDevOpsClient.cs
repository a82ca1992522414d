namespace Evmeto.Azure.DevOps.Library
{
    using System;
    using System.Collections.Generic;
    using Microsoft.TeamFoundation.Core.WebApi;
    using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
    using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

    /// <summary>
    /// This value is stored in DevOpsClient.WebServiceType. None of the shown client methods branch
    /// on it.
    /// </summary>
    public enum WebServiceType
    {
        /// <summary>
        /// Referencing this member gives a compiler warning, but it still compiles.
        /// </summary>
        [Obsolete]
        Tfs,
        /// <summary>
        /// Values are implicit: Tfs 0, DevOps 1, DevOpsServer 2. Reordering or removing a member
        /// changes the numbers behind any stored or serialized value.
        /// </summary>
        DevOps,
        DevOpsServer
    }

    /// <summary>
    /// This selects the credential kind in the DevOpsClient constructor. Values are implicit from
    /// 0, so reordering them changes stored numbers.
    /// </summary>
    public enum WebAuthenticationType
    {
        /// <summary>
        /// This builds a Windows credential from the user name and password.
        /// </summary>
        Windows,
        /// <summary>
        /// This builds a basic credential from the user name and password.
        /// </summary>
        Basic,
        /// <summary>
        /// Only the password argument is used, as the token, and it is sent with an empty user
        /// name.
        /// </summary>
        PersonalAccessToken
    }

    /// <summary>
    /// Interface to interact with the Azure DevOps libraries. For most operations, a collection name and a project name
    /// are required.
    /// </summary>
    public interface IDevOpsClient
    {
        /// <summary>
        /// Gets all team collections on this server.
        /// </summary>
        /// <returns>A list of team collections.</returns>
        IEnumerable<TeamProjectCollection> GetTeamProjectCollections();

        /// <summary>
        /// Gets all team projects of a team collection.
        /// </summary>
        /// <returns>A list of team projects.</returns>
        IEnumerable<TeamProject> GetTeamProjects(string collectionName);

        /// <summary>
        /// Gets a single teamproject.
        /// </summary>
        /// <returns>A team project.</returns>
        TeamProject GetTeamProject(string collectionName, string projectName);

        /// <summary>
        /// Gets all work item types of a team project.
        /// </summary>
        /// <returns>A list of work item types.</returns>
        IEnumerable<WorkItemType> GetWorkItemTypes(string collectionName, string projectName);

        /// <summary>
        /// Gets a field in the given collection.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="fieldName">The reference name of a field to look for in the given team collection.</param>
        /// <exception cref="ArgumentNullException">Thrown when the <paramref name="fieldName"/> parameter is null or empty.</exception>
        /// <returns>The <see cref="WorkItemField"/> corresponding to the reference name given as argument in the given collection.</returns>
        WorkItemField GetField(string collectionName, string fieldName);

        /// <summary>
        /// Gets all work item fields existing in the given team collection.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <returns>A list of <see cref="WorkItemField"/> corresponding to the fields defined in the given team collection. May be empty.</returns>
        List<WorkItemField> GetAllFields(string collectionName);

        /// <summary>
        /// Gets all work item fields existing in the given team collection and a project by work item type.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="projectName">The <see cref="TeamProject"/> for the center to query.</param>
        /// <param name="workItemType">The name of the <see cref="WorkItemType"/> for the center to query.</param>
        /// <returns>A list of <see cref="WorkItemField"/> corresponding to the fields defined in the given project, work item
        /// type in the given team collection. May be empty.</returns>        
        List<WorkItemField> GetAllProjectFields(string collectionName, string projectName, string workItemType);

        /// <summary>
        /// Gets a list of field instances from a work item type.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="projectName">The team project for the center to query.</param>
        /// <param name="workItemTypeName">The work item type for the center to query.</param>
        /// <returns>List of field instances of a given work item type. May be empty.</returns>
        List<WorkItemTypeFieldInstance> GetWorkItemTypeFieldInstances(string collectionName, string projectName, string workItemTypeName);

        /// <summary>
        /// Gets a single work item.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="workitemId">The id of the work item</param>
        /// <param name="expand">Expand mode</param>
        /// <returns>A work item.</returns>
        WorkItem GetWorkItem(string collectionName, int workitemId, WorkItemExpand expand);

        /// <summary>
        /// Gets work items.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="query">The query</param>
        /// <returns>A list of work items.</returns>
        List<WorkItem> GetWorkItems(string collectionName, string query);

        /// <summary>
        /// Create a work item.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="projectName">The name of the project name that the work item should be added to.</param>
        /// <param name="workItemType">The type of the work item to add.</param>
        /// <param name="patchDocument">The patch operations of the new work item.</param>
        /// <returns>The id of the new work item.</returns>
        int? CreateWorkItem(string collectionName, string projectName, string workItemType, JsonPatchDocument patchDocument);

        /// <summary>
        /// Updates the specified work item.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="workItemId">The id of the work item to update.</param>
        /// <param name="patchDocument">The patch operations of the work item.</param>
        /// <returns>Nothing.</returns>
        void UpdateWorkItem(string collectionName, int workItemId, JsonPatchDocument patchDocument);

        /// <summary>
        /// Deletes the work item to the trash. Or permanently if destroy is true.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="workItemId">The id of the work item to delete.</param>
        /// <param name="destroy">Do not delete to the trash instead permanently delete if true</param>
        /// <returns>Nothing.</returns>
        void DeleteWorkItem(string collectionName, int workItemId, bool destroy = false);

        /// <summary>
        /// Adds an attachment to a work item.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="workItemId">The id of the work item to add attachment to.</param>
        /// <param name="fileName">File name of the attachment.</param>
        /// <param name="content">File bytes of the attachment.</param>
        /// <returns>The id of the new attachment.</returns>
        Guid AddAttachment(string collectionName, int workItemId, string fileName, byte[] content, string comment);

        /// <summary>
        /// Gets the attachment content as bytes.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="attachmentId">The id of the attachment to get.</param>
        /// <returns>The attachment content as bytes.</returns>
        byte[] GetAttachment(string collectionName, Guid attachmentId);

        /// <summary>
        /// Creates an attachment resource that can be later added to a work item.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="filePath">File full path of the attachment.</param>
        /// <returns>The id attachment.</returns>
        Guid UploadAttachment(string collectionName, string filePath);

        /// <summary>
        /// Gets the attachment content and writes it to a file.
        /// </summary>
        /// <param name="collectionName">The team collection or project collection for the center to query.</param>
        /// <param name="attachmentId">The id of the attachment to get.</param>
        /// <param name="fileFullPath">Full path of the file to write.</param>
        /// <returns>Nothing.</returns>
        void DownloadAttachment(string collectionName, Guid attachmentId, string fileFullPath);

        /// <summary>
        /// Gets all team collection names of this instance.
        /// </summary>
        /// <returns>A list of team collection names.</returns>
        List<string> GetTeamCollectionNames();

        /// <summary>
        /// Gets all team project names of a team collection.
        /// </summary>
        /// <returns>A list of team project names.</returns>
        List<string> GetTeamProjectNames(string collectionName);

        /// <summary>
        /// Gets all work item type names of a team project.
        /// </summary>
        /// <returns>A list of work item type names.</returns>
        List<string> GetWorkItemTypeNames(string collectionName, string projectName);

        /// <summary>
        /// Gets all work item type field instance names of a work item type in a team project.
        /// </summary>
        /// <returns>A list of work item type field instance names.</returns>
        List<string> GetWorkItemTypeFieldInstanceNames(string collectionName, string projectName, string workItemTypeName);

    }
}
