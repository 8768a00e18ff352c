namespace Welmelio.Common.LogSystem {
  /// <summary>
  /// Gaps between values leave room for further levels; higher values are more severe.
  /// </summary>
  public enum LogLevel {
    Trace = 0,
    Debug = 1,
    Info = 10,
    Notice = 20,
    Warning = 30,
    Critical = 40,
    Exceptions = 50,
  }
}
