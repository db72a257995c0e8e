/*
 * Console entry point that sends X10 on/off commands through a Firecracker sender and keeps the
 * devices that are on in an XML file in the user's isolated storage. A direct command updates that
 * saved list before sending. "shutdown" sends Off to every saved device but keeps the list, so
 * "start" can later resend each saved command. Every change reads the whole list, edits it and
 * rewrites the file.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.IO.IsolatedStorage;
using X10Unified.Senders;

namespace X10Communicator
{
    class Program
    {
        static void Main(string[] args)
        {
            // Only the first argument is checked for "?"; an empty argument list also shows help
            // and sends nothing.
            if (args.Length == 0 || args[0].Contains("?"))
            {
                showHelp();
                return;
            }

            if (args.Length == 1)
            {
                switch (args[0].ToLower())
	            {
                    case "shutdown":
                        // false keeps the saved list, so a later "start" can turn the same devices
                        // back on.
                        TurnOffLights(false);
                        return;
                    case "start":
                        // UpdateList stores only On entries, so start resends On to each device
                        // that was on.
                        List<DeviceSetting> Settings = getSavedSettings();
                        if (Settings.Count == 0)
                            return;
                        
                        Firecracker fc = Firecracker.GetInstance(1);
                        foreach (DeviceSetting setting in Settings)
                        {
                            // A key "B|5" gives house code 'B' and device code 5; a device part
                            // that fails to parse leaves 0.
                            char savedHc = setting.Key.Split('|')[0][0];
                            int.TryParse(setting.Key.Split('|')[1], out int savedDc);
                            fc.SendCommand(savedHc, savedDc, (Firecracker.Commands)Enum.Parse(typeof(Firecracker.Commands), setting.Command));
                        }
                        return;
                } 
            }

            // Arguments are positional "name:value" pairs: house code, device code, command. Only
            // the text after ':' is used, so "-hc:B -dc:5 -c:1" gives 'B', 5 and 1.
            if (args.Length >= 3)
            {
                char hc = args[0].Split(':')[1].ToCharArray(0, 1)[0];
                int.TryParse(args[1].Split(':')[1], out int dc);
                int.TryParse(args[2].Split(':')[1], out int c);

                // The flag is only looked for when there are more than three arguments. It clears
                // the saved list before the new command is recorded, so the new device becomes the
                // only saved entry.
                if (args.Length > 3)
                {
                    foreach (string str in args)
                        if (str == "TurnOffOtherDevices")
                        {
                            TurnOffLights(true);
                        }
                }

                Firecracker.Commands command;
                // A command value that fails to parse becomes 0 and so means Off. Any number other
                // than 0 or 1 ends the run without saving or sending.
                if (c == 1)
                    command = Firecracker.Commands.On;
                else if (c == 0)
                    command = Firecracker.Commands.Off;
                else
                    return;

                // The list is saved before the command is sent to the device.
                UpdateList(hc, dc, command);
                Firecracker fc = Firecracker.GetInstance(1);
                fc.SendCommand(hc, dc, command);
                return;
            }

            showHelp();
        }

        /// <summary>
        /// Keeps at most one entry per address, and only for devices turned On. On replaces or adds
        /// the entry, and Off removes it. With [A|1], On for B|5 gives [A|1, B|5]; then Off for A|1
        /// gives [B|5].
        /// </summary>
        private static void UpdateList(char hc, int dc, Firecracker.Commands command)
        {
            List<DeviceSetting> list = getSavedSettings();
            string Address = hc + "|" + dc;
            bool isAddressInList = false;

            // With an empty list, Off adds nothing and the empty list is still written back.
            if (list.Count == 0 && command == Firecracker.Commands.On)
            {
                list.Add(new DeviceSetting(Address, command.ToString()));
            }
            else
            {
                foreach (DeviceSetting setting in list)
                    if (setting.Key == Address)
                    {
                        // Removing inside the foreach is followed by a break before the next
                        // iteration. A re-added On entry moves to the end of the list.
                        list.Remove(setting);
                        if (command == Firecracker.Commands.On)
                            list.Add(new DeviceSetting(Address, command.ToString()));                        
                        
                        isAddressInList = true;
                        break;
                    }

                if (!isAddressInList && command == Firecracker.Commands.On)
                    list.Add(new DeviceSetting(Address, command.ToString()));
            }

            saveSettings(list);
        }

        private static List<DeviceSetting> getSavedSettings()
        {
            List<DeviceSetting> list = new List<DeviceSetting>();

            IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForAssembly();

            // The exact file name is used as the search pattern. If the file is absent, the loop
            // does nothing and an empty list is returned.
            string[] Files = isoFile.GetFileNames("X10Communicator.xml");
            foreach (string FileName in Files)
            {
                if (FileName == "X10Communicator.xml")
                {
                    XmlSerializer xmlSer = new XmlSerializer(list.GetType());
                    StreamReader sr = new StreamReader(new IsolatedStorageFileStream("X10Communicator.xml", FileMode.Open, isoFile));
                    list = (List<DeviceSetting>)xmlSer.Deserialize(sr);
                    sr.Close();
                }
            }

            return list;
        }
        private static void saveSettings(List<DeviceSetting> list)
        {
            IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForAssembly();
            // FileMode.Create replaces any existing file, so the list written here is the whole
            // saved state.
            IsolatedStorageFileStream isoFileStream = new IsolatedStorageFileStream("X10Communicator.xml", FileMode.Create, isoFile);
            XmlTextWriter xtw = new XmlTextWriter(isoFileStream, null);

            XmlSerializer xmlSer = new XmlSerializer(list.GetType());
            xmlSer.Serialize(xtw, list);
            xtw.Close();
            isoFileStream.Close();         
        }

        /// <summary>
        /// Sends Off to every saved address. Only when removeFromList is true is the list emptied
        /// and saved; otherwise the file is left unchanged.
        /// </summary>
        private static void TurnOffLights(bool removeFromList)
        {
            List<DeviceSetting> list = getSavedSettings();

            if (list.Count == 0)
                return;

            Firecracker fc = Firecracker.GetInstance(1);
            foreach (DeviceSetting setting in list)
            {
                char hc = setting.Key.Split('|')[0][0];
                int.TryParse(setting.Key.Split('|')[1], out int dc);
                fc.SendCommand(hc, dc, Firecracker.Commands.Off);
            }

            if (removeFromList)
            {
                list.Clear();
                saveSettings(list);
            }
        }

        private static void showHelp()
        {
            Console.WriteLine("X10Communicator");
            Console.WriteLine("");
            Console.WriteLine("Usage: x10communicator -hc:<A-P> -dc:<1-16> -c:<0-1>");
            Console.WriteLine("    -hc:    Specifies HouseCode. Valid values are A - P");
            Console.WriteLine("    -dc:    Specicies DeviceCode. Valid values are 1-16");
            Console.WriteLine("    -c:     Specifies the action.  1 = TurnOn, 0 = TurnOff");
            Console.WriteLine("  start     Uses saved values to restore devices before they were shutdown");
            Console.WriteLine("  shutdown  Turns off all devices that were on.  Current state is already saved.");
            Console.WriteLine("  TurnOffOtherDevices   Turns off other devices when turning on another one");
            Console.WriteLine("");
        }
    }
}
