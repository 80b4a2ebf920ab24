// Stand-in for the kernel32.dll calls off Windows: a pseudo console is its pair of pipe handles, and
// a process is /bin/sh running the command line with its input and output copied through them.
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ojxzz;

internal static class Kernel32
{
	/// <summary>
	/// Ignores size and flags and just wraps the two pipes, unlike Windows, which creates a console
	/// of the given size.
	/// </summary>
	public static int CreatePseudoConsole(COORD size, SafePipeHandle input, SafePipeHandle output, uint flags, out IntPtr console)
	{
		console = GCHandle.ToIntPtr(GCHandle.Alloc((input, output)));
		return 0;
	}

	public static bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size)
	{
		size = IntPtr.Size;
		return list != IntPtr.Zero;
	}

	public static bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize)
	{
		Marshal.WriteIntPtr(list, value);
		return true;
	}

	public static void DeleteProcThreadAttributeList(IntPtr list)
	{
	}

	public static bool CreateProcess(string? application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? directory, ref STARTUPINFOEX startupInfo, out PROCESS_INFORMATION processInformation)
	{
		processInformation = default;
		if (directory != null && !Directory.Exists(directory)) return false;
		var (input, output) = ((SafePipeHandle, SafePipeHandle))GCHandle.FromIntPtr(Marshal.ReadIntPtr(startupInfo.lpAttributeList)).Target!;
		var start = new ProcessStartInfo("/bin/sh", ["-c", "exec 2>&1; " + commandLine]) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = directory };
		var process = Process.Start(start)!;
		var stdin = process.StandardInput.BaseStream;
		new NamedPipeClientStream(PipeDirection.In, false, true, input).CopyToAsync(stdin).ContinueWith(_ => stdin.Dispose());
		var copied = process.StandardOutput.BaseStream.CopyToAsync(new NamedPipeClientStream(PipeDirection.Out, false, true, output));
		processInformation.hProcess = GCHandle.ToIntPtr(GCHandle.Alloc((process, copied)));
		return true;
	}

	public static bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode)
	{
		var (spawned, copied) = ((Process, Task))GCHandle.FromIntPtr(process.DangerousGetHandle()).Target!;
		exitCode = spawned.HasExited && copied.IsCompleted ? (uint)spawned.ExitCode : ExitPollerStrategy.StillActive;
		return true;
	}

	/// <summary>
	/// Closes nothing and returns true, unlike Windows, where CloseHandle releases the handle.
	/// </summary>
	public static bool CloseHandle(IntPtr handle) => true;
}
