// Stand-in for the Awesomium browser engine (not available): a session holds the cookies its
// views send.
using System;
using System.Net;
using System.Net.Http;

namespace Awesomium.Core
{
    public class WebSession
    {
        private readonly CookieContainer _cookies = new CookieContainer();

        internal WebSession()
        {
            Client = new HttpClient(new HttpClientHandler { CookieContainer = _cookies });
        }

        internal HttpClient Client { get; }

        /// <summary>
        /// Stores each name=value pair of the ';'-separated cookie string for the address.
        /// </summary>
        public void SetCookie(Uri url, string cookieString, bool httpOnly, bool forceSessionCookie)
        {
            foreach (var pair in cookieString.Split(';'))
            {
                var index = pair.IndexOf('=');
                if (index > 0)
                {
                    _cookies.Add(url, new Cookie(pair.Substring(0, index).Trim(), pair.Substring(index + 1).Trim()) { HttpOnly = httpOnly });
                }
            }
        }
    }
}
