/*
 * Bit flags for how an item is shown; each value is a power of two, so several combine with OR,
 * and some names are aliases sharing one bit.
 */
using System;

namespace Welmelio.Common.Presentation {
  /// <summary>
  /// Flags may be combined, for example CanExpand | Hidden gives 6.
  /// </summary>
  [Flags]
  public enum DisplayOptions {
    None = 0,
    Normal = 1,
    CanExpand = 2, AllowExpansion = CanExpand,
    Hidden = 4,
    Missing = 8, DirectoryMissing = Missing,
    Denied = 16, AccessDenied = Denied,
    Exclude = 32, BOLD = Exclude,
    ShadowCopy = 64,
    CanDelete = 128, ContentMenu = 256, EnableView = 512, Expired = 1024, InBackupAndKeepHistory = 2048,
    /// <summary>
    /// LazyExpand shares value 2 with CanExpand, so testing either matches both.
    /// </summary>
    LazyExpand = CanExpand, ShowLazyLoadingOption = LazyExpand, NotInBackup = 8192, ReadOnly = 16384,
    Custom = 32768,
    NOT_SELECTABLE = 65536, SHOW_MASK_IMAGE = 131072, ShowCheckbox = 262144, ShowIcon = 524288
  }
}
