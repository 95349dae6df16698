/*
 * Makes every HTTP request from a WebClient use one caller-supplied CookieContainer, so cookies
 * persist across requests and across client instances that share the container.
 */
using System;
using System.Net;

namespace Misaria.Norterel.Fido2.Network
{
    public class CookieWebClient : WebClient
    {
        CookieContainer cookieContainer;

        public CookieWebClient(CookieContainer cookieContainer)
        {
            this.cookieContainer = cookieContainer;
        }
        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            // Non-HTTP requests, such as file URIs, carry no cookies.
            if (request is HttpWebRequest)
            {
                (request as HttpWebRequest).CookieContainer = this.cookieContainer;
            }
            return request;
        }
    }
}
