/*
 * Runs CliProcess.Main in-process. One test checks that command-line errors reach the log file
 * along with the syntax-error exit code. Another runs a shell command over three named pipes and
 * checks its output and the exit report. A third checks how a manage channel frames messages and
 * rejects bad data.
 */
using System.IO.Pipes;
using ojxzz;
using Serilog;

namespace PsLaunch.Tests;

public class LauncherTests
{
	[Fact]
	public void CommandLineErrorsAreLoggedToTheLogFile()
	{
		var log = Path.GetTempFileName();
		// This gives one error each for the unknown --bogus, the unparsable cols value, --rows
		// with no value, and the three required pipe options left unset.
		var code = CliProcess.Main(["--log-file-name", log, "--exec", "x", "--bogus", "--cols", "wide", "--rows"]);
		// Closing the static logger flushes the file sink, so the errors are in the file before it
		// is read.
		Log.CloseAndFlush();
		var text = File.ReadAllText(log);
		Assert.Equal((int)ExitCode.SyntaxError, code);
		foreach (var fault in new[] { "'--bogus'", "'wide'", "'--rows' has no", "'--pipe-manage' is", "'--pipe-stdin' is", "'--pipe-stdout' is" }) Assert.Contains(fault, text);
	}

	[Fact]
	public async Task LaunchRunsTheCommandOnThePipesAndReportsItsExitCode()
	{
		var names = new[] { "m", "i", "o" }.Select(n => $"{Guid.NewGuid():N}{n}").ToArray();
		using var manage = new NamedPipeServerStream(names[0], PipeDirection.InOut);
		using var stdin = new NamedPipeServerStream(names[1], PipeDirection.Out);
		using var stdout = new NamedPipeServerStream(names[2], PipeDirection.In);
		// The trailing slash is trimmed so the path matches what pwd prints.
		var directory = Path.GetTempPath().TrimEnd('/');
		var main = Task.Run(() => CliProcess.Main(["--exec", "tr a-z A-Z; pwd; exit 3", "--pipe-manage", names[0], "--pipe-stdin", names[1], "--pipe-stdout", names[2], "--working-directory", directory, "--cols", "80", "--rows", "25"]));
		await manage.WaitForConnectionAsync();
		await stdin.WaitForConnectionAsync();
		await stdout.WaitForConnectionAsync();
		stdin.Write("one\ntwo\n"u8);
		stdin.Dispose();
		// tr upper-cases the two lines and ends once stdin is closed; pwd then prints the working
		// directory.
		Assert.Equal($"ONE\nTWO\n{directory}\n", await new StreamReader(stdout).ReadToEndAsync());
		// The command's own code 3 arrives as the exit report, while Main itself returns 0 below.
		Assert.Equal(new ProcessExitedMessage((ExitCode)3), await new ManageChannel(manage, false).ReadMessage());
		Assert.Equal(0, await main);
	}

	[Fact]
	public async Task ControlPipeCarriesResizeMessagesAndRejectsUnframedData()
	{
		var name = Guid.NewGuid().ToString("N");
		using var server = new NamedPipeServerStream(name);
		using var client = new NamedPipeClientStream(name);
		await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
		var channel = new ManageChannel(server, false);
		new ManageChannel(client, false).SendMessage(new ResizePtyMessage(120, 40));
		Assert.Equal(new ResizePtyMessage(120, 40), await channel.ReadMessage());
		// A frame whose header is not MSG_ is rejected.
		client.Write("XSG_"u8);
		await Assert.ThrowsAsync<InvalidOperationException>(channel.ReadMessage);
		// With the client closed after this write, the read still fails with
		// InvalidOperationException.
		client.Write("MSG_\u0003RESAAAAEN"u8);
		client.Dispose();
		await Assert.ThrowsAsync<InvalidOperationException>(channel.ReadMessage);
	}
}
