/*
 * Puts an operating-system process behind an interface. Start takes a ProcessStartInfo, Id and
 * ExitCode are longs, and WaitForExit takes milliseconds and returns a bool. Because it is
 * IDisposable, whoever owns an instance should dispose it.
 */
using System;
using System.Diagnostics;

namespace MelroVan.BL.Helpers
{
    public interface IProcess : IDisposable
    {
        void Start(ProcessStartInfo startInfo);
        long Id { get; }
        long ExitCode { get; }
        bool WaitForExit(int milliseconds);
    }
}
