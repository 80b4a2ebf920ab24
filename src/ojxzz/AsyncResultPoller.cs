using Microsoft.Win32.SafeHandles;

namespace ojxzz;

/// <summary>
/// Polls a strategy on a process in the background until the strategy ends polling.
/// </summary>
internal sealed class AsyncResultPoller(SafeProcessHandle process, bool ownsHandle, ExitPollerStrategy strategy)
{
	private Task<ExitCode?>? _polling;

	/// <summary>
	/// Waits for polling to end and gives its result.
	/// </summary>
	public ExitCode? Completion => _polling!.Result;

	public void Start()
	{
		_polling = Task.Run(async () =>
		{
			try
			{
				ExitCode? result;
				while (!strategy.Poll(process, out result)) await Task.Delay(50);
				return result;
			}
			finally
			{
				if (ownsHandle) process.Dispose();
			}
		});
	}
}

/// <summary>
/// Ends polling with the process's exit code once it has exited, or with null when the code cannot be read.
/// </summary>
internal sealed class ExitPollerStrategy
{
	internal const uint StillActive = 259;

	public static ExitPollerStrategy Instance { get; } = new();

	public bool Poll(SafeProcessHandle process, out ExitCode? result)
	{
		var read = Kernel32.GetExitCodeProcess(process, out var code);
		result = read ? (ExitCode)code : null;
		return !read || code != StillActive;
	}
}
