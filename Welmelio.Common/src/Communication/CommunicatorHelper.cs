/*
 * Builds a user agent string of the form "Welmelio/<version> (Name/Version; Name/Version)" from
 * the assemblies on the current call stack, outermost caller first. Listing begins at the first
 * assembly whose name starts with "Welmelio", and System assemblies after it are left out. Any
 * exception is swallowed, so the result is whatever was appended up to that point.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Welmelio.Common.Settings;

#endregion

namespace Welmelio.Common.Communication {
  public class CommunicatorHelper {
    public static string UserAgent {
      get {
        var sb = new StringBuilder();
        try {
          sb.Append("Welmelio/" + SettingsManager.Version + " (");
          var stackTrace = new System.Diagnostics.StackTrace();
          var stackFrames = stackTrace.GetFrames();
          // Stack frames come innermost first. Reverse puts the outermost caller first, and
          // Distinct keeps each assembly once, at its earliest position.
          Assembly[] assemblies = (from frame in stackFrames
            select frame.GetMethod().ReflectedType.Assembly).Reverse().Distinct().ToArray();
          var foundOwnAssembly = false;
          foreach (var assembly in assemblies) {
            // Assemblies before the first one whose name starts with "Welmelio" are skipped, so
            // host and runtime callers do not appear.
            if (!foundOwnAssembly) {
              if (!assembly.GetName().Name.StartsWith("Welmelio")) {
                continue;
              }
              foundOwnAssembly = true;
            }
            // This check is reached only once the first Welmelio assembly has been found.
            if (assembly.GetName().Name.StartsWith("System")) {
              continue;
            }
            sb.Append(assembly.GetName().Name + "/" + assembly.GetName().Version + "; ");
          }
          // remove the last "; " if exists
          if (sb[sb.Length - 2] == ';') {
            sb.Remove(sb.Length - 2, 2);
          }
          sb.Append(")");
        }
        catch (Exception) {
        }
        return sb.ToString();
      }
    }
  }
}
