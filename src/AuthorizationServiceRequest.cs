/*
 * Builds a comma-separated list of groups from an XACML request by collecting the values of every
 * subject-id attribute across all subjects, with entry and exit tracing around the work.
 */
using System;
using System.Text;

using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.PolicyDecisionPoint
{
    public class AuthorizationServiceRequest : AuthorizationServiceBase
    {
        protected override string GetGroups(Lagash.Xacml.Core.Context.ContextDocument request)
        {
            // The same start time goes to both the entry and exit trace calls.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                StringBuilder groups = new StringBuilder();

                foreach (Lagash.Xacml.Core.Context.SubjectElement subject in request.Request.Subjects)
                {
                    foreach (Lagash.Xacml.Core.Context.AttributeElementReadWrite attribute in subject.Attributes)
                    {
                        // Only subject-id values name groups; the subject's other attributes are not groups.
                        if (attribute.AttributeId != "urn:oasis:names:tc:xacml:1.0:subject:subject-id") continue;

                        // A comma goes only between values, so "admins" then "ops" gives
                        // "admins,ops". With no matching attributes the result is an empty string.
                        if (groups.Length > 0) groups.Append(",");
                        groups.Append(attribute.Value);
                    }
                }

                return groups.ToString();
            }
            finally
            {
                // Because this sits in finally, the exit trace also runs when reading the request
                // throws.
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
    }
}
