// Stand-in for Microsoft's Azure DevOps .NET client: credentials, descriptors and string helpers.
using System;
using System.ComponentModel;
using System.Net;

namespace Microsoft.VisualStudio.Services.Common
{
    public sealed class VssCredentials
    {
        public VssCredentials(WindowsCredential windowsCredential)
        {
            Windows = windowsCredential;
        }

        public VssCredentials(VssBasicCredential basicCredential)
        {
            Basic = basicCredential;
        }

        internal WindowsCredential Windows { get; }

        internal VssBasicCredential Basic { get; }
    }

    /// <summary>
    /// Hands its credential to the HTTP handler, which answers the server's challenge with it.
    /// </summary>
    public sealed class WindowsCredential
    {
        public WindowsCredential(ICredentials credentials)
        {
            Credentials = credentials;
        }

        internal ICredentials Credentials { get; }
    }

    /// <summary>
    /// Sends an Authorization: Basic header with every request.
    /// </summary>
    public sealed class VssBasicCredential
    {
        public VssBasicCredential(NetworkCredential credential)
            : this(credential.UserName, credential.Password)
        {
        }

        public VssBasicCredential(string userName, string password)
        {
            UserName = userName ?? string.Empty;
            Password = password ?? string.Empty;
        }

        internal string UserName { get; }

        internal string Password { get; }
    }

    /// <summary>
    /// Only the type names are used: DevOpsBase registers the converter for the descriptor.
    /// </summary>
    public struct SubjectDescriptor
    {
    }

    public class SubjectDescriptorConverter : TypeConverter
    {
    }
}

namespace Microsoft.VisualStudio.Services.Identity
{
    public sealed class IdentityDescriptor
    {
    }

    public class IdentityDescriptorConverter : TypeConverter
    {
    }
}

namespace Microsoft.TeamFoundation.Common
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
    }
}
