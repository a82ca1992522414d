/*
 * Shared base for the DevOps cmdlets: it owns the mandatory Connection hashtable and two helpers
 * that the cmdlets call in turn, ValidateLicense first and then GetConnectionProperties.
 * ValidateLicense reads the license key from the hashtable and hands it to an entitlement
 * validator together with ModuleId. GetConnectionProperties reads the connection entries, rejects
 * missing ones according to the authentication type, and packs them into a ConnectionProperties
 * object for the command processors.
 */
using System;
using System.Collections;
using System.Management.Automation;
using Evmeto.IntegrationModule.Common;
using Evmeto.IntegrationModule.Common.Extensions;
using Evmeto.Azure.DevOps.Commands.Domain;
using Evmeto.Azure.DevOps.Domain;
using Evmeto.Management.Common.Licensing.Validator;

namespace Evmeto.Azure.DevOps.Commands
{
    public class DevOpsCommandBase : PSCmdlet
    {
        /// <summary>
        /// Identifier passed to EntitlementValidator.Validate with the license key.
        /// </summary>
        public const string ModuleId = "12DF00BA-E08C-4146-9C67-A5D5A88D0DDA";

        /// <summary>
        /// Position 0 lets callers pass the hashtable without naming the parameter; its keys are
        /// the Names.Configuration strings.
        /// </summary>
        [Parameter(Mandatory = true, Position = 0)]
        [ValidateNotNull]
        public Hashtable Connection { get; set; }
        /// <summary>
        /// Authentication type, service type and URL are required for every authentication type and
        /// are checked in that order, so the first missing key is the one reported. Username and
        /// password are required only for Windows or Basic, and the token only for Personal Access
        /// Token; comparisons are exact, so a value like "basic" requires none of them. For
        /// example, AuthenticationType 'Personal Access Token' with type and URL but no
        /// PersonalAccessToken entry fails on that key, while adding the token succeeds with null
        /// username and password.
        /// </summary>
        protected ConnectionProperties GetConnectionProperties()
        {
            // A missing key yields null here rather than throwing; the IsNullOrEmpty check below
            // then decides.
            string auth = Connection[Names.Configuration.AuthenticationType]?.ToString();

            if (auth.IsNullOrEmpty())
            {
                throw ExceptionFactory.InvalidConnectionException(Names.Configuration.AuthenticationType);
            }

            string type = Connection[Names.Configuration.WebServiceType]?.ToString();

            if (type.IsNullOrEmpty())
            {
                throw ExceptionFactory.InvalidConnectionException(Names.Configuration.WebServiceType);
            }

            string server = Connection[Names.Configuration.WebServiceUrl]?.ToString();

            if (server.IsNullOrEmpty())
            {
                throw ExceptionFactory.InvalidConnectionException(Names.Configuration.WebServiceUrl);
            }

            string username = Connection[Names.Configuration.Username]?.ToString();

            if (username.IsNullOrEmpty())
            {
                if (auth == Names.AuthorizationType.Windows ||
                    auth == Names.AuthorizationType.Basic)
                {
                    throw ExceptionFactory.InvalidConnectionException(Names.Configuration.Username);
                }
            }

            string password = Connection[Names.Configuration.Password]?.ToString();

            if (password.IsNullOrEmpty())
            {
                if (auth == Names.AuthorizationType.Windows ||
                    auth == Names.AuthorizationType.Basic)
                {
                    throw ExceptionFactory.InvalidConnectionException(Names.Configuration.Password);
                }
            }

            string token = Connection[Names.Configuration.PersonalAccessToken]?.ToString();

            if (token.IsNullOrEmpty() &&
                auth == Names.AuthorizationType.PersonalAccessToken)
            {
                throw ExceptionFactory.InvalidConnectionException(Names.Configuration.PersonalAccessToken);
            }

            // Only presence is checked above; the service type and URL are copied as given,
            // without comparing them to Names.WebServiceType.
            return new ConnectionProperties
            {
                AuthenticationType = auth,
                WebServiceType = type,
                WebServiceUrl = server,
                UserName = username,
                Password = password,
                PersonalAccessToken = token
            };
        }

        protected void ValidateLicense()
        {
            var converter = new ValueConverter();
            // Read through ValueConverter rather than ToString, unlike the connection entries.
            string licenseKey = converter.Convert<string>(Connection[Names.Configuration.LicenseKey]);

            if (licenseKey.IsNullOrEmpty())
            {
                throw ExceptionFactory.InvalidConnectionException(Names.Configuration.LicenseKey); ;
            }

            var validator = new EntitlementValidator(licenseKey);
            validator.Validate(ModuleId);
        }
    }
}
