namespace TeamDeploy.Activities
{
    using System;
    using System.Activities;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.TeamFoundation.Build.Client;

    /// <summary>
    /// Kills the specified process on the target machine
    /// </summary>
    [BuildActivity(HostEnvironmentOption.Controller)]
    public sealed class KillProcess : CustomActivityBase
    {


        /// <summary>
        /// Name of the process to kill
        /// </summary>
        [RequiredArgument]
        public InArgument<string> ProcessName { get; set; }

        /// <summary>
        /// Target machine where proces will be terminated.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> TargetMachine { get; set; }

        
        /// <summary>
        /// Path to kill.exe
        /// </summary>
        [RequiredArgument]
        public InArgument<string> KillAppPathFilename { get; set; }

        /// <summary>
        /// Don't treat process kill failure as error.
        /// </summary>
        public InArgument<string> IgnoreExitCode { get; set; }

        /// <summary>
        /// Executes the current activity.
        /// </summary>
        /// <param name="context">The context within which the current activity is executed.</param>
        protected override void Execute(CodeActivityContext context)
        {
            string processName = context.GetValue(this.ProcessName);
            string targetMachine = context.GetValue(this.TargetMachine);
            string killExeWithPath = context.GetValue(this.KillAppPathFilename);
            bool ignoreExitCode = false;
            // A null or unparsable value leaves ignoreExitCode false.
            bool.TryParse(context.GetValue(this.IgnoreExitCode), out ignoreExitCode);
            // The kill tool must exist on the controller, because it is started locally and
            // reaches the target over the network.
            if (!(System.IO.File.Exists(killExeWithPath)))
            {
                throw new System.ArgumentException("KillApp does not exist at", "KillAppPathFilename");
            }
            // For target web01 and process app.exe, this gives: \\web01 -accepteula app.exe. The
            // process name is not quoted, so a name containing spaces becomes several arguments.
            string args = "\\\\" + targetMachine + " -accepteula " + processName;
            using (System.Diagnostics.Process myProcess = new System.Diagnostics.Process())
            {
                myProcess.StartInfo.FileName = killExeWithPath;
                myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.ErrorDialog = false;
                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.StartInfo.RedirectStandardOutput = true;
                myProcess.StartInfo.Arguments = args;
                
                try
                {
                    myProcess.Start();
                    // Output is read fully before waiting, so the tool cannot stall on a full
                    // pipe.
                    string output =myProcess.StandardOutput.ReadToEnd();
                    myProcess.WaitForExit();
                    LogMessage(context, "KillProcess Output:" + output);
                }
                catch (Exception ex)
                {
                    LogMessage(context, ex.ToString());
                    throw ex;
                }
                // A nonzero exit, such as when no matching process is running, is only written to
                // the log when IgnoreExitCode is "true", and fails the activity otherwise.
                if (myProcess.ExitCode != 0 )
                {
                    string msg="Process "+processName+" on "+targetMachine+" returned code:"+ myProcess.ExitCode;
                    if (ignoreExitCode)
                    {
                        this.LogMessage(context, msg);
                    }
                    else
                    {
                        throw new Exception(msg);
                    }
                    
                }
            }
        }
    }
}
