using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ojxzz;

internal struct COORD
{
	public short X;
	public short Y;
}

/// <summary>
/// A pseudo console that reads its input from one pipe and writes its output to another.
/// </summary>
internal sealed class ImplPty
{
	public ImplPty(short cols, short rows, SafePipeHandle input, SafePipeHandle output)
	{
		Marshal.ThrowExceptionForHR(Kernel32.CreatePseudoConsole(new COORD { X = cols, Y = rows }, input, output, 0, out var handle));
		Handle = handle;
	}

	public IntPtr Handle { get; }
}
