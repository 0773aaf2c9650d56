/*
 * Finds a connected device with one of two bundled command-line tools, reads its firmware name and
 * version, chooses a firmware file from a tab-separated table, and runs the same tool to flash
 * that file. Main calls CheckDevice, QueryFirmware, CheckFirmwareVersion and UpdateFirmware in
 * that order, and each step returns null or a nonzero code that stops the chain. The tools report
 * back only through files they write in the working directory ("update.log" and "dump"), which are
 * read right after each tool process exits. Static flags set from the arguments are shared by
 * every step and decide whether the program pauses for keys and how the HID tool is run.
 */
using System;
using System.IO;
using System.Management;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FirmwareUpdater
{
    partial class Program
    {
        /// <summary>
        /// Win32 message id that RunHIDTool sends to ask the tool's console window to close.
        /// </summary>
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Returns the handle of a top-level window by class and title; a null class name matches
        /// windows of any class.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Set by "-r"; only UpdateFirmware reads it, and only when the HID tool was chosen, to
        /// switch to a forced-reset update run through RunHIDTool.
        /// </summary>
        private static bool bHidToolReset = false;
        /// <summary>
        /// Set by "-i"; when true, the exit pauses are skipped and CheckDevice returns null instead
        /// of waiting for Enter, while the prompts in CheckFirmwareVersion still read keys.
        /// </summary>
        private static bool isUnattended = false;
        /// <summary>
        /// Overridden by "-w&lt;seconds&gt;"; RunHIDTool is its only reader, as the time it waits
        /// before closing the tool's window.
        /// </summary>
        private static int maxWaitTime = 10000; // ms


        /// <summary>
        /// The flags are matched against whole arguments, so "-i" and "-r" must each be passed as
        /// separate arguments.
        /// </summary>
        static int Main(string[] args)
        {
            // if '-i' is specified, the program run in unattended mode
            isUnattended = args.Contains("-i");

            // if reset option is specified, vmmHidTool will reset the vmm device after firmware udpate
            bHidToolReset = args.Contains("-r");

            foreach (var item in args)
            {
                // Any argument containing "-w" anywhere matches, and everything after its first
                // two characters is read as seconds: "-w30" gives 30000 ms. A later match
                // overrides an earlier one, and a bare "-w" or a non-numeric suffix makes
                // Convert.ToInt32 throw.
                if (item.Contains("-w"))
                {
                    maxWaitTime = Convert.ToInt32(item.Substring(2)) * 1000;
                }
            }

            // Firstly, check whether there are any VMM devices and identify the signal tool used to process the update.
            string? toolUsed = CheckDevice();
            if (string.IsNullOrEmpty(toolUsed))
            {
                if (!isUnattended)
                    hitKeyToExit();
                return -1;
            }

            // Secondly, check the current firmware version and get the firmware updater path that should  be used.
            (string? fileName, string deviceVersion) = QueryFirmware(toolUsed);
            // QueryFirmware returns both values null together, so checking fileName alone also
            // guarantees deviceVersion is set here.
            if (fileName == null)
            {
                if (!isUnattended)
                    hitKeyToExit();
                return -2;
            }

            (string fwFileUsed, string currentFwVer) = CheckFirmwareVersion((fileName, deviceVersion));
            // A null file covers every stop in CheckFirmwareVersion: no table row, already up to
            // date, a declined downgrade, or an empty file column.
            if (fwFileUsed == null)
            {
                if (!isUnattended)
                    hitKeyToExit();
                return -3;
            }

            // Lastly, update the firmware for the deivce to the latest version and check the result.
            // there are two modes can work , with new added tool vmmDPTool only support Reset mode
            int res = UpdateFirmware(toolUsed, (fwFileUsed, currentFwVer));
            if (res != 0)
            {
                if (!isUnattended)
                    hitKeyToExit();
            }
            else
            {
                if (!isUnattended)
                    hitKeyToExitWithReminder();
            }

            // Exit codes are -1 for no device (or an unreadable VID/PID table or a WMI error), -2
            // for an unreadable dump, -3 for no firmware to apply, -4 for a failed update, and 0
            // for success.
            return res;
        }

        static void hitKeyToExit()
        {
            /* Keep the console window open. */
            Console.WriteLine("Please hit any key to exit the program.\n");
            Console.ReadKey();
        }

        static void hitKeyToExitWithReminder()
        {
            /* Keep the console window open. */
            Console.WriteLine("Please unplug and plug your product to enable the new firmware.\n");
            Console.WriteLine("Please hit any key to exit the program.\n");
            Console.ReadKey();
        }

        /// <summary>
        /// Returns true when any present USB device's hardware ID contains the VID and PID of the
        /// same table row. An unreadable table or a WMI failure ends the whole process with exit
        /// code -1 rather than returning.
        /// </summary>
        static bool CheckUSBVidPid()
        {
            string tableFile = "VMM_Firmware_VID_PID_Table.txt";
            var VIDs = new List<string>();
            var PIDs = new List<string>();

            try
            {
                using (StreamReader reader = new StreamReader(tableFile))
                {
                    string? line;

                    while ((line = reader.ReadLine()) != null)
                    {
                        // Every line containing the text "VID" or "PID" is skipped, not only the
                        // header line.
                        if (line.Contains("VID") || line.Contains("PID"))
                            continue;

                        string[] data = line.Split('\t');
                        // Lines without exactly two tab-separated fields are ignored; if none
                        // qualify, the lists stay empty and the method returns false.
                        if (data.Length == 2)
                        {
                            VIDs.Add(data[0].Trim());
                            PIDs.Add(data[1].Trim());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("The file VMM_Firmware_VID_PID_Table.txt could not be read.\n Please email support@northwind.example for further assistance if your product is made by Northwind Devices.\n");
                // Let's check the exception information
                Console.WriteLine(e.Message);
                if (!isUnattended)
                    hitKeyToExit();
                Environment.Exit(-1);
            }

            var wmiQuery = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity WHERE Caption LIKE '%USB%'");
            string usbDevicesInfo = string.Empty;

            try
            {
                foreach (ManagementObject obj in wmiQuery.Get())
                {
                    var caption = obj.GetPropertyValue("Caption")?.ToString() ?? "No Caption";
                    var hardwareIDs = obj.GetPropertyValue("HardwareID") as string[];

                    if (hardwareIDs != null)
                    {
                        foreach (var hardwareID in hardwareIDs)
                        {
                            for (int i = 0; i < VIDs.Count; i++)
                            {
                                // VID and PID are matched by index, so both must come from the
                                // same row, and substring matching means a row "1234<TAB>5678"
                                // matches an ID such as "USB\VID_1234&PID_5678".
                                if (hardwareID.Contains(VIDs[i]) && hardwareID.Contains(PIDs[i]))
                                    return true;
                            }
                        }
                    }
                }
            }
            catch (ManagementException e)
            {
                Console.WriteLine("An error occurred while querying for WMI data: " + e.Message);
                if (!isUnattended)
                    hitKeyToExit();
                Environment.Exit(-1);
            }

            return false;
        }

        // There are two tools to check the device
        static string? CheckDevice()
        {
            // The paths are relative to the working directory, and the HID tool is tried first
            // because it occupies index 0.
            string[] vmmTools = new string[] { "bin\\VmmHIDTool.exe", "bin\\VmmDPTool64.exe" };
            StringCollection commands = new StringCollection();
            commands.AddRange(vmmTools);

            // With no VID/PID match present, index 0 (the HID tool) is removed, so only the DP
            // tool is tried.
            if (!CheckUSBVidPid())
            {
                commands.RemoveAt(0);
            }

            // Each tool runs a silent version check and then update.log is inspected; the first
            // tool whose log shows a real version is returned.
            foreach (var cmd in commands)
            {
                // vmmDPTool only for Reset mode
                RunCommand(cmd, "-s -v");

                if (IsDeviceDetected("update.log"))
                    return cmd;
            }

            Console.WriteLine("Error: No updateable devices found. \nPlease insert Northwind Devices Product to your Windows PC and connect it to a monitor. Once connected, press 'Enter' to continue or 'Ctrl-C' to quit.");
            if (isUnattended)
                return null;
            // Keys other than Enter are read and ignored.
            while (Console.ReadKey().Key != ConsoleKey.Enter) { }
            // If no tool finds a device, this waits for Enter and recurses, so outside unattended
            // mode the method returns only once a device is detected or the user quits with Ctrl-C.
            return CheckDevice();
        }

        /// <summary>
        /// Runs without the shell so standard output can be redirected and no window appears; it
        /// returns only after the process exits, and its exit code is not looked at because results
        /// are read from files afterwards.
        /// </summary>
        static void RunCommand(string command, string arguments)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(startInfo))
            {
                // The output is read so that a full pipe can't block the tool; the wait has no
                // timeout, so a hung tool blocks the program.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Uses the shell so the tool gets its own visible console window; output is not
        /// redirected.
        /// </summary>
        static void RunHIDTool(string command, string arguments)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                UseShellExecute = true
            };

            using (Process process = Process.Start(startInfo)!)
            {
                // After a forced reset VmmHIDTool keeps its window open, so it is closed once
                // maxWaitTime is over; the title of a console window is its program's full path.
                if (!process.WaitForExit(maxWaitTime))
                {
                    // FindWindow looks for a window titled with the tool's full path; after
                    // WM_CLOSE, the untimed WaitForExit waits until the process has actually
                    // ended.
                    IntPtr hWnd = FindWindow(null, Path.GetFullPath(command));
                    SendMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Only the first line is read, and "Ver0.00.000" in it means no device; a missing file
        /// gives false, and an empty file gives a null line on which Contains throws.
        /// </summary>
        static bool IsDeviceDetected(string logFile)
        {
            // VmmHIDTool examines all HIDs and rebuilds the update.log file every time by default.
            if (File.Exists(logFile))
            {
                string firstLine = File.ReadLines(logFile).FirstOrDefault();
                return !firstLine.Contains("Ver0.00.000");
            }
            return false;
        }

        /// <summary>
        /// Runs the tool's dump command, then reads the "dump" file it writes. Returns (name,
        /// version) only when both lines are present and non-empty, otherwise (null, null).
        /// </summary>
        static (string?, string?) QueryFirmware(string toolUsed)
        {
            RunCommand(toolUsed, "-s -dump");
            string dumpFile = "dump";

            if (File.Exists(dumpFile))
            {
                string[] lines = File.ReadAllLines(dumpFile);
                // The value is the text after the last colon, so "Firmware version: V.2.105" gives
                // "V.2.105"; a value that itself contains a colon keeps only its tail.
                string productName = lines.FirstOrDefault(line => line.StartsWith("Firmware name:"))?.Split(':').Last().Trim();
                string firmware = lines.FirstOrDefault(line => line.StartsWith("Firmware version:"))?.Split(':').Last().Trim();

                if (!string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(firmware))
                    return (productName, firmware);
            }

            return (null, null);
        }

        /// <summary>
        /// Returns true when currentVersion is newer than newVersion, despite the parameter order.
        /// Text after the first '_' is ignored, cell 0 is skipped, cell 1 is compared as an
        /// integer, then only the second-to-last and last digits of cell 2. Example: "V.2.105"
        /// against "V.2.103" gives true because 5 &gt; 3.
        /// </summary>
        static bool IsNewerVersion(string currentVersion, string newVersion)
        {
            // Needs at least three dot-separated cells, with cell 2 at least two characters long,
            // or indexing throws; int.Parse throws on non-digits. Example: "V.2.105_b" becomes
            // "V.2.105", cells ["V","2","105"].
            currentVersion = currentVersion.Split('_')[0];
            newVersion = newVersion.Split('_')[0];
            var curCells = currentVersion.Split('.');
            var newCells = newVersion.Split('.');
            var curMajor = int.Parse(curCells[1]);
            var curMinor = curCells[2];

            int newMajor = int.Parse(newCells[1]);
            string newMinor = newCells[2];
            // A higher major decides at once: "V.3.010" against "V.2.999" returns true without
            // looking at the minor digits.
            if (newMajor > curMajor)
                return false;
            if (newMajor < curMajor)
                return true;

            // Only the last two characters of the minor cell count, so "V.2.205" against "V.2.105"
            // reaches the end and returns false.
            int curSecLast = int.Parse(curMinor[curMinor.Length - 2].ToString());
            int newSecLast = int.Parse(newMinor[newMinor.Length - 2].ToString());
            if (newSecLast > curSecLast)
                return false;
            if (newSecLast < curSecLast)
                return true;

            int curLast = int.Parse(curMinor[curMinor.Length - 1].ToString());
            int newLast = int.Parse(newMinor[newMinor.Length - 1].ToString());
            if (newLast > curLast)
                return false;
            if (newLast < curLast)
                return true;

            return false;
        }

        /// <summary>
        /// Reads VMM_Firmware_Table.txt, skips its first row, and takes the first row whose column
        /// 0 matches the device name. Column 1 is the target version, column 2 the Windows file and
        /// column 3 the macOS file. Returns (file, target version), or (null, null) after printing
        /// why it stopped.
        /// </summary>
        static (string?, string?) CheckFirmwareVersion((string?, string?) firmwareInfo)
        {
            // A missing table file throws here uncaught, and a matched row with fewer than four
            // columns throws when indexed.
            var dataLines = File.ReadAllLines("VMM_Firmware_Table.txt").Skip(1);
            var matchingLine = dataLines.Select(line => line.Split('\t')).FirstOrDefault(data => data[0].Trim() == firmwareInfo.Item1.Trim());

            if (matchingLine == null)
            {
                Console.WriteLine("Error: No matching firmware for the device. \nPlease email support@northwind.example for further assistance if your product is made by Northwind Devices.");
                return (null, null);
            }

            string? newFirmware = matchingLine[1];
            string? newFirmwareFile = matchingLine[2];
            string? macosNewFirmware = matchingLine[3];
            string? firmwareToUpdate = newFirmwareFile;

            // A macOS file in the row triggers a y/n prompt; choosing Y takes the macOS file and
            // skips the version comparison, while N runs the same checks as the branch without a
            // macOS file.
            if (!string.IsNullOrEmpty(macosNewFirmware))
            {
                Console.WriteLine("Are you trying to update the firmware for the device to be used on MacOS? (y/n)");
                var update = Console.ReadKey().Key;
                while (update != ConsoleKey.Y && update != ConsoleKey.N)
                {
                    Console.WriteLine("\nAre you trying to update the firmware for the device to be used on MacOS? (y/n)");
                    update = Console.ReadKey().Key;
                }

                if (update == ConsoleKey.Y)
                {
                    firmwareToUpdate = macosNewFirmware;
                }
                else
                {
                    // Versions are compared as trimmed strings, so "V.2.105" and "V.2.105_x" are
                    // not equal and go on to IsNewerVersion.
                    if (firmwareInfo.Item2.Trim() == newFirmware.Trim())
                    {
                        Console.WriteLine("\nThe firmware version on your device is up to date. \nPlease email support@northwind.example for further assistance if your product is made by Northwind Devices.");
                        return (null, null);
                    }

                    // A true result means the device firmware is newer than the table's; any key
                    // other than Y cancels.
                    if (IsNewerVersion(firmwareInfo.Item2, newFirmware))
                    {
                        Console.WriteLine("\nThe firmware version in your product is newer.\nDo you still want to update the firmware? (y/n)");
                        var updateAnyway = Console.ReadKey().Key;
                        if (updateAnyway != ConsoleKey.Y)
                            return (null, null);
                    }
                }
            }
            else
            {
                if (firmwareInfo.Item2.Trim() == newFirmware.Trim())
                {
                    Console.WriteLine("\nThe firmware version on your device is up to date. \nPlease email support@northwind.example for further assistance if your product is made by Northwind Devices.");
                    return (null, null);
                }

                if (IsNewerVersion(firmwareInfo.Item2, newFirmware))
                {
                    Console.WriteLine("The firmware version in your product is newer.\nDo you still want to update the firmware? (y/n)");
                    var updateAnyway = Console.ReadKey().Key;
                    if (updateAnyway != ConsoleKey.Y)
                        return (null, null);
                }
            }

            // Reached when the chosen column is empty, for example an empty Windows column in a
            // row that also lists a macOS file.
            if (string.IsNullOrEmpty(firmwareToUpdate))
            {
                Console.WriteLine("\nError: The new firmware file is missing. \nPlease email support@northwind.example for further assistance if your product is made by Northwind Devices.");
                return (null, null);
            }


            return (firmwareToUpdate, newFirmware);
        }

        /// <summary>
        /// Picks the update mode from the tool and the reset flag: the HID tool runs through
        /// RunHIDTool with "-fr" when "-r" was given and otherwise through RunCommand without it,
        /// while the DP tool always uses "-fr". The file is passed as a quoted path under "bin\",
        /// and success is judged only from update.log.
        /// </summary>
        static int UpdateFirmware(string toolUsed, (string, string) updateInfo)
        {
            // CheckDevice returns one of exactly two paths, so a case-insensitive substring test
            // tells them apart.
            if (toolUsed.ToLower().Contains("vmmhidtool"))
            {
                if (bHidToolReset)
                    RunHIDTool(toolUsed, "-u -fr \"bin\\" + updateInfo.Item1 + "\"");
                else
                    RunCommand(toolUsed, "-u \"bin\\" + updateInfo.Item1 + "\"");
            }
            else
            {
                RunCommand(toolUsed, "-u -fr \"bin\\" + updateInfo.Item1 + "\"");
            }

            // A missing log or one without a line containing "Update result: 0" counts as failure
            // and gives -4.
            if (File.Exists("update.log") && File.ReadLines("update.log").Any(line => line.Contains("Update result: 0")))
            {
                Console.WriteLine("\nYour device is successfully updated to the firmware version " + updateInfo.Item2);
                return 0;
            }
            else
            {
                Console.WriteLine("\nFailed to update the firmware for your device. Please email support@northwind.example for further assistance if your product is made by Northwind Devices.");
                return -4;
            }
        }
    }
}
