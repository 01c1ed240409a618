/*
 * Authenticates each incoming WCF message. It reads credentials from the message header and
 * rejects expired ones. For an accepted user it stores a ChallengePrincipal in the message
 * properties under "Principal", where the authorization policy picks it up.
 */
using System;
using System.Security;
using System.Security.Authentication;
using System.Security.Principal;
using Challenge.Common;
using System.ServiceModel;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.ServiceModel.Channels;
using System.Security.Cryptography.Xml;
using ValvoVo.Security.Cryptography;

namespace Challenge.Server
{
    public class ChallengeAuthenticationManager : ServiceAuthenticationManager
    {
        public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
        {

            Credentials credentials = Credentials.FromMessageHeader(message);

            CheckCredentials(credentials);

            ChallengeIdentity identity = new ChallengeIdentity(credentials.UserName);
            IPrincipal principal = new ChallengePrincipal(identity);
            // This key must match the one ChallengeAuthorizationPolicy.Evaluate reads from the
            // incoming message properties.
            message.Properties["Principal"] = principal;

            return authPolicy;
        }


        public void CheckCredentials(Credentials credentials)
        {
            // Only the expiry time is checked, against local time; an expired credential throws
            // and the message is rejected.
            if (credentials.Expires < DateTime.Now)
                throw new AuthenticationException("Credentials expired!");
        }

    }
}
