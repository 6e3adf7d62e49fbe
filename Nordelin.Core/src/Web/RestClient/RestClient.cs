/*
 * Sends HTTP requests to one configured service and turns the replies into XML-deserialized
 * objects or raw bytes. Each public Invoke method passes a request factory to Invoke or
 * InvokeBinaryGet. These build a fresh HttpWebRequest for each attempt, write any body, read the
 * response, and ask HandleWebException whether to retry. Requests built by CreateWebRequest carry
 * an AuthHMAC header when a secret ID is configured, while form posts go through
 * CreateSimpleWebRequest without one. Retry pauses grow fourfold, and the static Shutdown, shared
 * by all instances, cuts them short.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Threading;

using Nordelin.Core.Config;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;
using Nordelin.Core.Web.RestClient.Models;

namespace Nordelin.Core.Web.RestClient
{
    public class RestClient
    {
        #region private members

        /// <summary>
        /// These are static, so one Shutdown call reaches every RestClient. Nothing here resets the
        /// flag or the event, so after shutdown every pause ends at once.
        /// </summary>
        private static ManualResetEvent _shutDownEvent = new ManualResetEvent(false);
        private static volatile bool _isShutdown = false;

        #endregion private members

        #region constructors

        public RestClient(RestClientConfig config)
        {
            this.Config = config;
        }

        #endregion constructors

        #region application states

        /// <summary>
        /// The flag is set before the event, so an Invoke loop woken from its pause already sees
        /// _isShutdown when it tests the loop condition.
        /// </summary>
        public static void Shutdown()
        {
            _isShutdown = true;
            _shutDownEvent.Set();
        }

        #endregion application states

        #region properties

        public RestClientConfig Config { get; private set; }

        #endregion properties

        #region AuthHMAC methods
      
        /// <summary>
        /// Base64 of the MD5 digest, used both as the Content-MD5 header and inside the signed
        /// string.
        /// </summary>
        private static string ComputeMD5HashAsBase64String(byte[] data)
        {

            MD5 md5 = MD5.Create();
            return Convert.ToBase64String(md5.ComputeHash(data));
        }

        /// <summary>
        /// The key is the UTF-8 bytes of the secret and the message is encoded as UTF-8 too, so the
        /// server must encode both the same way to match.
        /// </summary>
        private static string ComputeHMACSHA1AsBase64String(string secret, string message)
        {
           // secret as the key to sign stringToSign
            HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secret));

            // message to sign
            // UTF-8 encoding
            byte[] msg = Encoding.UTF8.GetBytes(message);                         
            
            // Apply HMAC
            byte[] hash = hmac.ComputeHash(msg);

            return Convert.ToBase64String(hash);                       
        }

        /// <summary>
        /// Signs five values joined by newlines: verb, content type, content MD5, secret ID and
        /// path. For a GET with no body the two middle values are empty, giving GET, three
        /// newlines, the secret ID, a newline and the path. contentMD5 is handed back so the caller
        /// sends the same value it signed.
        /// </summary>
        private static string CreateAuthHMACHeader(string serviceId, string secretId, string secret, string httpVerb, string contentType, string requestURI, byte[] requestData, out string contentMD5)
        {
            // compute MD5 Hash of request data and base 64 encode it
            contentMD5 = (requestData != null && requestData.Length > 0)
                ? RestClient.ComputeMD5HashAsBase64String(requestData) : String.Empty;

            // create string to sign
            string stringToSign = httpVerb + "\n" + contentType + "\n" + contentMD5 + "\n" + secretId + "\n" + requestURI;
            
            // compute HMAC
            string hmacBase64String = RestClient.ComputeHMACSHA1AsBase64String(secret, stringToSign);

            // serviceId defaults to AuthHMAC if it's not provided
            if (String.IsNullOrEmpty(serviceId))
            {
                serviceId = "AuthHMAC";
            }

            // create header
            return String.Format("{0} {1}:{2}", serviceId, secretId, hmacBase64String);
        }

        
        #endregion AuthHMAC methods

        #region invoke methods

        /// <summary>
        /// No content type and no body, as for GET and DELETE, so the content type line in the
        /// signature is empty too.
        /// </summary>
        private HttpWebRequest CreateWebRequest(string route, string method)
        {
            return CreateWebRequest(route, method, String.Empty, null);
        }

        /// <summary>
        /// Builds one attempt's request: proxy, credentials, fixed connection settings, content
        /// headers and, when configured, the AuthHMAC headers. It writes no body; Invoke does that
        /// later through GetRequestStream.
        /// </summary>
        private HttpWebRequest CreateWebRequest(string route, string method, string contentType, byte[] requestData)
        {
            string url = this.Config.GetServiceRouteURL(route);

            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

            if (request == null)
            {
                string strMessage = String.Format("request is null: route = {0}, method = {1}", route, method);
                HeliumEventLog.Instance.Error(strMessage);
                throw new HeliumWebException(strMessage);
            }
            
            // use the proxy, if configured
           if (WebProxySettings.Instance.HaveProxySettings())
            {
                request.Proxy = new WebProxy(WebProxySettings.Instance.ProxyHost, WebProxySettings.Instance.ProxyPort);
            }

            if (this.Config.IsSetLoginCredentials())
            {
                request.Credentials = this.Config.LoginCredentials;
            }

            request.AllowAutoRedirect = false;
            // A ServicePoint is shared by requests to the same host, so this setting reaches
            // beyond this request.
            request.ServicePoint.Expect100Continue = true;
            // With write buffering off the body streams straight out, so ContentLength must be
            // known before GetRequestStream; it is set below whenever there is a body.
            request.AllowWriteStreamBuffering = false;
            request.UserAgent = this.Config.UserAgent;

            request.Method = method;
            request.Timeout = this.Config.Timeout;
            // Without keep-alive, each attempt opens its own connection.
            request.KeepAlive = false;

            if (!string.IsNullOrEmpty(contentType))
                request.ContentType = contentType;

            if (requestData != null)
                request.ContentLength = requestData.Length;
            
            // if a shared secret key is configured, authenticate the request
            if (this.Config.IncludeAuthHMACAuthorization)
            {
                string contentMD5;
                // The signed URI is AbsolutePath, which leaves out the query string, so the query
                // is not covered by the signature.
                string authHMACHeader = RestClient.CreateAuthHMACHeader(this.Config.AuthHMACServiceId, 
                    this.Config.AuthHMACSecretId, 
                    this.Config.AuthHMACSecretKey, 
                    method, 
                    contentType,
                    request.RequestUri.AbsolutePath,
                    requestData, 
                    out contentMD5);

                // With no body this header is sent empty, which matches the empty MD5 line that
                // was signed.
                request.Headers["Content-MD5"] = contentMD5;
                request.Headers["AccessId"] = this.Config.AuthHMACSecretId;                
                request.Headers["Authorization"] = authHMACHeader;
            }

            return request;
        }

        /// <summary>
        /// Same setup as CreateWebRequest but without AuthHMAC headers, and the content length
        /// comes from the caller rather than from a byte array.
        /// </summary>
        private HttpWebRequest CreateSimpleWebRequest(string route, string method, string contentType, Int32 contentLength)
        {
            string url = this.Config.GetServiceRouteURL(route);

            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

            if (request == null)
            {
                string strMessage = String.Format("request is null: route = {0}, method = {1}", route, method);
                HeliumEventLog.Instance.Error(strMessage);
                throw new HeliumWebException(strMessage);
            }

            // use the proxy, if configured
            if (WebProxySettings.Instance.HaveProxySettings())
            {
                request.Proxy = new WebProxy(WebProxySettings.Instance.ProxyHost, WebProxySettings.Instance.ProxyPort);
            }

            if (this.Config.IsSetLoginCredentials())
            {
                request.Credentials = this.Config.LoginCredentials;
            }

            request.AllowAutoRedirect = false;
            request.ServicePoint.Expect100Continue = true;
            request.AllowWriteStreamBuffering = false;
            request.UserAgent = this.Config.UserAgent;

            request.Method = method;
            request.Timeout = this.Config.Timeout;
            request.KeepAlive = false;

            if (!string.IsNullOrEmpty(contentType))
                request.ContentType = contentType;

            request.ContentLength = contentLength;

            return request;
        }

        private HttpWebRequest CreateApplicationFormWebRequest(string route, string method, byte[] formData)
        {
            return CreateSimpleWebRequest(route, method, "application/x-www-form-urlencoded", formData.Length);
        }

        private HttpWebRequest CreateXmlWebRequest(string route, string method, byte[] requestData)
        {
            return CreateWebRequest(route, method, "application/xml", requestData);
        }

        private HttpWebRequest CreateBinaryWebRequest(string route, string method, byte[] requestData)
        {
            return CreateWebRequest(route, method, "application/octet-stream", requestData);
        }

        public T InvokeGet<T>(string actionName, string route)
        {            
            return Invoke<T>(actionName, () => CreateWebRequest(route, "GET"), null);
        }

        /// <summary>
        /// Sent with an octet-stream content type and no body; when signing is on, that content
        /// type is part of the signed string.
        /// </summary>
        public byte[] InvokeBinaryGet(string route)
        {
            return InvokeBinaryGet(() => CreateBinaryWebRequest(route, "GET", null));
        }
        
        public T InvokePut<T>(string actionName, string route, string requestXml)
        {
            return InvokePut<T>(actionName, route, new System.Text.UTF8Encoding().GetBytes(requestXml));
        }

        public T InvokePut<T>(string actionName, string route, byte[] requestData)
        {
            return Invoke<T>(actionName, () => CreateXmlWebRequest(route, "PUT", requestData), requestData);
        }

        public T InvokeFormPost<T>(string actionName, string route, string formData)
        {
            // '&' separates the fields and the first '=' of each splits name from value; each name
            // and value is escaped on its own, so a '=' or '+' in a value reaches the server as it is.
            string escapedFormData = string.Join("&", formData.Split('&').Select(field =>
                string.Join("=", field.Split(new[] { '=' }, 2).Select(Uri.EscapeDataString))));
            // For "a=1&b=x y" the escaped form is "a=1&b=x%20y". A raw '&' inside a value would
            // split it into a separate field.
            byte[] rawBytes = new System.Text.UTF8Encoding().GetBytes(escapedFormData);
            // The same byte array sets ContentLength and is written as the body, so the two
            // lengths always agree.
            return Invoke<T>(actionName, () => CreateApplicationFormWebRequest(route, "POST", rawBytes), rawBytes);
        }

        public T InvokePost<T>(string actionName, string route, byte[] requestData)
        {
            return Invoke<T>(actionName, () => CreateBinaryWebRequest(route, "POST", requestData), requestData);
        }

        public T InvokeBinaryPost<T>(string actionName, string route, byte[] requestData)
        {
            return Invoke<T>(actionName, () => CreateBinaryWebRequest(route, "POST", requestData), requestData);
        }

        public T InvokeDelete<T>(string actionName, string route)
        {            
           return Invoke<T>(actionName, () => CreateWebRequest(route, "DELETE"), null);
        }

        /// <summary>
        /// Each attempt sends a new request from createRequest, as an HttpWebRequest cannot be sent
        /// twice.
        /// </summary>
        private T Invoke<T>(string actionName, Func<WebRequest> createRequest, byte[] requestData)
        {
            T responseObj = default(T);
            bool retry;
            int retries = 0;

            HeliumEventLog.Instance.Trace(String.Format("Helium.Adapters.Web.Invoking: {0}", actionName));

            do
            {
                // Made outside the try, so a request that cannot be made throws its own exception.
                WebRequest request = createRequest();

                try
                {
                    // serialize the request object -- conditionally
                    if (requestData != null)
                    {                        
                        // The body is written before GetResponse, and with buffering off its
                        // length must equal the ContentLength set when the request was built.
                        using (Stream requestStream = request.GetRequestStream())
                        {
                            requestStream.Write(requestData, 0, requestData.Length);
                        }
                    }

                       // get the response
                    string responseXml;

                    // Error statuses make GetResponse throw WebException, which the handler below
                    // inspects.
                    using (HttpWebResponse httpResponse = request.GetResponse() as HttpWebResponse)
                    {
                        if (httpResponse == null)
                        {
                            HeliumEventLog.Instance.Error("httpResponse is null");
                            // The general catch below catches this exception and wraps it in
                            // another HeliumWebException.
                            throw new HeliumWebException("httpResponse is null");
                        }

                        StreamReader streamMessage = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8);
                        responseXml = streamMessage.ReadToEnd();
                    }

                    // deserialize the response
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    // A deserialization failure reaches the general catch and is wrapped, with no
                    // retry.
                    responseObj = (T)xmlSerializer.Deserialize(new StringReader(responseXml));
                    retry = false;
                }
                catch (WebException ex)
                {
                    // HandleWebException returns true or throws. Anything it throws leaves the
                    // method unwrapped, because a throw inside one catch clause is not caught by
                    // its sibling.
                    retry = HandleWebException(ex, ref retries);
                }
                catch (Exception ex)
                {
                    throw new HeliumWebException(ex);
                }
            }
            while (retry && !_isShutdown);

            // A shutdown during the pause before a retry leaves no response.
            if (retry)
                throw new HeliumWebException("shut down before the request could be retried");

            return responseObj;
        }
        
        /// <summary>
        /// Uses the same retry loop as Invoke for a body-less GET that returns raw bytes, but this
        /// loop does not test _isShutdown. After Shutdown the pauses end at once, so attempts
        /// repeat back to back until HandleWebException throws.
        /// </summary>
        private byte[] InvokeBinaryGet(Func<WebRequest> createRequest)
        {
            byte[] responseData = null;
            bool retry;
            int retries = 0;

            HeliumEventLog.Instance.Trace(String.Format("Helium.Adapters.Web.InvokingBinaryGet: {0}", "GET"));

            do
            {
                // Made outside the try, so a request that cannot be made throws its own exception.
                WebRequest request = createRequest();

                try
                {
                    // get the response
                    using (HttpWebResponse httpResponse = request.GetResponse() as HttpWebResponse)
                    {
                        if (httpResponse == null)
                        {
                            HeliumEventLog.Instance.Error("httpResponse is null");
                            throw new HeliumWebException("httpResponse is null");
                        }

                        responseData = slurpInputStream(httpResponse.GetResponseStream());
                    }

                    retry = false;
                }
                catch (WebException ex)
                {
                    retry = HandleWebException(ex, ref retries);
                }
                catch (Exception ex)
                {
                    throw new HeliumWebException(ex);
                }
            }
            while (retry);

            return responseData;
        }

        /// <summary>
        /// Copies the stream in 32 KiB blocks until Read returns zero, which marks the end, and
        /// returns everything read.
        /// </summary>
        private static byte[] slurpInputStream(Stream stream)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                const int BLOCK_SIZE = 32 * 1024;
                byte[] block = new byte[BLOCK_SIZE];

                while (true)
                {
                    int byteCount = stream.Read(block, 0, block.Length);

                    if (byteCount <= 0)
                        return buffer.ToArray();
                    
                    buffer.Write(block, 0, byteCount);
                }
            }
        }

        /// <summary>
        /// Decides whether the caller should try again: it pauses and returns true, or it throws,
        /// and it never returns false. With MaxRetryCount 3, failures at retries 0 to 3 pause 100,
        /// 400, 1600 and 6400 ms. The fifth failure finds retries at 4 and throws, so there are
        /// five attempts in all.
        /// </summary>
        private bool HandleWebException(WebException we, ref int retries)
        {
            HttpStatusCode httpStatusCode;

            // Disposing the error response releases it; only the status code is kept past this
            // block.
            using (HttpWebResponse httpResponse = we.Response as HttpWebResponse)
            {
                // perform retries for specific http status codes
                if (httpResponse == null)
                {
                    // Without a response, only a failed connect is retried; any other status, such
                    // as a name lookup failure or a timeout, is thrown at once.
                    if (we.Status == WebExceptionStatus.ConnectFailure)
                    {
                        if (retries > this.Config.MaxRetryCount)
                        {
                            throw new HeliumWebConnectFailureException();
                        }
                        else
                        {                            
                            PauseOnRetry(retries++);
                            return true;
                        }
                    }
                    else
                    {
                        throw new HeliumWebException(we);
                    }
                }

                httpStatusCode = httpResponse.StatusCode;
            }

            switch (httpStatusCode)
            {
                // Server error, service unavailable and request timeout are retried until the
                // count runs out.
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.ServiceUnavailable:
                case HttpStatusCode.RequestTimeout:
                    if (retries > this.Config.MaxRetryCount)
                        throw new HeliumWebException(we);

                    PauseOnRetry(retries++);
                    break;

                default:
                    // The exception is logged first. Then 404 and 403 map to their own exceptions,
                    // and any other status to HeliumWebException.
                    HeliumEventLog.Instance.Error(we.ToString());

                    if (httpStatusCode == HttpStatusCode.NotFound)
                        throw new HeliumNotFoundException();

                    if (httpStatusCode == HttpStatusCode.Forbidden)
                        throw new HeliumAccessDeniedException();

                    throw new HeliumWebException(we);
            }

            return true;
        }
        
        #endregion invoke methods 

        #region private methods

        private static void PauseOnRetry(int retries)
        {
            // The cast happens before the multiply: retries 0, 1 and 2 give 100, 400 and 1600 ms.
            // From retries 13 on, the int product no longer fits.
            int delayMs = (int)Math.Pow(4, retries) * 100; // exp backoff: 0.1, 0.4, 1.6, 6.4 secs, ...

            // let the user know
            HeliumEventLog.Instance.Trace(String.Format("SoarWebServiceClient.PauseOnRetry: delay = {0}", delayMs));

            // wait... or return if shutting down
            bool shutDownEventFired = _shutDownEvent.WaitOne(delayMs, false);

            // WaitOne returned true because Shutdown set the event before the delay ran out. This
            // only logs it; the caller retries either way, and Invoke then stops on _isShutdown.
            if (shutDownEventFired)
            {
                // let the user know
                HeliumEventLog.Instance.Trace("SoarWebServiceClient.PauseOnRetry: exit event fired");
            }
        }
        
        /// <summary>
        /// Takes the user agent and retry count from CoreSettings. Timeout stays at its fixed
        /// value, and no signing values or credentials are set.
        /// </summary>
        public static RestClient Create(string serviceURI)
        {
            return new RestClient(new RestClientConfig()
            {
                ServiceURI = serviceURI,
                UserAgent = CoreSettings.Instance.WebUserAgent,
                MaxRetryCount = CoreSettings.Instance.WebRetryCount
            });
        }
        

        #endregion private methods

    }
}
