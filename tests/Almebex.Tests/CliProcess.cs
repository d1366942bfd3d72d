/*
 * Starts the CLI through dotnet from a temporary application directory that holds copies of the
 * built program files. It writes to the program's standard input and gathers standard output and
 * error into one locked buffer through two background readers. Run is the one-shot form: it writes
 * all input, closes the input, waits for the exit and returns the text. Interactive tests keep an
 * instance instead, send lines with WriteLine and poll with WaitFor. Dispose kills the process
 * tree if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Almebex.Tests
{
    /// <summary>
    /// Runs the CLI as a user does, from an application directory of its own, with its console redirected.
    /// </summary>
    public sealed class CliProcess : IDisposable
    {
        private static readonly string[] ProgramFiles =
        {
            "Almebex.Cli.dll", "Almebex.Cli.runtimeconfig.json", "Almebex.Cli.deps.json",
            "ProjectAlmebex.dll", "BouncyCastle.Cryptography.dll", "Open.Nat.dll", "libargon2_64.so"
        };

        private readonly Process Process;
        /// <summary>
        /// The two reader tasks and Text share this buffer, and every access takes its lock.
        /// </summary>
        private readonly StringBuilder Output = new StringBuilder();

        public string AppDir { get; }

        public string Text
        {
            get { lock (Output) return Output.ToString(); }
        }

        /// <summary>
        /// Creates a new application directory holding the program.
        /// </summary>
        public static string NewAppDir()
        {
            // A new GUID-named folder for each call keeps each run's store and parameter files
            // apart.
            string Dir = Path.Combine(Path.GetTempPath(), "almebex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            foreach (string File in ProgramFiles)
            {
                string Source = Path.Combine(AppContext.BaseDirectory, File);
                // A file that is missing from the test output folder is skipped instead of failing
                // the copy.
                if (System.IO.File.Exists(Source))
                    System.IO.File.Copy(Source, Path.Combine(Dir, File));
            }
            return Dir;
        }

        public CliProcess(string AppDir, params string[] Arguments) : this("Almebex.Cli.dll", AppDir, null, Arguments)
        {
        }

        /// <param name="DiscoveryEndpoint">Where stubs/Open.Nat sends its SSDP search, if not null.</param>
        public CliProcess(string Dll, string AppDir, string DiscoveryEndpoint, params string[] Arguments)
        {
            this.AppDir = AppDir;
            var Info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppDir,
                UseShellExecute = false
            };
            if (DiscoveryEndpoint != null)
                Info.Environment["OPEN_NAT_DISCOVERY_ENDPOINT"] = DiscoveryEndpoint;
            // The DLL path is absolute, and ArgumentList escapes each argument itself, so paths or
            // values with spaces pass through intact.
            Info.ArgumentList.Add(Path.Combine(AppDir, Dll));
            foreach (string Argument in Arguments)
                Info.ArgumentList.Add(Argument);

            Process = new Process { StartInfo = Info };
            Process.Start();
            // The readers start only after Start, because the redirected streams exist only once
            // the process runs. WaitFor and WaitForExit then wait on these tasks.
            Readers = new[] { Collect(Process.StandardOutput), Collect(Process.StandardError) };
        }

        private readonly Task[] Readers;

        /// <summary>
        /// Collects what the program prints as it comes, prompts without a line end included.
        /// </summary>
        private Task Collect(StreamReader Reader)
        {
            return Task.Run(() =>
            {
                var Buffer = new char[4096];
                int Read;
                // Read returns 0 only at the end of the stream, once the process has closed that
                // pipe, which ends the task.
                while ((Read = Reader.Read(Buffer, 0, Buffer.Length)) > 0)
                    lock (Output) Output.Append(Buffer, 0, Read);
            });
        }

        /// <summary>
        /// Runs the program to its end and returns all it printed.
        /// </summary>
        public static string Run(string AppDir, string Input, params string[] Arguments)
        {
            using var Cli = new CliProcess(AppDir, Arguments);
            if (Input != null)
                Cli.Process.StandardInput.Write(Input);
            // Closing the input after writing it makes any further prompt read end of input
            // instead of waiting for ever.
            Cli.Process.StandardInput.Close();
            // On a timeout WaitForExit throws, and the using statement then kills the process
            // through Dispose.
            Cli.WaitForExit(120_000);
            return Cli.Text;
        }

        public void WriteLine(string Line)
        {
            Process.StandardInput.WriteLine(Line);
            Process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits until the output holds the text the given number of times.
        /// </summary>
        public void WaitFor(string Expected, int Occurrences = 1, int Timeout = 60_000)
        {
            var Watch = Stopwatch.StartNew();
            // Polls every 50 ms until the text occurs often enough.
            while (Count(Text, Expected) < Occurrences)
            {
                // Output is final only when the process has exited and both readers have finished;
                // a 0 ms WaitAll checks this without blocking. In that case more polling cannot
                // add text, so the method fails at once instead of using up the timeout.
                bool IsOutputFinal = Process.HasExited && Task.WaitAll(Readers, 0);
                if (Watch.ElapsedMilliseconds > Timeout || IsOutputFinal && Count(Text, Expected) < Occurrences)
                    throw new TimeoutException("\"" + Expected + "\" did not appear. Output of " + string.Join(" ", Process.StartInfo.ArgumentList) + ":" + Environment.NewLine + Text);
                Thread.Sleep(50);
            }
        }

        public void WaitForExit(int Timeout = 120_000)
        {
            if (!Process.WaitForExit(Timeout))
                throw new TimeoutException("The program did not end. Output:" + Environment.NewLine + Text);
            // Waiting for the readers after the exit lets the last piped output reach the buffer
            // before Text is read. After 5 seconds it goes on with what it has.
            Task.WaitAll(Readers, 5000);
        }

        private static int Count(string Text, string Part)
        {
            int Found = 0;
            // Each search resumes after the end of the last match, so matches never overlap: in
            // "aaaa", "aa" is found at 0 and at 2, a count of 2 rather than 3.
            for (int i = Text.IndexOf(Part, StringComparison.Ordinal); i >= 0; i = Text.IndexOf(Part, i + Part.Length, StringComparison.Ordinal))
                Found++;
            return Found;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not only the dotnet host.
            if (!Process.HasExited)
                Process.Kill(true);
            Process.Dispose();
        }
    }
}
