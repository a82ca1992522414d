/*
 * Builds the exceptions this module raises, in three groups: ConnectionException for bad
 * connection settings and server-side errors, DiscoveryException for design-time problems, and a
 * PowerShell RuntimeException for failures at run time. The wrapping methods flatten an exception
 * and its inner exceptions into one message, so the caller sees every layer's text in a single
 * string. Each method only creates the exception; callers throw it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using Evmeto.IntegrationModule.Common;
using Evmeto.IntegrationModule.Discovery;
using Microsoft.VisualStudio.Services.WebApi;

namespace Evmeto.Azure.DevOps.Domain
{
    public static class ExceptionFactory
    {
        public static Exception InvalidConnectionException(string property)
        {
            return new ConnectionException($"You must provide a value for the '{property}' property in your connection.");
        }

        public static Exception InvalidWebServiceTypeException()
        {
            return new ConnectionException("Invalid Web Service Type. Valid options are DevOps or TFS.");
        }

        public static Exception InvalidWebServiceTypeForTfsException()
        {
            return new ConnectionException("Invalid Web Service Type. The specified URL is for TFS. Please specify TFS " +
                                           "for Web Service Type.");
        }

        public static Exception InvalidAuthenticationTypeException()
        {
            return new ConnectionException(
                "Invalid Authentication Type. Valid options are Windows, Basic or Personal Access Token.");
        }

        /// <summary>
        /// Used for missing connection fields, such as WebServiceUrl when a client is built.
        /// </summary>
        public static DiscoveryException EmptyConnectionFieldException(string name) =>
            new DiscoveryException($"Design error. You must provide a value for the configuration field '{name}'");

        /// <summary>
        /// The three helpers below only fix the parameter name, so each yields the same text
        /// pattern.
        /// </summary>
        public static DiscoveryException EmptyParameterException(string name) =>
            new DiscoveryException($"You must provide a value for the required parameter '{name}'");

        public static DiscoveryException EmptyCollectionException() =>
            EmptyParameterException("Collection");

        public static DiscoveryException EmptyProjectException() =>
            EmptyParameterException("Project");

        public static DiscoveryException EmptyWorkItemTypeException() =>
            EmptyParameterException("Work Item Type");

        /// <summary>
        /// Walks each inner exception of the aggregate and its own inner chain, outer first, and
        /// joins all messages with semicolons. An aggregate holding 'A' with inner 'B', plus 'C',
        /// gives 'A;B;C' inside the quotes. The aggregate's own message is left out.
        /// </summary>
        public static RuntimeException RuntimeAggregateException(AggregateException e)
        {
            var exceptions = new List<string>();
            foreach (var innerException in e.InnerExceptions)
            {
                exceptions.AddRange(GetErrorMessage(innerException));
            }

            return new RuntimeException("An error has occured. Please verify your connection settings are correct " +
                                        "and any resources you are accessing exist. Exception: '" +
                                        $"{string.Join(";", exceptions)}'");
        }

        /// <summary>
        /// Same flattening as the runtime version, but raised as a DiscoveryException for
        /// design-time lookups.
        /// </summary>
        public static DiscoveryException DiscoveryAggregateException(AggregateException e)
        {
            var exceptions = new List<string>();
            foreach (var innerException in e.InnerExceptions)
            {
                exceptions.AddRange(GetErrorMessage(innerException));
            }

            return new DiscoveryException("An error has occured. Please verify your connection settings are correct " +
                                          "and any resources you are accessing exist. Exception: '" +
                                          $"{string.Join(";", exceptions)}'");
        }

        /// <summary>
        /// Starts with the request exception's own message, then its inner chain.
        /// </summary>
        public static DiscoveryException HttpRequestException(HttpRequestException e)
        {
            var exceptions = GetErrorMessage(e);
            return new DiscoveryException("An error has occured. Please verify your connection settings are correct " +
                                          "and any resources you are accessing exist. Exception: '" +
                                          $"{string.Join(";", exceptions)}'");
        }

        /// <summary>
        /// Returns a ConnectionException typed as Exception, carrying the message text only.
        /// </summary>
        public static Exception ServerError(string error)
        {
            return new ConnectionException("A server error has occurred. Please verify your connection settings are correct and any resources you are accessing exist. Exception: '" + 
                                           $"{error}'.");
        }
        
        /// <summary>
        /// Recurses through InnerException, so the list length equals the chain depth; an exception
        /// with no inner exception gives a one-item list.
        /// </summary>
        private static List<string> GetErrorMessage(Exception e)
        {
            var exceptions = new List<string> {e.Message};
            if (e.InnerException != null)
                exceptions.AddRange(GetErrorMessage(e.InnerException));
            return exceptions;
        }
    }
}
