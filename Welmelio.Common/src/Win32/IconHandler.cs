/*
 * Draws plain rectangle icons for files and folders on first request and caches each one by kind
 * and size, so later calls return the same Icon object. The public getters only choose a kind and
 * colour. GetIcon does the lookup and the drawing while holding a lock on the shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Welmelio.Common.Win32
{
    /// <summary>
    /// Icons for files (by extension) and folders, drawn plainly and cached by kind and size.
    /// </summary>
    public static class IconHandler
    {
        private static Dictionary<string, Icon> icons = new Dictionary<string, Icon>();

        public static Icon GetIconFromExtention(string extention, bool large)
        {
            return GetIcon("file", Color.White, large);
        }

        public static Icon GetFolderIcon(bool open, bool large)
        {
            return GetIcon(open ? "open" : "closed", open ? Color.Gold : Color.Goldenrod, large);
        }

        private static Icon GetIcon(string kind, Color color, bool large)
        {
            // The bool is appended as text, so "open" with large true gives "openTrue" and the 16-
            // and 32-pixel icons get separate cache entries.
            string key = kind + large;
            lock (icons)
            {
                if (!icons.ContainsKey(key))
                {
                    int size = large ? 32 : 16;
                    using (Bitmap bitmap = new Bitmap(size, size))
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        // Worked for size 32: the fill starts at (1,2) and is 29 wide and 28 tall.
                        // DrawRectangle adds one pixel, so the outline ends at x=30, y=30 and
                        // stays inside the bitmap.
                        graphics.FillRectangle(new SolidBrush(color), 1, 2, size - 3, size - 4);
                        graphics.DrawRectangle(Pens.Gray, 1, 2, size - 3, size - 4);
                        icons[key] = Icon.FromHandle(bitmap.GetHicon());
                    }
                }
                // The lookup is inside the lock, so a caller never reads an entry while another
                // thread is still adding it.
                return icons[key];
            }
        }
    }
}
