using System.Globalization;
using System.Reflection;
using Serilog;
using Serilog.Events;

namespace Rebex.SftpServer.Cli;

/// <summary>
/// Names the option "--name value" that sets the property.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
internal sealed class CliOptionAttribute(string name) : Attribute
{
	public string Name { get; } = name;

	public bool Required { get; set; }
}

/// <summary>
/// The options of a verb, with the logging options that every verb has.
/// </summary>
internal abstract class VerbOptionsBase
{
	public abstract string? ManPageFileName { get; }

	[CliOption("log-file-name")]
	public string? LogFileName { get; set; }

	public LogEventLevel? LogLevelOverride { get; set; }

	/// <summary>
	/// Creates a logger that writes to LogFileName at LogLevelOverride, or at Information when unset.
	/// </summary>
	public ILogger CreateLogger() => new LoggerConfiguration()
		.MinimumLevel.Is(LogLevelOverride ?? LogEventLevel.Information)
		.WriteTo.File(LogFileName!)
		.CreateLogger();
}

/// <summary>
/// The logging options alone, for logging before the command line is parsed.
/// </summary>
internal sealed class VerbOptionsBaseline : VerbOptionsBase
{
	public override string? ManPageFileName => null;
}

internal interface IVerbSuccess
{
	VerbOptionsBase Options { get; }
}

internal interface IVerbFailure
{
	ParseResult ParseResult { get; }
}

internal sealed record ParseResult(List<string> Errors);

internal sealed record VerbSuccess(VerbOptionsBase Options) : IVerbSuccess;

internal sealed record VerbFailure(ParseResult ParseResult) : IVerbFailure;

internal static class CommandLine
{
	/// <summary>
	/// Sets the options of the first verb type from "--name value" pairs; gives an IVerbSuccess, or
	/// an IVerbFailure that lists every error.
	/// </summary>
	public static object ParseCommandLine(Type[] verbTypes, string[] args)
	{
		var options = (VerbOptionsBase)Activator.CreateInstance(verbTypes[0])!;
		var properties = verbTypes[0].GetProperties()
			.Where(p => p.IsDefined(typeof(CliOptionAttribute)))
			.ToDictionary(p => "--" + p.GetCustomAttribute<CliOptionAttribute>()!.Name);
		var missing = properties.Where(p => p.Value.GetCustomAttribute<CliOptionAttribute>()!.Required).Select(p => p.Key).ToHashSet();
		var errors = new List<string>();
		for (var i = 0; i < args.Length; i++)
		{
			var name = args[i];
			if (!properties.TryGetValue(name, out var property))
			{
				errors.Add($"Unknown option '{name}'");
			}
			else if (++i == args.Length)
			{
				errors.Add($"Option '{name}' has no value");
			}
			else
			{
				try
				{
					property.SetValue(options, Convert.ChangeType(args[i], property.PropertyType, CultureInfo.InvariantCulture));
					missing.Remove(name);
				}
				catch (Exception ex) when (ex is FormatException or OverflowException)
				{
					errors.Add($"Option '{name}' has an invalid value '{args[i]}'");
				}
			}
		}
		errors.AddRange(missing.Select(m => $"Option '{m}' is required"));
		return errors.Count == 0 ? new VerbSuccess(options) : new VerbFailure(new ParseResult(errors));
	}
}

internal static class ArrayExtensions
{
	public static int FindIndex<T>(this T[] array, Predicate<T> match) => Array.FindIndex(array, match);
}
