/*
 * Runs Actions.KillProcess against a shell script that records its arguments, and checks that the
 * machine comes first, as a UNC name.
 */
using System.IO;
using System.Threading;
using TeamDeploy.Tasks.Internal;
using Xunit;

namespace TeamDeploy.Tests
{
    public class ActionsTests
    {
        [Fact]
        public void KillProcessAddressesTheMachineAsUncName()
        {
            string tool = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pskill");
            // The rename makes the .args file appear only when whole; the loop below waits for it
            // at most 100 times 100 ms.
            File.WriteAllText(tool, "#!/bin/sh\nprintf '%s' \"$*\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            Actions.KillProcess("app.exe", "m1", tool);

            for (int wait = 0; wait < 100 && !File.Exists(tool + ".args"); wait++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(@"\\m1 app.exe", File.ReadAllText(tool + ".args"));
        }
    }
}
