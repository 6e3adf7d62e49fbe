/*
 * Holds a request URI, username and password in a form XmlSerializer can round-trip.
 */
using System;
using System.Xml.Serialization;

namespace Nordelin.Core.Web.RestClient.Models
{
    public class DigestAuthCredentials
    {
        /// <summary>
        /// For XmlSerializer, which needs a parameterless constructor.
        /// </summary>
        public DigestAuthCredentials()
        {
        }

        public DigestAuthCredentials(Uri requestUri, string username, string password)
        {
            RequestUri = requestUri;
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Each property maps to an XML element with the given name, so these names fix the
        /// serialized format.
        /// </summary>
        [XmlElement("RequestUri")]
        public Uri RequestUri { get; set; }

        [XmlElement("Username")]
        public string Username { get; set; }

        [XmlElement("Password")]
        public string Password { get; set; }
    }
}
