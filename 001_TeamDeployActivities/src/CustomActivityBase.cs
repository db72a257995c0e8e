using System.Activities;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Build.Workflow.Activities;

namespace TeamDeploy.Activities
{
	/// <summary>
	/// Base for the deploy activities; runs on the build controller and carries the shared
	/// IgnoreExitCode flag.
	/// </summary>
	[BuildActivity(HostEnvironmentOption.Controller)]
	public abstract class CustomActivityBase : CodeActivity
	{
		/// <summary>
		/// Parsed with bool.TryParse, so null or any text other than true/false means the exit code
		/// is not ignored.
		/// </summary>
		public InArgument<string> IgnoreExitCode { get; set; }

		protected void LogMessage(CodeActivityContext context, string message)
		{
			// the following call will write the message to both the build log and the information stream in the new
			// build log model.
			context.TrackBuildMessage(message, BuildMessageImportance.High);
		}
	}
}
