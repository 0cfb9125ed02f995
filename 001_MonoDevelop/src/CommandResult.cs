//
//	What a command of the command-line tool ends with; the tool exits with its value.
//

internal enum CommandResult
{
	Success = 0,
	Error,
	Failed,
	BadCommandLine,
	InvalidOptions,
	OptionsNotSupported,
	OptionError,
	InvalidArguments,
	InvalidInput,
	UsageError,
	CommandNotSupported,
	NotSupported,
	InternalError,
	BuildError,
	UnhandledException,
	UnknownError,
}
