// Stand-in for System.DirectoryServices.AccountManagement (Active Directory principals). Mono has no such assembly, and
// without one SvmApi.GetTasksAsync fails to load before its try block. No directory server is reachable from here, so a
// Domain context cannot be opened: its constructor throws PrincipalServerDownException, as the real one does when the
// domain controller does not answer. Members sit on the same types as in the real assembly, or Mono cannot bind them.
using System;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// Only Domain is defined, with the same value 1 as in the real enum.
    /// </summary>
    public enum ContextType
    {
        Domain = 1,
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1,
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options)
        {
            throw new PrincipalServerDownException(string.Format("The server could not be contacted: {0}", name));
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        public string DistinguishedName { get; protected set; }

        public void Dispose()
        {
        }
    }

    public class AuthenticablePrincipal : Principal
    {
    }

    public class ComputerPrincipal : AuthenticablePrincipal
    {
        // No context can be opened (see PrincipalContext), so no directory holds the identity.
        public static ComputerPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            return null;
        }
    }

    public abstract class PrincipalException : Exception
    {
        protected PrincipalException(string message) : base(message)
        {
        }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }
}
