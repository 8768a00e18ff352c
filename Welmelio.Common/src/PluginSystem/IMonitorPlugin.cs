#region

using System;
using System.Xml;
using Welmelio.Common.Report;

#endregion

namespace Welmelio.Common.PluginSystem {
  public interface IMonitorPlugin : IPlugin, IDisposable {
    /// <summary>
    /// Raised whenever StatusMessage changes during a synchronization.
    /// </summary>
    event PluginEventHandler StatusMessageChanged;

    string StatusMessage {
      get;
    }

    string ErrorMessage {
      get;
    }

    /// <summary>
    /// Asks a running Synchronize call to stop, typically from another thread than the one
    /// synchronizing.
    /// </summary>
    void AbortSynchronization();
    //This Synchronize method will be called when we are ready to backup.
    //It will be called from a background thread
    //It should return true if it was successful
    //If it was not successful it should set the ErrorMessage and return false
    //During the synchronization it should set the StatusMessage accordingly
    bool Synchronize(XmlDocument resumeDoc);
    /// <summary>
    /// With simulate set, runs the same pass without making changes.
    /// </summary>
    bool Synchronize(XmlDocument resumeDoc, bool simulate);
    /// <summary>
    /// Appends this plugin's results to the shared synchronization report.
    /// </summary>
    void AddReportSection(SynchReport report);
  }
}
