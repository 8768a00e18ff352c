/*
 * Holds one GUI plugin together with the display text its combo box entry shows through ToString.
 */
using System;
using Welmelio.Common.PluginSystem;

namespace Welmelio.UserInterface.Dialogs
{
	public class PluginDescriptor
	{
		String name;
		public IGUIPlugin plugin;
		public override string ToString()
		{
			return name;
		}
		public PluginDescriptor(string op_name, IGUIPlugin op_plugin)
		{
			name = op_name;
			plugin = op_plugin;
		}
	}
}
