using System.Linq;
using TWS_Database;
using TWS_Logger;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CNotificationsController Notifications { get; } = new CNotificationsController();
        }
    }

    /// <summary>Sends notifications to their owners: the stored notification is what the owner's clients show.</summary>
    public class CNotificationsController
    {
        /// <summary>Stores the notification (one per NotifGuid: a new object replaces the stored one) when persist, and logs it for its owner.</summary>
        public CResult SendNotification(CNotification notification, bool persist)
        {
            CResult result = new CResult();
            if (persist)
            {
                if (string.IsNullOrEmpty(notification.Guid))
                    notification.Guid = CContext.Database.Queryable<CNotification>().FirstOrDefault(n => n.NotifGuid == notification.NotifGuid)?.Guid;
                result = CContext.Database.Save(notification);
            }
            CLogger.Info("Notification {0} to {1}: {2}", notification.NotifGuid, notification.OwnerGuid, notification.Summary);
            return result;
        }
    }
}
