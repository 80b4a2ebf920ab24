/*
 * Starts a command line attached to a pseudo console. A one-entry thread attribute list holding
 * the console handle is sized, allocated, filled and passed to CreateProcess through
 * STARTUPINFOEX, then deleted and freed whether or not the launch succeeded. The thread handle is
 * closed at once, and the process handle is returned as an owning SafeProcessHandle for
 * AsyncResultPoller to poll.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ojxzz;

internal struct STARTUPINFOEX
{
	public int cb;
	public IntPtr lpReserved, lpDesktop, lpTitle;
	public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
	public short wShowWindow, cbReserved2;
	public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError, lpAttributeList;
}

internal struct PROCESS_INFORMATION
{
	public IntPtr hProcess, hThread;
	public int dwProcessId, dwThreadId;
}

/// <summary>
/// A command line to start, with its working directory and pseudo console.
/// </summary>
internal sealed class ImplSpawnConfig(string commandLine)
{
	public string CommandLine { get; } = commandLine;

	public string? WorkingDirectory { get; init; }

	public IntPtr PseudoConsole { get; init; }
}

internal static class WinptyProcess
{
	private const int ProcThreadAttributePseudoConsole = 0x00020016;
	private const uint ExtendedStartupInfoPresent = 0x00080000;

	/// <summary>
	/// Starts the command line on its pseudo console and returns the process.
	/// </summary>
	public static SafeProcessHandle SpawnProcess(ImplSpawnConfig config)
	{
		var size = IntPtr.Zero;
		// Called with a null list, this only writes the needed byte count into size; its false
		// result is expected and ignored.
		Kernel32.InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
		var startupInfo = new STARTUPINFOEX { cb = Marshal.SizeOf<STARTUPINFOEX>(), lpAttributeList = Marshal.AllocHGlobal(size) };
		try
		{
			// The order matters: the list is initialized before the attribute is set, and both
			// happen before CreateProcess reads it. The first false result stops the chain, and
			// its last error becomes the Win32Exception.
			if (!Kernel32.InitializeProcThreadAttributeList(startupInfo.lpAttributeList, 1, 0, ref size)
				|| !Kernel32.UpdateProcThreadAttribute(startupInfo.lpAttributeList, 0, ProcThreadAttributePseudoConsole, config.PseudoConsole, IntPtr.Size, IntPtr.Zero, IntPtr.Zero)
				|| !Kernel32.CreateProcess(null, config.CommandLine, IntPtr.Zero, IntPtr.Zero, false, ExtendedStartupInfoPresent, IntPtr.Zero, config.WorkingDirectory, ref startupInfo, out var processInformation))
			{
				throw new Win32Exception();
			}
			// Only the process handle is needed for polling, so the thread handle is released.
			Kernel32.CloseHandle(processInformation.hThread);
			return new SafeProcessHandle(processInformation.hProcess, true);
		}
		finally
		{
			Kernel32.DeleteProcThreadAttributeList(startupInfo.lpAttributeList);
			Marshal.FreeHGlobal(startupInfo.lpAttributeList);
		}
	}
}
