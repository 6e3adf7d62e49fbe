/*
 * Base exception for web request failures. The constructor that takes an exception keeps it in
 * RequestException, not InnerException, and leaves Message at its default. Status stays 0 unless
 * the message-and-status constructor is used.
 */
using System;
using System.Net;

namespace Nordelin.Core.Web.RestClient
{
    public class HeliumWebException : Exception
    {
        public Exception RequestException { get; private set; }
        public HttpStatusCode Status { get; private set; }

        public HeliumWebException()
        {
        }

        public HeliumWebException(Exception e)
        {
            RequestException = e;
        }

        public HeliumWebException(string message)
            : base(message)
        {

        }

        public HeliumWebException(string message, HttpStatusCode status)
            : base(message)
        {
            Status = status;
        }
    }
}
