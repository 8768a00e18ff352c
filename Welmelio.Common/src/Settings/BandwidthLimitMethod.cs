/*
 * Bandwidth limit modes; None is 0, so an unassigned value defaults to it.
 */
namespace Welmelio.Common.Settings {
  public enum BandwidthLimitMethod {
    None = 0,
    PercentEstimate = 1
  }
}
