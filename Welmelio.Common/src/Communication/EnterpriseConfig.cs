/*
 * Carries enterprise settings handed to plugins. DetectRedirectedFolder reports whether any entry
 * in paths starts with "redirect:".
 */
#region

using System.Collections.Generic;
using System.Linq;

#endregion

namespace Welmelio.Common.Communication {
  public class EnterpriseConfig {
    public bool primaryClient;
    public string redirectPath;
    public List<string> filters;
    public List<string> paths;

    public bool DetectRedirectedFolder() {
      return paths.Any(path => path.StartsWith("redirect:"));
    }
  }
}
