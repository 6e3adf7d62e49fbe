/*
 * Settings for one REST client: base service URI, user agent, retry limit, optional HMAC signing
 * values and a Digest credential cache. ExpandableObjectConverter lets a property grid expand the
 * object.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;


namespace Nordelin.Core.Web.RestClient.Models
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class RestClientConfig
    {
        #region private members

        private readonly List<DigestAuthCredentials> _digestCredentials = new List<DigestAuthCredentials>();
        private readonly CredentialCache _loginCredentials = new CredentialCache();

        #endregion private members

        #region constructors

        public RestClientConfig()
        {
            this.UserAgent = "Nordelin Client Application";
            // RestClient.HandleWebException compares its retry counter with this value, so 3
            // allows four retries after the first attempt.
            this.MaxRetryCount = 3;
        }

        #endregion constructors

        #region public properties

        public string AuthHMACServiceId { get; set; }

        public string AuthHMACSecretId { get; set; }

        public string AuthHMACSecretKey { get; set; }

        public string ServiceURI { get; set; }

        public string UserAgent { get; set; }

        public int MaxRetryCount { get; set; }

        #endregion public properties

        #region public methods

        public bool IncludeAuthHMACAuthorization
        {
            get
            {
                // Signing depends only on the secret ID being set; the key and the service ID are
                // not checked here.
                return !String.IsNullOrEmpty(this.AuthHMACSecretId);
            }
        }

        public int Timeout
        {
            get
            {
                // Fixed at 60000 ms, which RestClient uses as HttpWebRequest.Timeout.
                return 60000;
            }
        }

        public string GetServiceRouteURL(string route)
        {
            // Plain concatenation with no slash added, so the base URI and the route must supply
            // exactly one separating '/'.
            return ServiceURI + route;
        }

        public CredentialCache LoginCredentials
        {
            get
            {
                return _loginCredentials;
            }
        }

        public bool IsSetLoginCredentials()
        {
            // The field is readonly and set when the object is created, so this returns true in
            // every shown case.
            return _loginCredentials != null;
        }

        public void AddDigestCredentials(string username, string password, Uri requestUri)
        {
            _digestCredentials.Add(new DigestAuthCredentials(requestUri, username, password));
            // CredentialCache rejects a second entry for the same URI and Digest scheme with
            // ArgumentException.
            LoginCredentials.Add(requestUri, "Digest", new NetworkCredential(username, password));
        }

        #endregion  public methods

    }
}
