/*
 * Holds the server origin, relying-party id and endpoint paths a connector needs, and derives each
 * endpoint URL by joining Origin and a path.
 */
using System;
using System.Net;

namespace Misaria.Norterel.Fido2.Network
{
    public class WebAuthnServerSetting : IWebAuthnServerConnectorSetting, IProxySetting
    {
        private string _appId;
        public string AppId
        {
            get
            {
                if (_appId == null)
                {
                    return new Uri(this.Origin).Host;
                }
                return _appId;
            }
            set { _appId = value; }
        }
        private string _origin;
        public string Origin
        {
            get { return _origin; }
            set { _origin = value; }
        }
        public WebAuthnServerSetting()
        {
        }

        public string StartRegisterPath { get; set; }
        public string FinishRegisterPath { get; set; }
        public string StartAuthenticatePath { get; set; }
        public string FinishAuthenticatePath { get; set; }

        public IWebProxy Proxy { get; set; }

        public virtual string StartRegisterUrl
        {
            // Plain concatenation: a trailing slash on Origin gives a double slash, and a null
            // path leaves the URL ending in "/".
            get { return Origin + "/" + StartRegisterPath; }
        }

        public virtual string FinishRegisterUrl
        {
            get { return Origin + "/" + FinishRegisterPath; }
        }

        public virtual string StartAuthenticateUrl
        {
            get { return Origin + "/" + StartAuthenticatePath; }
        }

        public virtual string FinishAuthenticateUrl
        {
            get { return Origin + "/" + FinishAuthenticatePath; }
        }
    }
}
