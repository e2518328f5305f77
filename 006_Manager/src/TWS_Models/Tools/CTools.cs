/*
 * Static helpers: one logs a presence update for a user, the other resolves a relative URI against
 * a base URL.
 */
using System;
using Telvirex.TWS.GenericClass;
using TWS_Logger;

namespace TWS_Models.Tools
{
    public static class CTools
    {
        public static void LogPresence(string message, string userGuid, CGenericPresence presence)
        {
            CLogger.Debug("{0} - user {1}: presence of {2}", message, userGuid, presence?.ContactGuid);
        }

        /// <summary>The URI made absolute on the base URL when it is relative.</summary>
        public static string BuildUri(string baseUrl, string uri)
        {
            if (string.IsNullOrEmpty(uri) || Uri.IsWellFormedUriString(uri, UriKind.Absolute) || string.IsNullOrEmpty(baseUrl))
                return uri;
            return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), uri.TrimStart('/')).ToString();
        }
    }
}
