/*
 * Returns one fixed network credential for every request, after splitting a backslash-qualified
 * user name into domain and user.
 */
using System;
using System.Net;

namespace ixtaNex.Collectors
{
    public class ProxyCredentials : ICredentials
    {
        NetworkCredential _creds;
        public ProxyCredentials(string user, string password)
        {
            string domain = "";
            // With empty entries dropped, "CORP\bob" yields two parts and sets the domain, while
            // "bob" yields one and keeps an empty domain.
            string[] split = user.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 2)
            {
                domain = split[0];
                user = split[1];
            }
            _creds = new NetworkCredential(user, password, domain);
        }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            // The uri and authType are ignored.
            return _creds;
        }
    }

}
