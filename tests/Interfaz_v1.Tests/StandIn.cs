using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Las pruebas comparten puertos fijos (UDP 10000, 10001, 4000): ninguna corre en paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Interfaz_v1.Tests
{
    /// <summary>
    /// A device stand-in of stubs/ run under mono, with what it prints.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        /// <summary>
        /// The test output folder, which holds the stubs and the Images/ and Setup/ folders.
        /// </summary>
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public StandIn(string exe, string arguments)
        {
            // El programa lee Images/ y Setup/ de su carpeta de trabajo
            Environment.CurrentDirectory = Folder;

            process = new Process();
            // The path is quoted so a folder with spaces stays one argument.
            process.StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The handler runs on a thread-pool thread, hence the lock; a null Data marks the end
            // of output.
            process.OutputDataReceived += (s, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
            process.Start();
            process.BeginOutputReadLine();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Waits until the stand-in has printed each line, in order.
        /// </summary>
        public void Printed(params string[] expected)
        {
            DateTime limit = DateTime.Now.AddSeconds(10);
            while (true)
            {
                lock (lines)
                {
                    int found = 0;
                    // Lines are matched in order; unmatched lines in between are skipped.
                    foreach (string line in lines)
                        if (found < expected.Length && line == expected[found])
                            found++;
                    if (found == expected.Length)
                        return;
                    // The deadline is checked only after a full scan, so a line arriving at the
                    // last moment still counts.
                    if (DateTime.Now > limit)
                        Assert.Fail("expected [" + string.Join(", ", expected) + "], printed [" + string.Join(", ", lines) + "]");
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Stops the stand-in where it is, as a device that hangs: its sockets stay open and nothing answers.
        /// </summary>
        public void Freeze()
        {
            // SIGSTOP freezes the process; Dispose can still kill it.
            Process.Start("kill", "-STOP " + process.Id).WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            // Waits for the exit so the fixed ports are free for the next test.
            process.WaitForExit();
            process.Dispose();
        }
    }
}
