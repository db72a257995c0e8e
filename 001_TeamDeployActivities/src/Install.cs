namespace TeamDeploy.Activities
{
    using System;
    using System.Activities;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.TeamFoundation.Build.Client;
    using Microsoft.TeamFoundation.Build.Workflow.Activities;
    /// <summary>
    /// Installs the specified MSI on the target machine
    /// </summary>
    [BuildActivity(HostEnvironmentOption.Controller)]
    public sealed class Install : CustomActivityBase
    {
        /// <summary>
        /// Path of the MSI file to install
        /// </summary>
        [RequiredArgument]
        public InArgument<string> MSIPathFilename { get; set; }

        /// <summary>
        /// Optional arguments to MSI
        /// </summary>
        public InArgument<string> ExtraArgs { get; set; }

        /// <summary>
        /// Target machine where the deploy occurs
        /// </summary>
        [RequiredArgument]
        public InArgument<string> TargetMachine { get; set; }

        /// <summary>
        /// Remote execute Psexec path
        /// </summary>
        [RequiredArgument]
        public InArgument<string> RemoteExecutePathFilename { get; set; }

        /// <summary>
        /// Optionally Override msi extra args
        /// </summary>
        public InArgument<string> OverrideDefaultArgs { get; set; }
        /// <summary>
        /// Executes the current activity.
        /// </summary>
        /// <param name="context">The context within which the current activity is executed.</param>
        protected override void Execute(CodeActivityContext context)
        {
            try
            {
                // Every argument is read before anything starts, so a missing executable is
                // reported before any remote call is made.
                string msiPathFilename=context.GetValue(this.MSIPathFilename);
                string extraArgs = context.GetValue(this.ExtraArgs);
                string targetMachine = context.GetValue(this.TargetMachine);
                string remoteExecutePath = context.GetValue(this.RemoteExecutePathFilename);
                string overrideDefaultArgs = context.GetValue(this.OverrideDefaultArgs);
                bool ignoreExitCode = false;
                // A null or unparsable value leaves ignoreExitCode false.
                bool.TryParse(context.GetValue(this.IgnoreExitCode), out ignoreExitCode);
                if (!(File.Exists(remoteExecutePath)))
                {
                    throw new System.ArgumentException("RemoteExecute does not exist at", "RemoteExecutePathFilename");
                }
                // The default passes /i, so an override replaces the install switch as well and
                // must carry its own action.
                string msiArgs = "/qb! /i";
                if (overrideDefaultArgs!=null && overrideDefaultArgs.Length>0)
                {
                    msiArgs = overrideDefaultArgs;
                }
                // For target web01, the default switches, path C:\a.msi and extra args X=1, this
                // gives: \\web01 -i 0 -s -accepteula msiexec.exe /qb! /i "C:\a.msi" X=1. A null
                // ExtraArgs concatenates as empty text.
                string args = "\\\\" + targetMachine + " -i 0 -s -accepteula msiexec.exe " + msiArgs + " \"" + msiPathFilename + "\" " + extraArgs;
                using (System.Diagnostics.Process myProcess = new System.Diagnostics.Process())
                {
                    myProcess.StartInfo.FileName = remoteExecutePath;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    myProcess.StartInfo.UseShellExecute = false;
                    myProcess.StartInfo.ErrorDialog = false;
                    myProcess.StartInfo.CreateNoWindow = true;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.StartInfo.Arguments = args;
                    
                    try
                    {
                        myProcess.Start();
                        // Output is read to the end before waiting, so the child cannot block on a
                        // full output pipe while this thread waits for it to exit.
                        string output = myProcess.StandardOutput.ReadToEnd();
                        myProcess.WaitForExit();
                        LogMessage(context, "Install Output:" + output);
                    }
                    catch (Exception ex)
                    {
                        LogMessage(context, ex.ToString());
                        throw ex;
                    }
                    // Unless IgnoreExitCode is "true", any nonzero code returned through the remote
                    // tool fails the activity, so msiexec codes that mean success with a reboot also
                    // fail it.
                    if (myProcess.ExitCode != 0 && !ignoreExitCode)
                    {
                        throw new System.Exception("failed to deploy msi to " + targetMachine);
                    }
                }
            }
            catch(Exception)
            {
                throw; 
            }
        }
    }
}
