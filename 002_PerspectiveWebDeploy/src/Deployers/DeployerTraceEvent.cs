using Microsoft.Web.Deployment;
using System.Diagnostics;

namespace Perspective.WebDeploy.Deployers {
	/// <summary>
	/// A container for trace events to share information that happened when deploying
	/// to any environment (IIS, Azure, etc)
	/// </summary>
	public class DeployerTraceEvent : DeploymentTraceEventArgs {
		/// <summary>
		/// The message associated with a log event
		/// </summary>
		public override string Message { get; }

		/// <summary>
		/// Builds an event of a given type and sets the default message
		/// </summary>
		/// <param name="eventLevel">Warning, Information or Error</param>
		/// <param name="message">The message associated with the log event</param>
		public DeployerTraceEvent(TraceLevel eventLevel, string message) : base(eventLevel) {
			// Message is a get-only override, so it can be set only here. The level is passed to
			// the base constructor.
			this.Message = message;
		}
	}
}
