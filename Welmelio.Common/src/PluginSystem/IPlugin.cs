#region

using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Welmelio.Common.Communication;

#endregion

namespace Welmelio.Common.PluginSystem {
  // A valid plugin must implement both the IPlugin and IGUIPlugin interface
  // or the IPlugin and the IMonitorPlugin interace or all three
  public interface IPlugin : IDisposable {
    /// <summary>
    /// Raised once the plugin has been disposed.
    /// </summary>
    event EventHandler Disposed;
    string DisplayName { get; }
    string Version { get; }
    /// <summary>
    /// Stable identity of the plugin, independent of its display name.
    /// </summary>
    Guid Identifier { get; }
    /// <summary>
    /// Position of the plugin when plugins are listed in order.
    /// </summary>
    int SortOrder { get; }
    void Initialize();
    long GetBackupSize();
    Version PluginManagerVersion { get; }
    /// <summary>
    /// Together with DateTimeMaxLimit, bounds the times that may be passed to the restore and
    /// remote listing calls.
    /// </summary>
    DateTime DateTimeMinLimit { get; }
    DateTime DateTimeMaxLimit { get; }
    /// <summary>
    /// Same signature as a certificate validation callback; true accepts the server certificate.
    /// </summary>
    bool VerifyCertificate(X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
    /// <summary>
    /// Applies centrally managed settings such as filters and paths.
    /// </summary>
    void ApplyEnterpriseSettings(EnterpriseConfig enterpriseConfig);
  }
}
