namespace TeamDeploy.Activities
{
    using System;
    using System.Activities;
    using System.ServiceProcess;
    using Microsoft.TeamFoundation.Build.Client;

    /// <summary>
    /// Start Remote Windows Service
    /// </summary>
    [BuildActivity(HostEnvironmentOption.Controller)]
    public sealed class StartService : CustomActivityBase
    {
        /// <summary>
        /// Service Name to Start
        /// </summary>
        public InArgument<string> ServiceName { get; set; }

        /// <summary>
        /// Target machine where the deploy occurs
        /// </summary>
        public InArgument<string> TargetMachine { get; set; }


        /// <summary>
        /// Executes the current activity.
        /// </summary>
        /// <param name="context">The context within which the current activity is executed.</param>
        protected override void Execute(CodeActivityContext context)
        {
            try
            {
                string serviceName = context.GetValue(this.ServiceName);
                string targetMachine = context.GetValue(this.TargetMachine);
                // These arguments are not marked required, so a null or empty name or machine
                // surfaces only here, as an exception from the controller.
                using ServiceController ctl = new ServiceController(serviceName, targetMachine);
                // Start returns once the request is sent and does not wait for the service to
                // reach Running; an already running service makes it throw.
                ctl.Start();
            }
            catch (System.Exception)
            {
                throw;
            }
        }
    }
}
