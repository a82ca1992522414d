/*
 * Base for the per-activity finalizers, which turn a finished design into command parameter
 * bindings in FinalizeActivity.
 */
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Common;
using Evmeto.IntegrationModule.Discovery;

namespace Evmeto.Azure.DevOps.Discovery
{
    public abstract class DevOpsFinalizer : DevOpsBase
    {
        public abstract void FinalizeActivity(IFinalizeContext context);

        protected DevOpsFinalizer(IDevOpsClient devOpsClient) : base(devOpsClient)
        {
        }
    }
}
