/*
 * Update schedule modes; Default is 0, so an unassigned value reads as Default.
 */
namespace Welmelio.Common.Settings {
  public enum UpdateIntervalMethod {
    Default = 0,
    Time = 1,
    Daily = 2,
    Weekly = 3,
    Manual = 4
  }
}
