/*
 * A parameterless callback signature that carries no detail about which setting changed.
 */
namespace Welmelio.Common.Settings {
  public delegate void SettingsChangeHandler();
}
