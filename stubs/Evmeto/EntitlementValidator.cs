// Stand-in for the maker's licence validator: it refuses every key, always.
using System;

namespace Evmeto.Management.Common.Licensing.Validator
{
    public class EntitlementValidator
    {
        public EntitlementValidator(string licenseKey)
        {
            // The key is not looked at: no key is ever accepted.
        }

        public void Validate(string moduleId)
        {
            throw new UnauthorizedAccessException($"The licence key is not valid for module {moduleId}.");
        }
    }
}
