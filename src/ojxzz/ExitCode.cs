namespace ojxzz;

/// <summary>
/// The launcher's exit codes; a launched process's exit code is reported as this type too.
/// </summary>
internal enum ExitCode
{
	Success = 0,
	UnknownError,
	SyntaxError
}
