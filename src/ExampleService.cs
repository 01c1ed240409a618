/*
 * Implements the example WCF operations: returning a ServerInfo created per service instance,
 * adding two numbers for Admin callers only, and repeating a string.
 */
using Challenge.Common;
using System.Linq;
using System.Security.Permissions;
using System.ServiceModel;
using System.Text;

namespace Challenge.Server
{
    public class ExampleService : IExampleService
    {
        private ServerInfo info = new ServerInfo();

        public ExampleService()
        {
        }

        public ServerInfo GetServerInfo()
        {
            return info;
        }

        /// <summary>
        /// The demand checks Thread.CurrentPrincipal, so callers without the Admin role get a
        /// SecurityException.
        /// </summary>
        [PrincipalPermission(SecurityAction.Demand, Role = "Admin")]
        public int Sum(int a, int b)
        {
            return a + b;
        }

        public string MultiplyText(string text, int no)
        {
            StringBuilder txt = new StringBuilder();
            // A count of zero or less gives an empty string; "ab" with 3 gives "ababab".
            for (int i = 0; i < no; i++)
            {
                txt.Append(text);
            }
            return txt.ToString();
        }
    }
}
