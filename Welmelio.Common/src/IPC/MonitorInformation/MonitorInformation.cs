/*
 * A value type holding a service description, running and busy flags, and the last synchronization
 * time.
 */
using System;

namespace Welmelio.Common.IPC.MonitorInformation {
  public struct MonitorInformation{
    public string description;
    public bool serviceRunning;
    public bool serviceBusy;
    public DateTime lastSynch;
  }
}
