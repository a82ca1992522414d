/*
 * Treats work item type field instances as equal when their ReferenceName strings match exactly
 * and case-sensitively, ignoring all else; the hash uses the same name.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace Evmeto.Azure.DevOps.Domain
{
    public class WorkItemTypeFieldInstanceComparer : IEqualityComparer<WorkItemTypeFieldInstance>
    {
        public bool Equals(WorkItemTypeFieldInstance x, WorkItemTypeFieldInstance y)
        {
            return x.ReferenceName == y.ReferenceName;
        }

        public int GetHashCode(WorkItemTypeFieldInstance obj)
        {
            return obj.ReferenceName.GetHashCode();
        }
    }
}
