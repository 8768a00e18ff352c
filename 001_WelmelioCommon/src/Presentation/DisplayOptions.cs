using System;

namespace Welmelio.Common.Presentation {
  /// <summary>
  /// Flags may be combined, for example CanExpand | Hidden gives 6.
  /// </summary>
  [Flags]
  public enum DisplayOptions {
    None = 0,
    Normal = 1,
    CanExpand = 2,
    Hidden = 4,
    Missing = 8,
    Denied = 16,
    Exclude = 32,
    ShadowCopy = 64,
    Custom = 32768
  }
}
