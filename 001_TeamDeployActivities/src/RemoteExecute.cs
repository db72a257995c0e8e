/*
 * Runs a command on a target machine through a remote-execution tool given by path, and logs the
 * tool's output. When WaitForExit is true, the activity waits for the command and treats a
 * non-zero exit code as an error unless IgnoreExitCode parses as true. Otherwise the tool gets -d,
 * and the activity reports success without looking at any exit code.
 */
using System;
using System.Activities;
using System.Diagnostics;
using System.IO;
using Microsoft.TeamFoundation.Build.Client;

namespace TeamDeploy.Activities
{
  [BuildActivity(HostEnvironmentOption.Controller)]
  public sealed class RemoteExecute : CustomActivityBase
  {
    [RequiredArgument]
    public InArgument<string> TargetMachine { get; set; }
    [RequiredArgument]
    public InArgument<string> RemoteCommand { get; set; }
    [RequiredArgument]
    public InArgument<string> RemoteExecutePathFilename { get; set; }
    public InArgument<string> OptionalParamters { get; set; }
    /// <summary>
    /// An unset argument reads as false, so by default the activity does not wait.
    /// </summary>
    public InArgument<bool> WaitForExit { get; set; }

    protected override void Execute(CodeActivityContext context)
    {

      try
      {
        string targetMachine = context.GetValue(TargetMachine);
        string remoteCommand = context.GetValue(RemoteCommand);
        string remoteExecutePathFilename = context.GetValue(RemoteExecutePathFilename);
        string optionalParamters = context.GetValue(OptionalParamters);
        bool waitForExit = context.GetValue(WaitForExit);
          bool ignoreExitCode = false;
          bool.TryParse(context.GetValue(IgnoreExitCode), out ignoreExitCode);

        // The tool path is checked on this machine before anything starts, so a wrong path fails
        // with this message rather than a process start error.
        if (!File.Exists(remoteExecutePathFilename))
        {
          throw new ArgumentException("RemoteExecute does not exists at: " + remoteExecutePathFilename);
        }

          string psExecOptions = " -i 0 -s -accepteula ";
          if (!waitForExit)
          {
              psExecOptions += "-d ";
          }

        // For WEB1, app.exe, /x and no wait this builds \\WEB1 -i 0 -s -accepteula -d app.exe /x;
        // a null OptionalParamters concatenates as empty and leaves a trailing space.
        string arguments = "\\\\" + targetMachine + psExecOptions + remoteCommand + " " + optionalParamters;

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
            // ReadToEnd returns only when the tool closes its output, so this blocks until then in
            // both modes.
            string output = remoteExecute.StandardOutput.ReadToEnd();
            LogMessage(context, "RemoteExecute Output:" + output);
          }
          catch (Exception ex)
          {
            // log error
            LogMessage(context, ex.ToString());
            throw ex;
          }

            if (waitForExit)
            {
                remoteExecute.WaitForExit();

                // ExitCode is read only after WaitForExit, the one point where the process is sure
                // to have exited.
                if (remoteExecute.ExitCode != 0)
                {
                    string exitMessage = "Executing " + remoteCommand + " on " + targetMachine + " returned code:" + remoteExecute.ExitCode;
                    if (ignoreExitCode)
                    {
                        LogMessage(context, exitMessage);
                    }
                    else
                    {
                        throw new Exception(exitMessage);
                    }
                }
            }
        }

        LogMessage(context, "Executing " + remoteCommand + " on " + targetMachine + " completed successfully.");
      }
      catch (Exception ex)
      {
        throw;
      }
    }
  }
}
