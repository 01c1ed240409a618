/*
 * Holds a user known only by name and always reports itself as authenticated with type
 * "Challenge", so it relies on the authentication manager having checked the credentials first.
 */
using System.Security.Principal;

namespace Challenge.Server
{
    public class ChallengeIdentity : IIdentity
    {
        private string name;

        public ChallengeIdentity(string name)
        {
            this.name = name;
        }

        public string AuthenticationType
        {
            get { return "Challenge"; }
        }

        public bool IsAuthenticated
        {
            get { return true; }
        }

        public string Name
        {
            get { return name; }
        }
    }
}
