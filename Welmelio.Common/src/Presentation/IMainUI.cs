using System.Windows.Forms;

namespace Welmelio.Common.Presentation {
  // This class will be provided by the framework and the plugin
  // should use this interface to make calls towwrads the main user interface

  public interface IMainUI {
    /// <summary>
    /// Requests that the whole application closes.
    /// </summary>
    void Shutdown();
    DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);
    /// <summary>
    /// Shows a plugin form through the main UI, which keeps it tied to the main window.
    /// </summary>
    DialogResult ShowForm(Form dialog);
    DialogResult ShowDialog(CommonDialog dialog);
  }

  /// <summary>
  /// Delegate matching ShowMessageBox, for marshalling the call onto the UI thread.
  /// </summary>
  public delegate DialogResult ShowMessageBoxDelegate(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);

  public delegate DialogResult ShowFormDelegate(Form dialog);

  public delegate DialogResult ShowDialogDelegate(CommonDialog dialog);
}
