/*
 * Runs the updater program through Updater against a device.txt built by Device, then checks the
 * exit code, the console text and the device.txt the update rewrites. Each test starts from its
 * own copied folder. Runs given keys go through a terminal, so the program can read them. Runs
 * without keys are the unattended "-i" ones. Exit code 0 means updated, and -3 means the checks
 * stopped the update. Errors give -1, -2 or -4.
 */
using System.Diagnostics;
using Xunit;

namespace FirmwareUpdater.Tests
{
    public class FirmwareUpdaterTests
    {
        /// <summary>
        /// The stub search turns both HardwareID lines into one two-item array.
        /// </summary>
        const string Usb = "Caption: USB Input Device\nHardwareID: USB\\VID_F1E0&PID_0101&REV_0100\nHardwareID: USB\\VID_F1E0&PID_0101\n";
        const string Updated = "successfully updated to the firmware version ";

        /// <summary>
        /// Device("NWD_VMM_Adapter", "1.02.100") gives the Usb lines plus "Firmware name:
        /// NWD_VMM_Adapter" and "Firmware version: 1.02.100". With ids set to "", the device has no
        /// HardwareID at all.
        /// </summary>
        static string Device(string name, string version, string ids = Usb) =>
            ids + "Firmware name: " + name + "\nFirmware version: " + version + "\n";

        // Over USB VmmHIDTool updates the device; without USB ids, VmmDPTool64.
        [Theory]
        [InlineData(Usb)]
        [InlineData("")]
        public void UnattendedUpdate(string ids)
        {
            using var updater = new Updater(Device("NWD_VMM_Adapter", "1.02.100", ids));
            var (code, output) = updater.Run("-i");
            Assert.Equal(0, code);
            Assert.Contains(Updated + "1.02.105", output);
            // Device rereads device.txt after the run, so this checks the version line the update
            // wrote back.
            Assert.Contains("Firmware version: 1.02.105\n", updater.Device);
        }

        [Fact]
        public void ResetClosesTheHidToolAfterTheWait()
        {
            using var updater = new Updater(Device("NWD_VMM_Adapter", "1.02.100"));
            var stopwatch = Stopwatch.StartNew();
            var (code, _) = updater.Run("-i -r -w1");
            // The lower bound of 1 second shows that the wait asked for with -w1 was kept.
            Assert.InRange(stopwatch.Elapsed.TotalSeconds, 1, 8);
            Assert.Equal(0, code);
            Assert.Contains("Firmware version: 1.02.105\n", updater.Device);
            // pgrep -f matches whole command lines that hold the temp folder. Exit code 1 means
            // nothing matched, so no tool started from the copy is left running.
            var pgrep = Process.Start("pgrep", ["-f", updater.Folder]);
            pgrep.WaitForExit();
            Assert.Equal(1, pgrep.ExitCode);
        }

        [Fact]
        public void NewerFirmwareIsReplacedOnlyWhenTheUserAgrees()
        {
            using var updater = new Updater(Device("NWD_VMM_Adapter", "1.02.114"));
            var (code, output) = updater.Run("-i", "n");
            Assert.Equal(-3, code);
            // Output read under the terminal has carriage returns, so they are dropped before
            // comparing.
            Assert.Contains("The firmware version in your product is newer.\nDo you still want to update the firmware? (y/n)", output.Replace("\r", ""));
            Assert.Contains("Firmware version: 1.02.114\n", updater.Device);

            (code, output) = updater.Run("-i", "y");
            Assert.Equal(0, code);
            Assert.Contains("Firmware version: 1.02.105\n", updater.Device);
        }

        [Fact]
        public void FirmwareChecksStopWithoutUpdate()
        {
            using var upToDate = new Updater(Device("NWD_VMM_Adapter", "1.02.105"));
            var (code, output) = upToDate.Run("-i");
            Assert.Equal(-3, code);
            Assert.Contains("up to date", output);

            using var unknown = new Updater(Device("NWD_VMM_Hub", "1.01.100"));
            (code, output) = unknown.Run("-i");
            Assert.Equal(-3, code);
            Assert.Contains("No matching firmware", output);

            using var noFile = new Updater(Device("NWD_VMM_Adapter", "1.02.100"));
            // Tab-separated columns with both file fields empty, so the name and version match but
            // no file is named.
            File.WriteAllText(noFile.In("VMM_Firmware_Table.txt"), "Firmware name\tVersion\tFirmware file\tmacOS firmware file\nNWD_VMM_Adapter\t1.02.105\t\t\n");
            (code, output) = noFile.Run("-i");
            Assert.Equal(-3, code);
            Assert.Contains("The new firmware file is missing", output);
            Assert.Contains("Firmware version: 1.02.100\n", noFile.Device);
        }

        [Fact]
        public void MacOsFirmwareIsFlashedWhenChosen()
        {
            using var updater = new Updater(Device("NWD_VMM_Dock", "1.03.100"));
            var (code, output) = updater.Run("-i", "xy");
            Assert.Equal(0, code);
            // Splitting on the question gives 3 pieces, so it was asked twice: "x" got it asked
            // again and "y" picked macOS.
            Assert.Equal(3, output.Split("Are you trying to update the firmware for the device to be used on MacOS?").Length);
            Assert.Contains("Firmware version: 1.03.110_macOS\n", updater.Device);

            (code, output) = updater.Run("-i", "n");
            Assert.Equal(0, code);
            Assert.Contains("Firmware version: 1.03.110\n", updater.Device);
        }

        [Fact]
        public void WaitsForADeviceUnlessUnattended()
        {
            using var updater = new Updater(null);
            // With no device.txt the search finds nothing, and under the terminal the program
            // exits with -1.
            Assert.Equal(-1, updater.Run("-i", "").Item1);

            // Empty args run the program interactively. The device is written only after the "none
            // found" message, and Enter makes it search again.
            updater.Start("", "");
            updater.WaitFor("No updateable devices found");
            File.WriteAllText(updater.In("device.txt"), Device("NWD_VMM_Adapter", "1.02.100"));
            updater.Keys("\r");
            updater.WaitFor("Please unplug and plug your product");
            // The key typed after the replug reminder lets the run finish, with exit code 0.
            updater.Keys("x");
            Assert.Equal(0, updater.End());
            Assert.Contains("Firmware version: 1.02.105\n", updater.Device);
        }

        [Fact]
        public void ErrorExits()
        {
            // Without a "Firmware name" line the program exits with -2.
            using var noName = new Updater(Usb + "Firmware version: 1.02.100\n");
            Assert.Equal(-2, noName.Run("-i").Item1);

            using var noImage = new Updater(Device("NWD_VMM_Adapter", "1.02.100"));
            File.Delete(noImage.In("bin\\NWD_VMM_Adapter_1.02.105.bin"));
            var (code, output) = noImage.Run("-i");
            Assert.Equal(-4, code);
            Assert.Contains("Failed to update", output);

            using var noTable = new Updater(Device("NWD_VMM_Adapter", "1.02.100"));
            File.Delete(noTable.In("VMM_Firmware_VID_PID_Table.txt"));
            (code, output) = noTable.Run("-i", "");
            Assert.Equal(-1, code);
            Assert.Contains("The file VMM_Firmware_VID_PID_Table.txt could not be read", output);
            Assert.Contains("Firmware version: 1.02.100\n", noTable.Device);
        }

        [Fact]
        public void InteractiveUpdateRemindsToReplug()
        {
            using var updater = new Updater(Device("NWD_VMM_Adapter", "1.02.100"));
            var (code, output) = updater.Run("", "x");
            Assert.Equal(0, code);
            Assert.Contains("Please unplug and plug your product", output);
            Assert.Contains("Firmware version: 1.02.105\n", updater.Device);
        }
    }
}
