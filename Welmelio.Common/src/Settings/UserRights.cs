/*
 * Rights levels ordered NONE 0, PARTIAL 1, FULL 2, so a numeric comparison ranks them.
 */
namespace Welmelio.Common.Settings {
  public enum UserRights {
    NONE = 0,
    PARTIAL = 1,
    FULL = 2
  }
}
