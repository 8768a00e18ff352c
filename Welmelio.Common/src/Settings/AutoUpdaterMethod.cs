/*
 * None is an alias of AskMeFirst (2), not a separate value; numbering starts at 1.
 */
namespace Welmelio.Common.Settings {
  public enum AutoUpdaterMethod {
    AutoUpdate = 1, Automatic = AutoUpdate,
    AskMeFirst = 2, Ask = AskMeFirst, None = AskMeFirst,
    NeverUpdate = 3, Never = NeverUpdate
  }
}
