/*
 * The callback signature receives a float decryption progress value and returns nothing.
 */
namespace Welmelio.Common.Security {
  public delegate void DecryptionProgress(float progress);
}
