/*
 * Declares the calls a client makes on the security controller over remoting; arguments are guid
 * arrays, single guids, text or nothing, and results are booleans, counts, strings or licence
 * records.
 */
using TWS_Database;

namespace TWS_Interfaces
{
    /// <summary>The security controller's remoting contract (CSecurityController).</summary>
    public interface ISecurityController
    {
        /// <summary>
        /// Both Can methods take the guids as an array, so one call answers for a whole batch with
        /// a single boolean.
        /// </summary>
        bool CanAddUsersToGroup(string[] guidsUsers, string guidGroup);
        bool CanAddSomeonesToApplication(string[] guidsSomeones, string guidApplication);
        void RemoveUsersFromGroup(string[] guidsUsers, string guidGroup);
        void RemoveSomeonesFromApplication(string[] guidsSomeones, string guidApplication);
        void DeleteGroups(string[] guidsGroups);
        string[] DropUnauthorizedApplications(string guidUser, string[] guidsApplications);
        int GetFreeAudioChannelLicences();
        int GetFreeVideoChannelLicences();
        int RemotingTest();
        string GetDongleIdent();
        CLicenceInfos[] GetLicencesStatus();
        int SaveLicenceFile(string content);
        void CleanLicences();
    }
}
