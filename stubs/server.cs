// Stand-in for the server that owns the launcher's three pipes: it starts the launcher on a command,
// copies its own input and output through the pipes and prints the exit report.
#:project ../src/PsLaunch.csproj
using System.Diagnostics;
using System.IO.Pipes;
using ojxzz;

var names = new[] { "manage", "stdin", "stdout" }.Select(n => $"pslaunch-{Environment.ProcessId}-{n}").ToArray();
using var manage = new NamedPipeServerStream(names[0], PipeDirection.InOut);
var stdin = new NamedPipeServerStream(names[1], PipeDirection.Out);
using var stdout = new NamedPipeServerStream(names[2], PipeDirection.In);
using var launcher = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "PsLaunch.dll"), "--exec", args[0], "--pipe-manage", names[0], "--pipe-stdin", names[1], "--pipe-stdout", names[2], .. args[1..]]);
await manage.WaitForConnectionAsync();
await stdin.WaitForConnectionAsync();
await stdout.WaitForConnectionAsync();
_ = Console.OpenStandardInput().CopyToAsync(stdin).ContinueWith(_ => stdin.Dispose());
await stdout.CopyToAsync(Console.OpenStandardOutput());
try
{
	Console.Error.WriteLine(await new ManageChannel(manage, false).ReadMessage());
}
catch (EndOfStreamException)
{
	Console.Error.WriteLine("No exit report");
}
await launcher.WaitForExitAsync();
return launcher.ExitCode;
