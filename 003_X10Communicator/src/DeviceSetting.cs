/*
 * Holds one saved device entry: a key in the "housecode|devicecode" form that Program builds, and
 * a command name stored as text. The parameterless constructor lets XmlSerializer recreate it.
 */
using System;

namespace X10Communicator
{
    [Serializable()]
    public class DeviceSetting
    {
        private string key;
        private string command;

        public DeviceSetting()
        {}
        public DeviceSetting(string Key, string Command)
        {
            key = Key;
            command = Command;
        }

        public string Key
        {
            get { return key; }
            set { key = value; }
        }

        public string Command
        {
            get { return command; }
            set { command = value; }
        }
    }
}
