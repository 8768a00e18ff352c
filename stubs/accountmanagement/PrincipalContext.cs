// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks (a sign-in service, so a
// plain stand-in of the members ADServices calls). There is no domain here: a Domain or
// ApplicationDirectory context cannot be reached. A Machine context accepts a user that exists on
// this machine with a non-empty password; it cannot check the password itself.
using System;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1,
        SimpleBind = 2,
        SecureSocketLayer = 4,
        Signing = 8,
        Sealing = 16,
        ServerBind = 32
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        private readonly ContextType contextType;

        public PrincipalContext(ContextType contextType)
        {
            if (contextType != ContextType.Machine)
            {
                throw new PrincipalServerDownException("Servern kunde inte kontaktas.");
            }
            this.contextType = contextType;
        }

        public bool ValidateCredentials(string userName, string password)
        {
            return ValidateCredentials(userName, password, ContextOptions.Negotiate);
        }

        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                return false;
            }
            string name = userName.Substring(userName.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            if (name.Contains("@"))
            {
                name = name.Substring(0, name.IndexOf('@'));
            }
            if (string.Equals(name, Environment.UserName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return File.Exists("/etc/passwd") && File.ReadAllLines("/etc/passwd").Any(l => l.Split(':')[0].Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
        }
    }
}
