/*
 * Each Updater copies the built program's top-level files into a new temp folder and writes the
 * test's device.txt there. It runs the program from that folder, collecting its standard output
 * lines into a buffer that is read under a lock. Start, then Keys and WaitFor as needed, then End.
 * Run does Start and End together. Dispose kills a still-running process tree and deletes the
 * folder.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace FirmwareUpdater.Tests
{
    // Runs the built program as its users run it: from a copy of its output folder, with the
    // test's own device.txt, and under a terminal (script) when it must read keys.
    sealed class Updater : IDisposable
    {
        /// <summary>
        /// Maps this test build's folder to the program's by swapping tests/bin for src/bin, so
        /// both projects need the same layout below bin.
        /// </summary>
        static readonly string Built = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin"));
        public readonly string Folder = Directory.CreateTempSubdirectory("FirmwareUpdater").FullName;
        readonly StringBuilder output = new();
        Process? process;

        public Updater(string? device)
        {
            foreach (var file in Directory.GetFiles(Built))
                File.Copy(file, In(Path.GetFileName(file)));
            // Removes any device.txt copied from the build, so only the test's device is present
            // and null leaves none.
            File.Delete(In("device.txt"));
            if (device != null)
                File.WriteAllText(In("device.txt"), device);
        }

        public string In(string name) => Path.Combine(Folder, name);

        public string Device => File.ReadAllText(In("device.txt"));

        /// <summary>
        /// Lines are appended on the process's output thread, so reads take the same lock.
        /// </summary>
        public string Output { get { lock (output) return output.ToString(); } }

        public void Start(string args, string? keys = null)
        {
            // Keys need a terminal: script -q runs the command quietly with -c, -e passes on the
            // child's exit code, and /dev/null discards the typescript.
            var startInfo = keys == null
                ? new ProcessStartInfo(In("FirmwareUpdater"), args)
                : new ProcessStartInfo("script", ["-qec", "./FirmwareUpdater " + args, "/dev/null"]) { RedirectStandardInput = true };
            startInfo.WorkingDirectory = Folder;
            startInfo.RedirectStandardOutput = true;
            // Cleared so a second run on the same Updater shows only its own output.
            lock (output)
                output.Clear();
            process = Process.Start(startInfo)!;
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            if (keys != null)
                Keys(keys);
        }

        public void Keys(string keys)
        {
            process!.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        public void WaitFor(string text)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                // Gives up after 30 seconds and fails with everything printed so far.
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), "No \"" + text + "\" in:\n" + Output);
                Thread.Sleep(50);
            }
        }

        // Returns the program's exit code as it returned it (-3, not 253).
        public int End()
        {
            Assert.True(process!.WaitForExit(30000), "Still running:\n" + Output);
            // The untimed wait also lets the asynchronous output finish, so Output is complete.
            process.WaitForExit();
            // The exit code arrives as 0 to 255, and the sbyte cast turns 253 into -3.
            return unchecked((sbyte)process.ExitCode);
        }

        public (int, string) Run(string args, string? keys = null)
        {
            Start(args, keys);
            return (End(), Output);
        }

        public void Dispose()
        {
            // Kills the whole tree, including the program under script, before its folder is
            // deleted.
            if (process is { HasExited: false })
                process.Kill(true);
            Directory.Delete(Folder, true);
        }
    }
}
