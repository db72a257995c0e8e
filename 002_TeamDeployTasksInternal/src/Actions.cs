/*
 * Starts the executable at the given path with a target machine and process name as arguments,
 * without waiting for it to finish.
 */
namespace TeamDeploy.Tasks.Internal
{
    internal class Actions
    {
        internal static void KillProcess(string ProcessName, string TargetMachine, string PSKillPathFilename)
        {
            System.Diagnostics.Process kill;

            try
            {
                // The arguments become two backslashes, the machine name, a space and the process
                // name; for example, srv01 and notepad give \\srv01 notepad.
                kill = System.Diagnostics.Process.Start(PSKillPathFilename, @"\\" + TargetMachine + " " + ProcessName);
                // Disposing only releases this handle; the started tool keeps running.
                kill.Dispose();
            }
            catch
            {
                throw;
            }
        }
    }
}
