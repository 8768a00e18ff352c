/*
 * Reports whether a path lies under the current user's Desktop or Personal special folder, using a
 * lowercased prefix comparison.
 */
using System;


namespace AlveRa.Common
{
    public class Utilities
    {
        public static Boolean isRedirected(String selectedPath)
        {
            String desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            String personalPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            bool rDesktop = selectedPath.ToLower().StartsWith(desktopPath.ToLower());
            bool rPersonal = selectedPath.ToLower().StartsWith(personalPath.ToLower());

            return rDesktop | rPersonal;
        }
    }
}
