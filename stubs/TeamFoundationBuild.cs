// Stand-in for the build controller's client library (Microsoft.TeamFoundation.Build), which no
// registry here serves: the activity attribute, the message importance and the build log, whose
// messages go to standard output, one line each.
using System;
using System.Activities;

namespace Microsoft.TeamFoundation.Build.Client
{
    public enum HostEnvironmentOption
    {
        Controller
    }

    public enum BuildMessageImportance
    {
        High
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class BuildActivityAttribute : Attribute
    {
        public BuildActivityAttribute(HostEnvironmentOption hostEnvironmentOption)
        {
        }
    }
}

namespace Microsoft.TeamFoundation.Build.Workflow.Activities
{
    using Microsoft.TeamFoundation.Build.Client;

    public static class TrackingExtensions
    {
        public static void TrackBuildMessage(this CodeActivityContext context, string message, BuildMessageImportance importance)
        {
            Console.WriteLine(message);
        }
    }
}
