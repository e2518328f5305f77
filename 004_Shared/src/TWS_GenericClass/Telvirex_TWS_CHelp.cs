/*
 * Decides whether a connection's caller or user is red-listed, and whether a user should be
 * started based on their authorized applications. The red-list check first uses the flag on the
 * connection's first user. Only if that flag is not set does it look up contacts by the
 * connection's device number and scan their phones for a red-listed match. It logs the result
 * either way. The start check compares the user's authorized application guids with the client
 * application list.
 */
using System;
using System.Linq;
using TWS_Context;
using TWS_Constants;
using TWS_Database;
using TWS_Logger;
namespace Telvirex.TWS.GenericClass {
public class CHelp {

		    public static bool IsCallerorUserInRedList(CGenericConnection conn) {
		      bool isRedList = false;
		      if(conn != null) {

		        if (conn.m_Users != null
		          && conn.m_Users.Length > 0
		          && conn.m_Users[0] != null) {
		          isRedList = conn.m_Users[0].m_IsRedList;
		        }

		        // Contacts are looked up only when the user flag has not already decided the
		        // result.
		        if (!isRedList) {
		          CContact[] contacts = TWS_Context.CContext.Controllers.Contacts.GetByPhoneNumber(conn.m_deviceNumber, conn.m_domainGuid, false, conn.m_userGuid);
		          if (contacts != null) {
		            isRedList = contacts.Any(c => {
		              bool found = false;
		              if (c.Phones != null) {
		                foreach (var item in c.Phones) {
		                  // RedList holds text, so it is compared with "True". A leading "+33" is
		                  // stripped before matching, so "+33612345678" matches device number
		                  // "612345678".
		                  if (item.RedList == $"{true}" && (item.RawValue.StartsWith("+33") ? item.RawValue.Substring(3) : item.RawValue) == conn.m_deviceNumber) {
		                    found = item.RedList == $"{true}";
		                    if (found) {
		                      CLogger.Info("Found contact ({0}) for user {1} with FLName: {2},{3}", conn.m_deviceNumber, conn.m_userGuid, string.IsNullOrEmpty(c.Firstname) ? "" : c.Firstname, string.IsNullOrEmpty(c.Lastname) ? "" : c.Lastname);
		                      break;
		                    }
		                  }
		                }
		              }
		              return found;
		            });
		          }
		        }
		      }

		      CLogger.Info("** IsRedList process  = {0}", isRedList);
		      return isRedList;
		    }


        public static bool shouldStartThisUser(string userGuid, bool allAutoStart = false) {
            bool isClientApplicationsAssigned = false;
            String[] usertgts = TWS_Context.CContext.Controllers.Authorizations.GetAuthorizedSomethingsGuidsByUser(userGuid, EGuidType.Application);
            String[] clientApps = CTwsApplicationsGuids.GetClientApplications(true);
            // A user with no authorized applications is never started.
            if (usertgts.Length > 0) {
                // With allAutoStart set, any client application is enough. Otherwise SRV alone is
                // enough, or STA or STE together with some client application.
                isClientApplicationsAssigned = allAutoStart ? usertgts.Any(g => clientApps.Contains(g)) : usertgts.Any(g => g == CTwsApplicationsGuids.SRV) || ((usertgts.Any(g => g == CTwsApplicationsGuids.STA) || usertgts.Any(g => g == CTwsApplicationsGuids.STE)) && usertgts.Any(g => clientApps.Contains(g)));
            }
            return isClientApplicationsAssigned;
        }
    }

}
