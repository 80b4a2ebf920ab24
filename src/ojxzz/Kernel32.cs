/*
 * Declares the kernel32.dll entry points for three jobs: creating a pseudo console, attaching it
 * to a new process through a thread attribute list, and reading that process's exit code. Most are
 * declared with SetLastError, so a caller can turn a false result into a Win32Exception, as
 * SpawnProcess does.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ojxzz;

/// <summary>
/// The kernel32.dll calls that start a process on a pseudo console and read its exit code.
/// </summary>
internal static class Kernel32
{
	/// <summary>
	/// Returns an HRESULT rather than a bool, so it sets no last error; ImplPty passes the result
	/// to Marshal.ThrowExceptionForHR.
	/// </summary>
	[DllImport("kernel32.dll")]
	public static extern int CreatePseudoConsole(COORD size, SafePipeHandle input, SafePipeHandle output, uint flags, out IntPtr console);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);

	[DllImport("kernel32.dll")]
	public static extern void DeleteProcThreadAttributeList(IntPtr list);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern bool CreateProcess(string? application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? directory, ref STARTUPINFOEX startupInfo, out PROCESS_INFORMATION processInformation);

	/// <summary>
	/// ExitPollerStrategy treats a read code equal to StillActive as a process that is still
	/// running.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);

	[DllImport("kernel32.dll", SetLastError = true)]
	public static extern bool CloseHandle(IntPtr handle);
}
