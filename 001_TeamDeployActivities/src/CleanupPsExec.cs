/*
 * Removes the psexesvc service from a target machine in four steps run one after another. The
 * platform's sc tool is asked to stop the service on the remote machine. A KillProcess activity is
 * then run for the process of the same name and awaited. Next, sc is asked to delete the service.
 * Finally, psexesvc.exe is deleted from the machine's admin$ share if it is there. Exit codes from
 * sc are only logged, so a service that is already stopped or absent does not fail the activity; a
 * failure to start sc is logged and rethrown.
 */
using System;
using System.Activities;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.TeamFoundation.Build.Client;

namespace TeamDeploy.Activities
{
  [BuildActivity(HostEnvironmentOption.Controller)]
  public sealed class CleanupPsExec : CustomActivityBase
  {
    [RequiredArgument]
    public InArgument<string> TargetMachine { get; set; }
    [RequiredArgument]
    public InArgument<string> KillAppPathFilename { get; set; }

    
    protected override void Execute(CodeActivityContext context)
    {

      try
      {
        string targetMachine = context.GetValue(TargetMachine);
        string killAppPathFilename = context.GetValue(KillAppPathFilename);

        // For machine WEB1 this yields \\WEB1 stop psexesvc, the remote form of sc that addresses
        // that machine's service control manager.
        string arguments = "\\\\" + targetMachine + " stop psexesvc";

        using (var process = new Process())
        {
          process.StartInfo.FileName = "sc";
          process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
          process.StartInfo.UseShellExecute = false;
          process.StartInfo.ErrorDialog = false;
          process.StartInfo.CreateNoWindow = true;
          process.StartInfo.RedirectStandardOutput = true;
          process.StartInfo.Arguments = arguments;
          try
          {
            process.Start();
            // Standard output is read to the end before waiting, so sc cannot block on a full
            // output pipe while this thread waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            LogMessage(context, "CleanupPSExec Output:" + output);
          }
          catch (Exception ex)
          {
            // log error
            LogMessage(context, ex.ToString());
            throw ex;
          }

          // ExitCode can only be read once the process has exited, which WaitForExit above
          // ensures.
          LogMessage(context, "Stopping service psexesvc on " + targetMachine + " returned code:" + process.ExitCode);
        }//using
  
        var task = new KillProcess 
                      { 
                        TargetMachine = targetMachine,
                        KillAppPathFilename = killAppPathFilename,
                        ProcessName = "psexesvc",
                        IgnoreExitCode = "true"
                      };

        using var waitHandle = new AutoResetEvent(false);
        // Run starts the child workflow asynchronously; the Completed handler sets the event and
        // WaitOne below blocks until then, so the process kill finishes before the service is
        // deleted. A termination is logged but does not stop the cleanup.
        new System.Activities.WorkflowApplication(task)
              {
                Completed = delegate(WorkflowApplicationCompletedEventArgs e)
                                  {
                                    // Show any exceptions to the user.
                                    if (e.TerminationException != null)
                                    {
                                      LogMessage(context, e.TerminationException.Message);
                                    }
                                    waitHandle.Set();
                                  }
              }.Run();
        waitHandle.WaitOne();


        arguments = "\\\\" + targetMachine + " delete psexesvc";
        using (var process = new Process())
        {
          process.StartInfo.FileName = "sc";
          process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
          process.StartInfo.UseShellExecute = false;
          process.StartInfo.ErrorDialog = false;
          process.StartInfo.CreateNoWindow = true;
          process.StartInfo.RedirectStandardOutput = true;
          process.StartInfo.Arguments = arguments;
          try
          {
            process.Start();

            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            LogMessage(context, "Cleanup PSExec Output:" + output);
          }
          catch (Exception ex)
          {
            // log error
            LogMessage(context, ex.ToString());
            throw ex;
          }
        }//using

        // For machine WEB1 this is \\WEB1\admin$\psexesvc.exe; the file is removed only after the
        // service has been asked to stop and has been deleted.
        string psexesvc = "\\\\" + targetMachine + "\\admin$\\psexesvc.exe";
        if(File.Exists(psexesvc))
        {
          File.Delete(psexesvc);
        }

      }
      catch (Exception ex)
      {
        throw;
      }

    }//Excute

  }//class
}//namespace
