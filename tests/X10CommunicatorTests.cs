/*
 * Runs the built X10Communicator as a child dotnet process and compares its whole standard output,
 * with "\n" line endings, against the commands expected. Calls within one test share a saved
 * device list, so a run such as "start" shows what earlier runs recorded. The asserts expect
 * "-c:1" to switch a device on and record it, "-c:0" to switch it off and drop it, and "start" to
 * send every recorded device On again.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TeamDeploy.Tests
{
    /// <summary>
    /// Runs the built program as a user does, with its isolated storage in a folder of the test's own.
    /// </summary>
    public class X10CommunicatorTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty folder and
        /// no recorded devices.
        /// </summary>
        private readonly string dataHome = Directory.CreateTempSubdirectory().FullName;

        private string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "X10Communicator.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // On Linux, isolated storage lives under XDG_DATA_HOME, so this keeps each test's
            // saved devices apart from the user's.
            start.Environment["XDG_DATA_HOME"] = dataHome;
            using (Process program = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child;
                // every run, even help, must exit with 0.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                Assert.Equal(0, program.ExitCode);
                return output;
            }
        }

        [Fact]
        public void SwitchesADeviceAndRecordsIt()
        {
            Assert.Equal("COM1 A3 On\n", Run("-hc:A", "-dc:3", "-c:1"));
            Assert.Equal("COM1 A3 On\n", Run("start"));
            Assert.Equal("COM1 A3 Off\n", Run("-hc:A", "-dc:3", "-c:0"));
            Assert.Equal("", Run("start"));
        }

        [Fact]
        public void TurnOffOtherDevicesLeavesOnlyTheNewOne()
        {
            Run("-hc:A", "-dc:3", "-c:1");
            Run("-hc:B", "-dc:5", "-c:1");

            // Every recorded device is switched off, in recording order, before the new one is
            // switched on; afterwards only C1 remains recorded.
            Assert.Equal("COM1 A3 Off\nCOM1 B5 Off\nCOM1 C1 On\n", Run("-hc:C", "-dc:1", "-c:1", "TurnOffOtherDevices"));
            Assert.Equal("COM1 C1 On\n", Run("start"));
        }

        [Fact]
        public void StartSendsTheSavedDevicesAgain()
        {
            Run("-hc:A", "-dc:3", "-c:1");
            Run("-hc:P", "-dc:16", "-c:1");

            // Device 16 and house code P are accepted, and devices come back in the order they
            // were recorded.
            Assert.Equal("COM1 A3 On\nCOM1 P16 On\n", Run("start"));
        }

        [Fact]
        public void ShutdownSwitchesOffAndKeepsTheList()
        {
            Run("-hc:A", "-dc:3", "-c:1");

            // Shutdown sends Off for each recorded device but keeps the record, so start switches
            // it on again.
            Assert.Equal("COM1 A3 Off\n", Run("shutdown"));
            Assert.Equal("COM1 A3 On\n", Run("start"));
        }

        [Fact]
        public void UnknownCommandSendsAndSavesNothing()
        {
            // Command 2 is neither on nor off: nothing is sent, nothing is recorded, and the
            // program still exits with 0.
            Assert.Equal("", Run("-hc:A", "-dc:3", "-c:2"));
            Assert.Equal("", Run("start"));
        }

        [Theory]
        [InlineData()]
        [InlineData("?")]
        [InlineData("-hc:A", "-dc:3")]
        public void PrintsTheHelp(params string[] args)
        {
            // No arguments, "?", and a device without a command all print the help text.
            Assert.StartsWith("X10Communicator\n\nUsage:", Run(args));
        }
    }
}
