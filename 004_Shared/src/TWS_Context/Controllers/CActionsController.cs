// Stand-in for the SMTP host: no mail server on these machines, so the mail is written to the log instead of being sent.
using System;
using TWS_Logger;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CActionsController Actions { get; } = new CActionsController();
        }
    }

    /// <summary>Actions done for a user, such as mailing a missed call.</summary>
    public class CActionsController
    {
        /// <summary>Mails the user that a call was not answered (logged: no SMTP host here).</summary>
        public void SendEmailForNoAnswerCall(string userGuid, string personGuid, string display, string number, DateTime time)
        {
            CLogger.Info("Mail to user {0}: missed call from {1} ({2}, person {3}) at {4:yyyy-MM-dd HH:mm:ss}", userGuid, display, number, personGuid, time);
        }
    }
}
