// Stands in for Web Deploy's (Microsoft.Web.Deployment) options, rules, trace events and errors:
// the members the deploy wizard calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.Web.Deployment
{
    public class DeploymentBaseOptions
    {
        public bool IncludeAcls { get; set; }
        public TraceLevel TraceLevel { get; set; }
        public string ComputerName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string AuthenticationType { get; set; }
        public event EventHandler<DeploymentTraceEventArgs> Trace;

        internal void OnTrace(TraceLevel level, string message)
        {
            if (level <= TraceLevel)
            {
                Trace?.Invoke(this, new DeploymentTraceEventArgs(level, message));
            }
        }
    }

    public class DeploymentSyncOptions
    {
        public bool DoNotDelete { get; set; }
        public DeploymentRuleCollection Rules { get; } = new DeploymentRuleCollection();
        public List<DeploymentSyncParameter> DeclaredParameters { get; } = new List<DeploymentSyncParameter>();

        public static DeploymentRuleCollection GetAvailableRules()
        {
            // Holds only AppOffline here; Web Deploy returns its full set of built-in rules.
            return new DeploymentRuleCollection { new DeploymentRule("AppOffline") };
        }
    }

    public class DeploymentRule
    {
        public string Name { get; }

        internal DeploymentRule(string name)
        {
            Name = name;
        }
    }

    public class DeploymentRuleCollection : Collection<DeploymentRule>
    {
        public bool TryGetValue(string name, out DeploymentRule rule)
        {
            rule = this.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return rule != null;
        }
    }

    public class DeploymentTraceEventArgs : EventArgs
    {
        private readonly string message;

        public DeploymentTraceEventArgs(TraceLevel eventLevel) : this(eventLevel, null)
        {
        }

        internal DeploymentTraceEventArgs(TraceLevel eventLevel, string message)
        {
            this.message = message;
        }

        public virtual string Message => message;
    }

    public class DeploymentDetailedException : Exception
    {
        public string ErrorCode { get; }

        internal DeploymentDetailedException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    public class DeploymentChangeSummary
    {
        /// <summary>
        /// Always 0 in this stub; Web Deploy counts the errors of a sync.
        /// </summary>
        public int Errors { get; }
        public int ObjectsDeleted { get; internal set; }
        public int ObjectsUpdated { get; internal set; }
        public int ObjectsAdded { get; internal set; }
        public int ParameterChanges { get; internal set; }
        public int TotalChanges => ObjectsDeleted + ObjectsUpdated + ObjectsAdded;
    }
}
