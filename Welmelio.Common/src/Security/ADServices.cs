/*
 * Checks a username and password against every PrincipalContext type the enum defines, first with
 * default options and then with each ContextOptions value on its own. The first context and option
 * pair that accepts the pair ends the search with true; exceptions from contexts that cannot be
 * reached count as rejections. IsLocalUser decides by a case-insensitive substring test against
 * the machine name.
 */
using System.Security;
using System.DirectoryServices.AccountManagement;
using Welmelio.Common.LogSystem;

namespace Welmelio.Common.Security
{
    public static class ADServices
    {
        //This method return a True or False if the Username/Password passed are valid for the Active Directory Server
        public static bool CredentialsValid(string username, string password)
        {
            // Credential validation may be against local or domain account
            bool ok = false;
            // The ContextType values are tried in enum order, so one success skips the rest.
            foreach (ContextType contextType in System.Enum.GetValues(typeof(ContextType)))
            {
                try
                {
                    // Validate by trying to log in to the given context. We first attempt validation using
                    // the default context options.
                    using (PrincipalContext context = new PrincipalContext(contextType))
                    {
                        ok = context.ValidateCredentials(username, password);
                        if (ok)
                            break;
                    }
                }
                catch (System.Exception)
                {
                    // Default options didn't work out.
                }

                // Try with additional flags specified explicitly; a simple bind only over SSL, as a
                // plain one would send the password in clear text
                foreach (ContextOptions options in System.Enum.GetValues(typeof(ContextOptions)))
                {
                    // Each options value is tried alone, apart from the SSL flag added to
                    // SimpleBind; values are never combined further.
                    ok = ValidCredentials(username, password, options == ContextOptions.SimpleBind ? options | ContextOptions.SecureSocketLayer : options, contextType);
                    if (ok)
                        break;
                }
                if (ok)
                    break;
            }
            return ok;
        }

        public static bool IsLocalUser(string accountName)
        {
            string machineName = System.Environment.MachineName.ToLower();
            Log.Instance.WriteLine(LogLevel.Debug, string.Format("Machinename:{0} Username:{1}", machineName, accountName));
            // Example: on machine "PC01", "pc01\bob" gives true because both sides are lowercased
            // before the Contains test.
            return accountName.ToLower().Contains(machineName);
        }

        /// <summary>
        /// Any exception, from creating the context or from validation, gives false.
        /// </summary>
        private static bool ValidCredentials(string username, string password, ContextOptions contextOption, ContextType contextType)
        {
            try
            {
                using (PrincipalContext pc = new PrincipalContext(contextType))
                {
                    return pc.ValidateCredentials(username, password, contextOption);
                }
            }
            catch (System.Exception)
            {
            }
            return false;
        }
    }
}
