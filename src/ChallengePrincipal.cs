/*
 * Wraps an identity and works out its roles lazily on the first Roles or IsInRole call. Only one
 * hard-coded user name gets roles, so for anyone else Roles is null and IsInRole returns false.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace Challenge.Server
{
    public class ChallengePrincipal : IPrincipal
    {
        private IIdentity identity;
        private string[] roles = null;

        public ChallengePrincipal(IIdentity identity)
        {
            this.identity = identity;
        }

        public static ChallengePrincipal Current
        {
            get
            {
                // This is null when the thread's principal is of another type.
                return Thread.CurrentPrincipal as ChallengePrincipal;
            }
        }

        public IIdentity Identity
        {
            get { return identity; }
        }

        public string[] Roles
        {
            get
            {
                EnsureRoles();
                return roles;
            }
        }

        public bool IsInRole(string role)
        {
            EnsureRoles();
            return roles != null && roles.Contains(role);
        }

        /// <summary>
        /// Subclasses can override this to supply roles for other names.
        /// </summary>
        protected virtual void EnsureRoles()
        {
            if (identity.Name == "Jordan")
                roles = new string[] { "User", "Admin", "Manager" };
        }
    }
}
