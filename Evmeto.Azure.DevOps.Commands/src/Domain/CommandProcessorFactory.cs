using System;
using System.IO;
using System.Reflection;
using Evmeto.Azure.DevOps.Commands.Commands;
using Evmeto.IntegrationModule.Common;

namespace Evmeto.Azure.DevOps.Domain
{
    /// <summary>
    /// Creates command processors in the current application domain; .NET has no second domain.
    /// </summary>
    public static class CommandProcessorFactory
    {
        public static T CreateCommandProcessor<T>() where T : CommandProcessorBase
        {
            var appDomain = AppDomain.CurrentDomain;

            // Every call creates a new processor; its AppDomain property names the current domain.
            var commandProcessor = (T)appDomain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);

            commandProcessor.AppDomain = appDomain;

            return commandProcessor;
        }
    }
}
