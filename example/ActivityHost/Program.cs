using System;
using System.Activities;
using System.Linq;

namespace ActivityHost
{
    /// <summary>
    /// The build controller's part: "ActivityHost Deploy DeployScript=deploy.xml ..." creates
    /// TeamDeploy.Activities.Deploy, sets each InArgument named, runs it and exits 1 when it fails.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            Type activityType = typeof(TeamDeploy.Activities.Deploy).Assembly.GetType("TeamDeploy.Activities." + args[0], true);
            var activity = (CodeActivity)Activator.CreateInstance(activityType);
            foreach (string argument in args.Skip(1))
            {
                string[] nameValue = argument.Split('=', 2);
                // The first match is the most derived one, as KillProcess hides IgnoreExitCode.
                var property = activityType.GetProperties().First(p => p.Name == nameValue[0]);
                Type valueType = property.PropertyType.GetGenericArguments()[0];
                property.SetValue(activity, Activator.CreateInstance(property.PropertyType, Convert.ChangeType(nameValue[1], valueType)));
            }

            Exception failure = null;
            new WorkflowApplication(activity) { Completed = e => failure = e.TerminationException }.Run();
            if (failure != null)
            {
                Console.WriteLine(failure.Message);
                return 1;
            }
            return 0;
        }
    }
}
