/*
 * Asks a target machine's service control manager to stop a named service. It does nothing when
 * the service cannot be stopped, and fails with a "doesn't exist" message when the service's state
 * cannot be read.
 */
using System;
using System.Activities;
using System.ServiceProcess;
using Microsoft.TeamFoundation.Build.Client;

namespace TeamDeploy.Activities
{
  [BuildActivity(HostEnvironmentOption.Controller)]
  public sealed class StopService : CustomActivityBase
  {
    public InArgument<string> ServiceName { get; set; }
    public InArgument<string> TargetMachine { get; set; }

    protected override void Execute(CodeActivityContext context)
    {

      string serviceName = context.GetValue(ServiceName);
      string targetMachine = context.GetValue(TargetMachine);

      try
      {
        using var serviceController = new ServiceController(serviceName, targetMachine);

        try
        {
          // CanStop is false for a service that is already stopped, so that case returns quietly;
          // reading it throws when the service cannot be found, which the catch turns into the
          // message it raises.
          if (!serviceController.CanStop)
          {
            return;
          }
        }
        catch(Exception ex)
        {
          throw new Exception("Stop Service: " + serviceName + " on " + targetMachine + " doesn't exist.");
        }

        if (serviceController != null && serviceController.CanStop)
        {
          // Stop sends the request without waiting for the service to reach the stopped state.
          serviceController.Stop();
        }
      }
      catch (Exception ex)
      {
        throw;
      }
    }
  }//class
}//namespace
