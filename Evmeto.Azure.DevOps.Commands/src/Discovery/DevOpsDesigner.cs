/*
 * Base for the per-activity designers, each of which describes one activity's inputs and outputs
 * in DesignActivity using the inherited server lookups.
 */
using System;
using Evmeto.Azure.DevOps.Library;
using Evmeto.IntegrationModule.Discovery;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace Evmeto.Azure.DevOps.Discovery
{
    public abstract class DevOpsDesigner : DevOpsBase
    {
        public abstract void DesignActivity(IDesignContext context);

        protected DevOpsDesigner(IDevOpsClient devOpsClient) : base(devOpsClient)
        {
        }
        /// <summary>
        /// Maps only Boolean, DateTime, Integer, Double and Guid to their .NET types; every other
        /// member, PicklistInteger included, falls back to string.
        /// </summary>
        protected static Type GetDataType(FieldType fieldType)
        {
            switch (fieldType)
            {
                case FieldType.Boolean:
                    return typeof(bool);
                case FieldType.DateTime:
                    return typeof(DateTime);
                case FieldType.Integer:
                    return typeof(int);
                case FieldType.Double:
                    return typeof(double);
                case FieldType.Guid:
                    return typeof(Guid);
                default:
                    return typeof(string);
            }
        }
    }
}
