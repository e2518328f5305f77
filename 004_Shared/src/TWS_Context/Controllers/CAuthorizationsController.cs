using System.Linq;
using TWS_Constants;
using TWS_Database;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CAuthorizationsController Authorizations { get; } = new CAuthorizationsController();
        }
    }

    /// <summary>Reads the stored authorizations (CAuthorization).</summary>
    public class CAuthorizationsController
    {
        /// <summary>Guids of the users of the given kind that are authorized to something (an application, a phone queue …).</summary>
        public string[] GetAuthorizedUsersGuidsBySomething(string somethingGuid, EGuidType userType)
        {
            return CContext.Database.Queryable<CAuthorization>().Where(a => a.SomethingGuid == somethingGuid && a.UserType == userType)
                .Select(a => a.UserGuid).Distinct().ToArray();
        }

        /// <summary>Guids of the things of the given kind (applications, phone queues …) a user is authorized to.</summary>
        public string[] GetAuthorizedSomethingsGuidsByUser(string userGuid, EGuidType somethingType)
        {
            return CContext.Database.Queryable<CAuthorization>().Where(a => a.UserGuid == userGuid && a.SomethingType == somethingType)
                .Select(a => a.SomethingGuid).Distinct().ToArray();
        }

        /// <summary>Whether the user is authorized to the application.</summary>
        public bool IsUserAuthorizedToApplication(string applicationGuid, string userGuid)
        {
            return CContext.Database.Queryable<CAuthorization>().Any(a => a.SomethingGuid == applicationGuid && a.UserGuid == userGuid && a.SomethingType == EGuidType.Application);
        }
    }
}
