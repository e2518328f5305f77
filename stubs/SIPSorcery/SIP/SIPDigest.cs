// Stand-in for the SIPSorcery library (namespace SIPSorcery.SIP): digest authentication (RFC 2617 MD5, qop auth) of a
// request challenged by a 401 or 407 response.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP
{
    internal static class SIPDigest
    {
        /// <summary>Adds the Authorization (401) or Proxy-Authorization (407) header answering the challenge; realm null:
        /// the challenge's. False when the response carries no digest challenge.</summary>
        internal static bool Authorize(SIPRequest request, SIPResponse challenge, string username, string password, string realm)
        {
            bool proxy = challenge.StatusCode == 407;
            string text = challenge.Header.GetUnknownHeaderValue(proxy ? "Proxy-Authenticate" : "WWW-Authenticate");
            if (text == null || !text.StartsWith("Digest", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(text.Substring(6), @"(\w+)\s*=\s*(?:""([^""]*)""|([^,\s]+))"))
            {
                p[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            }

            p.TryGetValue("nonce", out string nonce);
            realm = realm ?? (p.TryGetValue("realm", out string r) ? r : "");
            string uri = request.URI.ToString();
            string ha1 = Md5(username + ":" + realm + ":" + password);
            string ha2 = Md5(request.MethodName + ":" + uri);
            var value = new StringBuilder("Digest username=\"" + username + "\",realm=\"" + realm + "\",nonce=\"" + nonce + "\",uri=\"" + uri + "\"");
            if (p.TryGetValue("qop", out string qop) && Regex.IsMatch(qop, @"\bauth\b"))
            {
                string cnonce = CallProperties.NewId();
                value.Append(",response=\"" + Md5(ha1 + ":" + nonce + ":00000001:" + cnonce + ":auth:" + ha2) + "\",cnonce=\"" + cnonce + "\",nc=00000001,qop=auth");
            }
            else
            {
                value.Append(",response=\"" + Md5(ha1 + ":" + nonce + ":" + ha2) + "\"");
            }

            // The challenge's algorithm parameter is never read, so the answer always names and
            // uses MD5, while the library's digest also supports SHA-256.
            value.Append(",algorithm=MD5");
            if (p.TryGetValue("opaque", out string opaque))
            {
                value.Append(",opaque=\"" + opaque + "\"");
            }

            request.Header.UnknownHeaders.Add((proxy ? "Proxy-Authorization: " : "Authorization: ") + value);
            return true;
        }

        internal static bool IsChallenge(SIPResponse response)
        {
            return response != null && (response.StatusCode == 401 || response.StatusCode == 407);
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
