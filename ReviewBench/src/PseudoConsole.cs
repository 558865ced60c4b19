/*
 * Starts a command line as a child process attached to a Windows pseudoconsole, so tools that
 * write straight to a console still have their output captured. Two anonymous pipes feed the
 * pseudoconsole. A background task drains the output pipe into a shared buffer while the caller
 * waits for the process to exit, and that wait is bounded by a timeout linked to the caller's
 * token. Closing the pseudoconsole flushes the last output and ends the reader. The raw text is
 * returned together with a cleaned copy.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using ReviewBench.Core;

namespace ReviewBench;

/// <summary>
/// Runs a command line under a pseudo-console and captures everything it writes
/// to that console.
/// </summary>
public static class PseudoConsole
{
    /// <summary>
    /// Attribute key that attaches a pseudoconsole handle to a process attribute list; the flag
    /// below tells CreateProcessW that the startup info carries such a list.
    /// </summary>
    private const int ProcThreadAttributePseudoConsole = 0x00020016;
    private const uint ExtendedStartupInfoPresent = 0x00080000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, nint attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out nint hpc);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(nint hpc);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(
        nint list, uint flags, nint attribute, nint value, nint size, nint previous, nint returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(nint list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(
        string? app, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint flags, nint environment, string? currentDirectory,
        ref StartupInfoEx startupInfo, out ProcessInformation info);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public static async Task<ProcessResult> RunAsync(string commandLine, string workingDirectory, TimeSpan timeout, CancellationToken ct)
    {
        if (!CreatePipe(out var inputRead, out var inputWrite, 0, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreatePipe failed");
        if (!CreatePipe(out var outputRead, out var outputWrite, 0, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreatePipe failed");

        // The console is sized 250 columns by 60 rows. The pseudoconsole keeps its own references
        // to the pipe ends it is given, so this side's copies are closed at once; an open copy of
        // outputWrite here would also stop the reader from ever seeing end-of-file.
        int hr = CreatePseudoConsole(new Coord { X = 250, Y = 60 }, inputRead, outputWrite, 0, out nint hpc);
        inputRead.Dispose();
        outputWrite.Dispose();
        if (hr != 0) { inputWrite.Dispose(); outputRead.Dispose(); throw new Win32Exception(hr, "CreatePseudoConsole failed"); }

        var output = new StringBuilder();
        // Reads until a read returns 0, which happens once every write end of the output pipe is
        // closed, in practice after ClosePseudoConsole; each chunk is appended under the same lock
        // the final snapshot takes.
        var reader = Task.Run(() =>
        {
            using var stream = new FileStream(outputRead, FileAccess.Read, 4096, false);
            using var text = new StreamReader(stream, Encoding.UTF8);
            var buffer = new char[4096];
            int n;
            while ((n = text.Read(buffer, 0, buffer.Length)) > 0)
                lock (output) output.Append(buffer, 0, n);
        });

        nint attrList = 0;
        Process? process = null;
        try
        {
            nint size = 0;
            // This first call has no buffer and only reports the size needed for one attribute, so
            // its failure result is ignored.
            InitializeProcThreadAttributeList(0, 1, 0, ref size);
            attrList = Marshal.AllocHGlobal(size);
            // The attribute value is the pseudoconsole handle itself, not a pointer to it, and its
            // size is one pointer.
            if (!InitializeProcThreadAttributeList(attrList, 1, 0, ref size)
                || !UpdateProcThreadAttribute(attrList, 0, ProcThreadAttributePseudoConsole, hpc, IntPtr.Size, 0, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not attach the pseudoconsole");

            var startupInfo = new StartupInfoEx { lpAttributeList = attrList };
            // CbSize must cover the extended structure, or CreateProcessW will not read
            // lpAttributeList.
            startupInfo.StartupInfo.CbSize = Marshal.SizeOf<StartupInfoEx>();

            // The command line goes in a writable buffer because CreateProcessW may alter it in
            // place; handles are not inherited, since the child's console I/O goes through the
            // pseudoconsole.
            if (!CreateProcessW(null, new StringBuilder(commandLine), 0, 0, false,
                    ExtendedStartupInfoPresent, 0, workingDirectory, ref startupInfo, out var info))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcess failed");
            // The native thread and process handles are closed even if the lookup by ID throws.
            try { process = Process.GetProcessById(info.dwProcessId); }
            finally { CloseHandle(info.hThread); CloseHandle(info.hProcess); }

            // One token covers both caller cancellation and the timeout; whichever fires first
            // kills the whole process tree, and errors from a process that has already exited are
            // ignored.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            using var kill = timeoutCts.Token.Register(() =>
            {
                try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            });

            bool timedOut = false;
            try { await process.WaitForExitAsync(timeoutCts.Token); }
            catch (OperationCanceledException)
            {
                // If the caller's token is not cancelled, the linked token fired from the timeout,
                // so the run is reported as timed out with exit code -1; a caller cancellation is
                // rethrown.
                timedOut = !ct.IsCancellationRequested;
                if (!timedOut) throw;
            }
            int exitCode = timedOut ? -1 : process.ExitCode;

            // Closing the pseudoconsole is what delivers the final output, and it can
            // block until the host has drained the pipe, so keep it off this thread.
            await Task.Run(() => ClosePseudoConsole(hpc));
            // Zeroing the handle keeps the finally block from closing it a second time.
            hpc = 0;
            // The reader gets at most 10 more seconds; whatever it has appended by then is what is
            // returned.
            await Task.WhenAny(reader, Task.Delay(TimeSpan.FromSeconds(10)));

            string raw;
            lock (output) raw = output.ToString();
            return new ProcessResult(exitCode, ConsoleText.Clean(raw), timedOut, raw);
        }
        finally
        {
            // Also runs on every exception path, so the pseudoconsole, the input write end, the
            // attribute list and the Process object are still released.
            if (hpc != 0) ClosePseudoConsole(hpc);
            inputWrite.Dispose();
            if (attrList != 0) { DeleteProcThreadAttributeList(attrList); Marshal.FreeHGlobal(attrList); }
            process?.Dispose();
        }
    }

    /// <summary>
    /// Mirrors the native COORD, STARTUPINFOW, STARTUPINFOEXW and PROCESS_INFORMATION layouts, so
    /// field order and types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Coord { public short X; public short Y; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int CbSize;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
        public int dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public nint lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
}
