/*
 * A Flags enum, so statuses combine as bits; for example, Valid | HasCrypto is 0x12.
 */
#region

using System;

#endregion

namespace Welmelio.Common.Communication {
  [Flags]
  public enum LicenseStatus {
    Unknown = 0x0,
    Invalid = 0x1,
    Valid = 0x2,
    FirstTime = 0x4,
    HasOldData = 0x8,
    HasCrypto = 0x10,
    IsHome = 0x20
  }
}
