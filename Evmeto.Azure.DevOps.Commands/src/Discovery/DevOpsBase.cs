/*
 * Wraps an IDevOpsClient with protected lookups that the activity designers and finalizers use to
 * list collections, projects, work item types and fields from the server. Each lookup makes a
 * single client call and translates three kinds of failure into this module's exceptions. An
 * AggregateException becomes a DiscoveryException carrying every inner message, a
 * VssServiceResponseException becomes a ConnectionException with the server's message, and an
 * HttpRequestException becomes a DiscoveryException carrying its message chain. Any other
 * exception passes through unchanged. The client is held from construction and shared by every
 * lookup of the instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using Evmeto.Azure.DevOps.Domain;
using Evmeto.Azure.DevOps.Library;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Identity;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace Evmeto.Azure.DevOps.Discovery
{
    public class DevOpsBase
    {
        /// <summary>
        /// Set once in the constructor; every lookup goes through this client.
        /// </summary>
        private readonly IDevOpsClient _devOpsClient;

        protected DevOpsBase(IDevOpsClient devOpsClient)
        {
            _devOpsClient = devOpsClient;
            // TypeDescriptor registration is process-wide rather than per instance, so anything
            // that converts IdentityDescriptor or SubjectDescriptor values through TypeDescriptor
            // finds these converters; the registration runs again each time an instance is built.
            TypeDescriptor.AddAttributes(typeof(IdentityDescriptor), new TypeConverterAttribute(typeof(IdentityDescriptorConverter).FullName));
            TypeDescriptor.AddAttributes(typeof(SubjectDescriptor), new TypeConverterAttribute(typeof(SubjectDescriptorConverter).FullName));
        }

        /// <summary>
        /// Lists collection names; the designers offer this list only when the web service type is
        /// TFS or DevOps Server.
        /// </summary>
        protected List<string> GetCollections()
        {
            try
            {
                return _devOpsClient.GetTeamCollectionNames();
            }
            catch (AggregateException e)
            {
                throw ExceptionFactory.DiscoveryAggregateException(e);
            }
            catch (VssServiceResponseException e)
            {
                // Only the message text survives; the server exception itself is not kept as an
                // inner exception.
                throw ExceptionFactory.ServerError(e.Message);
            }
            catch (HttpRequestException e)
            {
                throw ExceptionFactory.HttpRequestException(e);
            }

        }

        protected List<string> GetProjects(string collectionName)
        {
            try
            {
                return _devOpsClient.GetTeamProjectNames(collectionName);
            }
            catch (AggregateException e)
            {
                throw ExceptionFactory.DiscoveryAggregateException(e);
            }
            catch (VssServiceResponseException e)
            {
                throw ExceptionFactory.ServerError(e.Message);
            }
            catch (HttpRequestException e)
            {
                throw ExceptionFactory.HttpRequestException(e);
            }
        }

        protected List<string> GetWorkItemTypes(string collectionName, string projectName)
        {
            try
            {
                var result = _devOpsClient.GetWorkItemTypeNames(collectionName, projectName);
                // Shared Steps and Test Case are dropped from the list the client returned;
                // List.Remove takes out only the first exact, case-sensitive match and does
                // nothing when the name is absent, so a server without these types returns its
                // list as is.
                result.Remove("Shared Steps");
                result.Remove("Test Case");
                return result;
            }
            catch (AggregateException e)
            {
                throw ExceptionFactory.DiscoveryAggregateException(e);
            }
            catch (VssServiceResponseException e)
            {
                throw ExceptionFactory.ServerError(e.Message);
            }
            catch (HttpRequestException e)
            {
                throw ExceptionFactory.HttpRequestException(e);
            }
        }

        protected List<WorkItemTypeFieldInstance> GetWorkItemTypeFieldInstances(string collectionName, string projectName, string workItemTypeName)
        {
            try
            {
                return _devOpsClient.GetWorkItemTypeFieldInstances(collectionName, projectName, workItemTypeName);
            }
            catch (AggregateException e)
            {
                throw ExceptionFactory.DiscoveryAggregateException(e);
            }
            catch (VssServiceResponseException e)
            {
                throw ExceptionFactory.ServerError(e.Message);
            }
            catch (HttpRequestException e)
            {
                throw ExceptionFactory.HttpRequestException(e);
            }

        }
        protected WorkItemField GetWorkItemField(string collectionName, string projectName, string fieldName)
        {
            try
            {
                return _devOpsClient.GetField(collectionName, fieldName);
            }
            catch (AggregateException e)
            {
                throw ExceptionFactory.DiscoveryAggregateException(e);
            }
            catch (VssServiceResponseException e)
            {
                throw ExceptionFactory.ServerError(e.Message);
            }
            catch (HttpRequestException e)
            {
                throw ExceptionFactory.HttpRequestException(e);
            }

        }

        protected List<WorkItemField> GetAllFields(string collectionName)
        {
            try
            {
                return _devOpsClient.GetAllFields(collectionName);
            }
            catch (AggregateException e)
            {
                throw ExceptionFactory.DiscoveryAggregateException(e);
            }
            catch (VssServiceResponseException e)
            {
                throw ExceptionFactory.ServerError(e.Message);
            }
            catch (HttpRequestException e)
            {
                throw ExceptionFactory.HttpRequestException(e);
            }

        }
    }
}
