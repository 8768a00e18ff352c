/*
 * Severities ordered from Trace (0) to Exceptions (50). The upper-case and alternate names are
 * aliases, so Verbose equals Trace.
 */
namespace Welmelio.Common.LogSystem {
  public enum LogLevel {
    Trace = 0, Verbose = Trace, VERBOSE = Trace,
    Debug = 1, DEBUG = Debug,
    Info = 10, Information = Info, INFORMATION = Info, INFO = Info,
    Notice = 20, NOTICE = Notice, MessageImportant = Notice,
    Warning = 30, WARNING = Warning,
    Error = 35, ERROR = Error,
    Critical = 40, CRITICAL = Critical, FATAL = Critical,
    Exceptions = 50,
  }
}
