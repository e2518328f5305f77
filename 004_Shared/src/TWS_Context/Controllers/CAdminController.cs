using System.Linq;
using TWS_Constants;
using TWS_Database;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CAdminController Admin { get; } = new CAdminController();
        }
    }

    /// <summary>The administration's configuration: the domains' PBX links.</summary>
    public class CAdminController
    {
        /// <summary>The domain's PBX links that speak the protocol.</summary>
        public CPbxLink[] GetPbxLinksByProtocol(string domainGuid, EProtocol protocol)
        {
            return CContext.Database.Queryable<CPbxLink>().Where(l => l.DomainGuid == domainGuid && (EProtocol)l.Protocol == protocol).ToArray();
        }

        /// <summary>Guids of the groups the user belongs to.</summary>
        public string[] GetGroupsGuidsByUser(string userGuid)
        {
            return CContext.Database.Queryable<CGroup>().Where(g => g.UsersGuids != null && g.UsersGuids.Contains(userGuid)).Select(g => g.Guid).ToArray();
        }

        /// <summary>Guids of the group's users; null when no group has this guid.</summary>
        public string[] GetUsersGuidsByGroup(string groupGuid)
        {
            return CContext.Database.Queryable<CGroup>().Where(g => g.Guid == groupGuid).Select(g => (g.UsersGuids ?? new System.Collections.Generic.List<string>()).ToArray()).FirstOrDefault();
        }

        /// <summary>The domain's PBX links.</summary>
        public CPbxLink[] GetPbxLinksByDomain(string domainGuid)
        {
            return CContext.Database.Queryable<CPbxLink>().Where(l => l.DomainGuid == domainGuid).ToArray();
        }
    }
}
