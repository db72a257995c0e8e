/*
 * Uninstalls one product by code on a target machine by running msiexec there through the
 * remote-execution tool at the given path, waiting for it and logging its output. A non-zero exit
 * code fails the activity unless IgnoreExitCode parses as true, in which case it is only logged. A
 * missing tool or a failure to start it also fails the activity.
 */
using System;
using System.Activities;
using System.Diagnostics;
using System.IO;
using Microsoft.TeamFoundation.Build.Client;

namespace TeamDeploy.Activities
{
  [BuildActivity(HostEnvironmentOption.Controller)]
  public sealed class Uninstall : CustomActivityBase
  {
    [RequiredArgument]
    public InArgument<string> ProductCode { get; set; }
    [RequiredArgument]
    public InArgument<string> TargetMachine { get; set; }
    [RequiredArgument]
    public InArgument<string> RemoteExecutePathFilename { get; set; }

    protected override void Execute(CodeActivityContext context)
    {

      string productCode = context.GetValue(ProductCode);
      string targetMachine = context.GetValue(TargetMachine);
      string remoteExecutePathFilename = context.GetValue(RemoteExecutePathFilename);

      bool ignoreExitCode = false;
      // TryParse leaves false for a null or unparsable value, so failing on a non-zero exit is the
      // default.
      bool.TryParse(context.GetValue(IgnoreExitCode), out ignoreExitCode);

      try
      {
        if(!File.Exists(remoteExecutePathFilename))
        {
          throw new ArgumentException("RemoteExecute does not exists at: " + remoteExecutePathFilename);
        }

        const string uninstallArgs = "/qn /x";
          // For WEB1 this gives \\WEB1 -i 0 -s -accepteula msiexec.exe /qn /x followed by the
          // product code. Here /x removes the product and /qn runs msiexec with no user interface,
          // so nothing waits for input on the remote machine.
          string arguments = "\\\\" + targetMachine + " -i 0 -s -accepteula msiexec.exe " + uninstallArgs + " " + productCode;
      
        using (var remoteExecute = new Process())
        {
          remoteExecute.StartInfo.FileName = remoteExecutePathFilename;
          remoteExecute.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
          remoteExecute.StartInfo.UseShellExecute = false;
          remoteExecute.StartInfo.ErrorDialog = false;
          remoteExecute.StartInfo.CreateNoWindow = true;
          remoteExecute.StartInfo.RedirectStandardOutput = true;
          remoteExecute.StartInfo.Arguments = arguments;
          try
          {
              remoteExecute.Start();
            // Output is drained before WaitForExit so the tool cannot block on a full pipe while
            // this thread waits.
            string output = remoteExecute.StandardOutput.ReadToEnd();
            remoteExecute.WaitForExit();
            LogMessage(context, "Uninstall Output:" + output);
          }
          catch (Exception ex)
          {
            // log error
            LogMessage(context, ex.ToString());
            throw ex;
          }

          // Reached only after WaitForExit, so ExitCode is available.
          if (remoteExecute.ExitCode != 0)
          {
            string exitMessage = "Uninstalling " + productCode + " on " + targetMachine + " returned code:" + remoteExecute.ExitCode;
              if (ignoreExitCode)
              {
                  LogMessage(context, exitMessage);
              }
              else
              {
                  throw new Exception(exitMessage);
              }
          }
        }//using
      }
      catch (Exception ex)
      {
        throw;
      }

    }//Excute

  }//class
}//namespace
