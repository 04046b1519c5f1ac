using System.Linq;
using System.Security.Principal;

namespace Telrevel.Logic
{
    /// <summary>
    /// The principal of a call made with a valid token; Id is the token's user.
    /// </summary>
    public class EndpointUser : GenericPrincipal
    {
        public int? Id { get; set; }

        public EndpointUser(IIdentity identity, string[] roles) : base(identity, roles)
        {
        }
    }
}
