/*
 * Builds a tree node descriptor with this plugin's GUID as handler and the given name and custom
 * data, set to show a checkbox, an icon and a lazy-loading option.
 */
using System.Windows.Forms;
using Welmelio.Common.Presentation;

namespace MSSQLExpressPlugin {
class GUIHelpers {
    public static TreeNodeDescriptor createTreeNodeDescriptor(string name, object customData) {
        TreeNodeDescriptor dirdsc = new TreeNodeDescriptor();

        dirdsc.HandlerGuid = DatabasePluginBase.guid;
        dirdsc.Name = name;
        dirdsc.DisplayOptions = DisplayOptions.ShowCheckbox | DisplayOptions.ShowIcon | DisplayOptions.ShowLazyLoadingOption;
        dirdsc.CustomData = customData;
        return dirdsc;
    }
}
}
