using System.Linq;
using TWS_Database;

namespace TWS_Context
{
    public static partial class CContext
    {
        public static partial class Controllers
        {
            public static CContactsController Contacts { get; } = new CContactsController();
        }
    }

    /// <summary>Finds contact cards (CContact) by phone number and by person.</summary>
    public class CContactsController
    {
        /// <summary>The contacts of the domain (and those of no domain) having the number among their phones, compared in normalised form;
        /// only users' contacts when usersOnly. Every contact of the domain is visible to the user asking (userGuid).</summary>
        public CContact[] GetByPhoneNumber(string phoneNumber, string domainGuid, bool usersOnly = false, string userGuid = null)
        {
            string reverse = CContext.Controllers.DialingPlan.NormalizeNumberForReverse(domainGuid, phoneNumber);
            if (string.IsNullOrEmpty(reverse)) return new CContact[0];
            return CContext.Database.Queryable<CContact>()
                .Where(c => (!usersOnly || c.IsUser) && (string.IsNullOrEmpty(c.DomainGuid) || c.DomainGuid == domainGuid)
                    && c.PhoneNumbers != null && c.PhoneNumbers.Any(p => p.PhoneNumberReverse == reverse))
                .ToArray();
        }

        /// <summary>The contact cards of a person (its cards in every directory).</summary>
        /// <summary>Ok when the user is connected (has a Connection or Telecommuting presence); Result: that presence, the
        /// Telecommuting one first.</summary>
        public CResult<CPresence> UserIsConnectedByPresence(string userGuid)
        {
            var presences = CContext.Database.Queryable<CContact>().FirstOrDefault(c => c.Guid == userGuid)?.Presences ?? new System.Collections.Generic.List<CPresence>();
            CPresence presence = presences.FirstOrDefault(p => p.Type == TWS_Constants.EPresenceType.Telecommuting)
                ?? presences.FirstOrDefault(p => p.Type == TWS_Constants.EPresenceType.Connection);
            return presence != null ? new CResult<CPresence> { Result = presence } : new CResult<CPresence> { ErrorMessage = "User " + userGuid + " is not connected" };
        }

        public CContact[] GetByPerson(string userGuid, string personGuid)
        {
            if (string.IsNullOrEmpty(personGuid)) return new CContact[0];
            return CContext.Database.Queryable<CContact>().Where(c => c.PersonGuid == personGuid || c.Guid == personGuid).ToArray();
        }

        /// <summary>Fills the contact (in place, or a new one when null) from the card found for the number;
        /// an error, and the contact left as it is (no PersonGuid), when no card has the number.</summary>
        public CResult Resolve(ref CContact contact, string phoneNumber, string userGuid, string domainGuid)
        {
            CContact found = GetByPhoneNumber(phoneNumber, domainGuid, false, userGuid).OrderBy(c => c.Source).FirstOrDefault();
            if (found == null) return new CResult { ErrorMessage = "No contact for number " + phoneNumber };
            if (contact == null) contact = new CContact();
            contact.Guid = found.Guid;
            contact.PersonGuid = found.PersonGuid ?? found.Guid;
            contact.Firstname = found.Firstname;
            contact.Lastname = found.Lastname;
            contact.Company = found.Company;
            contact.Source = found.Source;
            contact.DirectoryInfos = found.DirectoryInfos;
            contact.Phones = found.Phones;
            contact.PhoneNumbers = found.PhoneNumbers;
            return new CResult();
        }
    }
}
