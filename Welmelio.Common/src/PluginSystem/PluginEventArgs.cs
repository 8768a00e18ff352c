/*
 * Carries the plugin that an event concerns to its handlers as event data.
 */
using System;

namespace Welmelio.Common.PluginSystem
{
    public class PluginEventArgs : EventArgs
    {
        public IPlugin Plugin;

        public PluginEventArgs(IPlugin plugin) {
            Plugin = plugin;
        }
    }
}
