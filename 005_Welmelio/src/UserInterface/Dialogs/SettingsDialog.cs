using System.ComponentModel;
using System.Windows.Forms;
using Welmelio.BackupSubsystem;
using Welmelio.Common.Settings;
using Welmelio.Common.LogSystem;
using Welmelio.UserInterface.UI.Common;
using Welmelio.UserInterface.UI.Common.Dialog.Localized;

namespace Welmelio.UserInterface.Dialogs {
    public enum SettingsDialogType {
        Normal,
        Install,
        Upgrade
    }

    public enum SettingsDialogTab {
        License,
        Connection,
        Schedule,
        BWLimit,
        Advanced
    }
}
