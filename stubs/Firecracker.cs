// Stand-in for X10Unified.Senders.Firecracker, the library of the Firecracker (CM17A) serial
// device, which no registry here serves: each command is written as one line, such as
// "COM1 A3 On", instead of being sent to the serial port.
using System;

namespace X10Unified.Senders
{
    public class Firecracker
    {
        public enum Commands
        {
            On,
            Off
        }

        private static Firecracker instance;
        private readonly int comPort;

        private Firecracker(int comPort)
        {
            this.comPort = comPort;
        }

        public static Firecracker GetInstance(int comPort)
        {
            return instance ?? (instance = new Firecracker(comPort));
        }

        public void SendCommand(char houseCode, int deviceCode, Commands command)
        {
            Console.WriteLine("COM" + comPort + " " + houseCode + deviceCode + " " + command);
        }
    }
}
