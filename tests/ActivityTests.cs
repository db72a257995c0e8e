/*
 * Drives each deployment activity as the build controller would and treats everything written to
 * Console.Out during a run as the build log, which the tests search for tool command lines and
 * messages. Root is the folder holding TeamDeploy.slnx, and the psexec and pskill scripts under
 * its stubs folder are the default tools. Make, Write and Deploy build activities and script files
 * with fixed values: machine m1, a.msi, app.exe. Failures are read from the exception the workflow
 * ends with, never from an exception thrown by the test call itself.
 */
using System;
using System.Activities;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TeamDeploy.Activities;
using Xunit;

namespace TeamDeploy.Tests
{
    /// <summary>
    /// Runs the activities through WorkflowApplication, as the build controller does, and reads
    /// the build log from standard output; the tests of this one class never run in parallel.
    /// </summary>
    public class ActivityTests
    {
        /// <summary>
        /// Static initializers run in textual order, so Root must stay above Psexec and Pskill;
        /// moved below them, Root would still be null when they are built.
        /// </summary>
        internal static readonly string Root = FindRoot();
        private static readonly string Psexec = Path.Combine(Root, "stubs", "psexec");
        private static readonly string Pskill = Path.Combine(Root, "stubs", "pskill");

        /// <summary>
        /// Runs once, after the field initializers, so Root is already set; the colon separator
        /// suits Unix PATH lists only.
        /// </summary>
        static ActivityTests()
        {
            // CleanupPsExec finds sc through PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test binaries; with no such ancestor, GetDirectoryName returns
            // null at the filesystem root and Path.Combine throws, so the class cannot load.
            while (!File.Exists(Path.Combine(dir, "TeamDeploy.slnx")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        /// <summary>
        /// Console.Out is swapped for a StringWriter around the run and put back in finally even if
        /// Run throws. Completed is called before Run returns, so error holds the activity's
        /// exception, or null when it finished.
        /// </summary>
        private static (Exception Error, string Log) Run(CodeActivity activity)
        {
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            Exception error = null;
            try
            {
                new WorkflowApplication(activity) { Completed = e => error = e.TerminationException }.Run();
            }
            finally
            {
                Console.SetOut(console);
            }
            return (error, log.ToString());
        }

        /// <summary>
        /// Any name other than the three cases gives a RemoteExecute that waits for exit. A null
        /// tool keeps the default tool; ignoreExitCode is passed as text and is not set on
        /// RemoteExecute.
        /// </summary>
        private static CodeActivity Make(string name, string tool = null, string ignoreExitCode = null)
        {
            switch (name)
            {
                case "Install":
                    return new Install { MSIPathFilename = "a.msi", TargetMachine = "m1", RemoteExecutePathFilename = tool ?? Psexec, IgnoreExitCode = ignoreExitCode };
                case "Uninstall":
                    return new Uninstall { ProductCode = "{P}", TargetMachine = "m1", RemoteExecutePathFilename = tool ?? Psexec, IgnoreExitCode = ignoreExitCode };
                case "KillProcess":
                    return new KillProcess { ProcessName = "app.exe", TargetMachine = "m1", KillAppPathFilename = tool ?? Pskill, IgnoreExitCode = ignoreExitCode };
                default:
                    return new RemoteExecute { RemoteCommand = "cmd", TargetMachine = "m1", RemoteExecutePathFilename = tool ?? Psexec, WaitForExit = true };
            }
        }

        /// <summary>
        /// One machine, two MSI steps and a DeleteFolder step listed after both; the delete test
        /// checks it runs once and before the first install.
        /// </summary>
        private const string TwoMsis = "<DeploymentScript><TargetMachines><TargetMachine name='m1' /></TargetMachines><DeploymentSteps><MSI><MSIPathFile>a.msi</MSIPathFile></MSI><MSI><MSIPathFile>b.msi</MSIPathFile></MSI><DeleteFolder path='C:\\App' /></DeploymentSteps></DeploymentScript>";

        private static string Write(string text)
        {
            // Each call makes a new uniquely named file, so two deploys never share a script path.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        private static (Exception Error, string Log) Deploy(string script, string psexec = null)
        {
            // Only the psexec path can be replaced, which lets a test make every install fail with
            // /bin/false.
            return Run(new Deploy { DeployScript = Write(script), KillAppPathFilename = Pskill, RemoteExecutePathFilename = psexec ?? Psexec });
        }

        [Fact]
        public void DeployInstallsOnEveryMachine()
        {
            // Runs the repository's example script, which the asserts expect to target web01 and
            // web02.
            var (error, log) = Run(new Deploy { DeployScript = Path.Combine(Root, "example", "deploy.xml"), KillAppPathFilename = Pskill, RemoteExecutePathFilename = Psexec });

            Assert.Null(error);
            foreach (string machine in new[] { "web01", "web02" })
            {
                Assert.Contains(@"sc \\" + machine + " stop psexesvc", log);
                Assert.Contains(@"psexec \\" + machine + @" -i 0 -s -accepteula msiexec.exe /qb! /i \\build\drops\OrderService.msi INSTALLDIR=C:\Services\Orders", log);
                Assert.Contains("Start service OrderService on " + machine, log);
            }
        }

        [Theory]
        [InlineData("<TargetMachines />", "No target machines were specified")]
        [InlineData("<TargetMachines><TargetMachine name='m1' /></TargetMachines><DeploymentSteps><MSI /></DeploymentSteps>", "One of the machines failed to deploy")]
        public void DeployFailsOnABadScript(string body, string message)
        {
            var (error, _) = Deploy("<DeploymentScript>" + body + "</DeploymentScript>");

            // A successful deploy would leave error null and fail here with a
            // NullReferenceException instead.
            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void DeployFailsWhenAnInstallFails()
        {
            // /bin/false exits with 1, so the first install, a.msi on m1, fails.
            var (error, _) = Deploy(TwoMsis, "/bin/false");

            Assert.Contains("failed to deploy msi to m1", error.Message);
        }

        [Fact]
        public void DeployDeletesOnceBeforeTheFirstInstall()
        {
            var (error, log) = Deploy(TwoMsis);

            Assert.Null(error);
            // Splitting on RMDIR gives one more piece than there are matches, so 2 means exactly
            // one delete.
            Assert.Equal(2, log.Split("RMDIR").Length);
            Assert.True(log.IndexOf("RMDIR") < log.IndexOf("Installing MSI a.msi"));
        }

        [Fact]
        public void TwoDeploysAtOnceKeepTheirOwnScripts()
        {
            // The first deploy's kill step lasts a second, and the second deploy loads its script
            // meanwhile.
            string slowKill = Write("#!/bin/sh\nsleep 1\n");
            // Temporary files are not executable, and the deploy could not start the script
            // without this mode.
            File.SetUnixFileMode(slowKill, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var first = new Deploy { DeployScript = Write("<DeploymentScript><TargetMachines><TargetMachine name='m1' /></TargetMachines><DeploymentSteps><KillProcess name='app.exe' /><MSI><MSIPathFile>a.msi</MSIPathFile></MSI></DeploymentSteps></DeploymentScript>"), KillAppPathFilename = slowKill, RemoteExecutePathFilename = Psexec };
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                // The first deploy runs on a pool thread; the 300 ms pause puts the second
                // deploy's script load inside the first one's 1-second kill step.
                Task slow = Task.Run(() => new WorkflowApplication(first).Run());
                Thread.Sleep(300);
                new WorkflowApplication(new Deploy { DeployScript = Write("<DeploymentScript><TargetMachines><TargetMachine name='m2' /></TargetMachines><DeploymentSteps><MSI><MSIPathFile>b.msi</MSIPathFile></MSI></DeploymentSteps></DeploymentScript>"), KillAppPathFilename = Pskill, RemoteExecutePathFilename = Psexec }).Run();
                slow.Wait();
            }
            finally
            {
                Console.SetOut(console);
            }

            // The first deploy must still install its own a.msi on m1, and b.msi from the second
            // script must never be installed on m1.
            Assert.Contains("Installing MSI a.msi on m1", log.ToString());
            Assert.DoesNotContain("b.msi on m1", log.ToString());
        }

        [Fact]
        public void DeployCleansUpOnlyWhenTheScriptSaysSo()
        {
            // A script with only a kill step; the absence of psexesvc shows no cleanup of the
            // remote service ran.
            var (error, log) = Deploy("<DeploymentScript><TargetMachines><TargetMachine name='m1' /></TargetMachines><DeploymentSteps><KillProcess name='app.exe' /></DeploymentSteps></DeploymentScript>");

            Assert.Null(error);
            Assert.Contains(@"pskill \\m1 -accepteula app.exe", log);
            Assert.DoesNotContain("psexesvc", log);
        }

        /// <summary>
        /// The default installer switches are /qb! /i for install and /qn /x for uninstall.
        /// </summary>
        [Theory]
        [InlineData("Install", @"psexec \\m1 -i 0 -s -accepteula msiexec.exe /qb! /i a.msi")]
        [InlineData("Uninstall", @"psexec \\m1 -i 0 -s -accepteula msiexec.exe /qn /x {P}")]
        [InlineData("KillProcess", @"pskill \\m1 -accepteula app.exe")]
        [InlineData("RemoteExecute", @"psexec \\m1 -i 0 -s -accepteula cmd")]
        public void ActivityRunsItsCommandLine(string name, string commandLine)
        {
            var (error, log) = Run(Make(name));

            Assert.Null(error);
            Assert.Contains(commandLine, log);
        }

        [Fact]
        public void InstallOverrideReplacesTheDefaultArgs()
        {
            var (_, log) = Run(new Install { MSIPathFilename = "a.msi", TargetMachine = "m1", RemoteExecutePathFilename = Psexec, OverrideDefaultArgs = "/qn /i" });

            // The override takes the place of /qb! /i rather than being appended to it.
            Assert.Contains("msiexec.exe /qn /i a.msi", log);
        }

        [Fact]
        public void RemoteExecuteWithoutWaitingPassesD()
        {
            var (_, log) = Run(new RemoteExecute { RemoteCommand = "cmd", TargetMachine = "m1", RemoteExecutePathFilename = Psexec, WaitForExit = false });

            // Without waiting, -d goes just before the remote command.
            Assert.Contains(@"psexec \\m1 -i 0 -s -accepteula -d cmd", log);
        }

        [Theory]
        [InlineData("Install")]
        [InlineData("Uninstall")]
        [InlineData("RemoteExecute")]
        public void MissingRemoteExecuteToolFails(string name)
        {
            // IsType requires exactly ArgumentException, not a subclass; KillProcess is not
            // covered by this case.
            var (error, _) = Run(Make(name, "/nonexistent/psexec"));

            Assert.IsType<ArgumentException>(error);
        }

        [Theory]
        [InlineData("Install", null, true)]
        [InlineData("Install", "true", false)]
        [InlineData("Uninstall", null, true)]
        [InlineData("Uninstall", "true", false)]
        [InlineData("KillProcess", null, true)]
        [InlineData("KillProcess", "true", false)]
        public void NonZeroExitFailsUnlessIgnored(string name, string ignoreExitCode, bool fails)
        {
            // /bin/false exits nonzero; a null IgnoreExitCode lets that fail the activity, while
            // "true" lets it finish.
            var (error, _) = Run(Make(name, "/bin/false", ignoreExitCode));

            Assert.Equal(fails, error != null);
        }

        [Theory]
        [InlineData("Start")]
        [InlineData("Stop")]
        public void ServiceActivityAsksTheTargetMachine(string request)
        {
            CodeActivity activity = request == "Start"
                ? new StartService { ServiceName = "Svc", TargetMachine = "m1" }
                : new StopService { ServiceName = "Svc", TargetMachine = "m1" };

            // The service requests come out as log lines naming the request, the service and the
            // machine.
            var (error, log) = Run(activity);

            Assert.Null(error);
            Assert.Contains(request + " service Svc on m1", log);
        }

        [Fact]
        public void CleanupPsExecStopsKillsAndDeletesTheService()
        {
            // Only the presence of each of the three lines is checked, not their order.
            var (error, log) = Run(new CleanupPsExec { TargetMachine = "m1", KillAppPathFilename = Pskill });

            Assert.Null(error);
            Assert.Contains(@"sc \\m1 stop psexesvc", log);
            Assert.Contains(@"pskill \\m1 -accepteula psexesvc", log);
            Assert.Contains(@"sc \\m1 delete psexesvc", log);
        }
    }
}
