/*
 * The callback signature takes a float progress value and returns a bool.
 */
namespace Welmelio.Common.Communication {
  public delegate bool ProgressCallback(float progress);
}
