/*
 * Wraps one process behind IProcess: Start stores the started process, and Id, ExitCode and
 * WaitForExit read it, so they need Start first.
 */
using System.Diagnostics;

namespace MelroVan.BL.Helpers
{
    /// <summary>
    /// Runs one operating-system process.
    /// </summary>
    public class ProcessWrapper : IProcess
    {
        private Process process;

        public void Start(ProcessStartInfo startInfo)
        {
            this.process = Process.Start(startInfo);
        }

        public long Id => this.process.Id;

        public long ExitCode => this.process.ExitCode;

        public bool WaitForExit(int milliseconds)
        {
            return this.process.WaitForExit(milliseconds);
        }

        public void Dispose()
        {
            // Without Start the field is null, and Dispose does nothing.
            this.process?.Dispose();
        }
    }
}
