using System;
using System.IO;
using System.Reflection;
using Evmeto.Azure.DevOps.Commands.Commands;
using Evmeto.IntegrationModule.Common;

namespace Evmeto.Azure.DevOps.Domain
{
    /// <summary>
    /// Creates command processors inside their own application domain so they load their own
    /// configuration file and can be unloaded separately.
    /// </summary>
    public static class CommandProcessorFactory
    {
        public static T CreateCommandProcessor<T>() where T : CommandProcessorBase
        {
            var dll = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // A fresh GUID names each domain, so every call creates a new domain; the caller owns
            // it and must unload it through the AppDomain property.
            var appDomain = AppDomain.CreateDomain(Guid.NewGuid().ToString(),
                AppDomain.CurrentDomain.Evidence,
                new AppDomainSetup()
                {
                    ApplicationBase = dll,
                    ConfigurationFile = Path.Combine(dll, @"Evmeto.Azure.DevOps.Commands.dll.config")
                });
            
            // T must be marshal-by-reference or serializable to cross domains; the returned object
            // lives in the new domain.
            var commandProcessor = (T)appDomain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);

            commandProcessor.AppDomain = appDomain;

            return commandProcessor;
        }
    }
}
