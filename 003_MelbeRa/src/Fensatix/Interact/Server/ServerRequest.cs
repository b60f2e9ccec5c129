/*
 * Builds, sends and reads a single HTTP request to a server given by host and port. CreateRequest
 * assembles the URL from the host, the port and the text returned by requestDetails, then
 * configures an HttpWebRequest. Reading Response sends that request and records the link status
 * and any failure message. getResponseData or getData then drains and closes the response.
 * Subclasses change the behaviour through RequestMethod, requestDetails, validResponse and the
 * read methods. The Lock object and the Cancel flag are shared by CreateRequest and Abort, so a
 * request being built or sent on one thread can be stopped from another.
 */
#region Includes
using System;
using System.Data;
using System.Threading;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Security.Cryptography;
using System.IO;

using Fensatix.Interact.Data;
using MelbeRa;
#endregion // Includes

namespace Fensatix.Interact.Server
{
    /// <summary>
    /// Class constructing an HTTP request to be sent to a server
    /// </summary>
    public class ServerRequest
    {
        /// <summary>
        /// Prefix of every URL built in CreateRequest; every request is addressed with this scheme.
        /// </summary>
        private const string HTTPSTag = @"http://";
        private const string ColonTag = @":";

        #region ServerRequest constants
        /// <summary>
        /// Method names a subclass can return from RequestMethod; the base class returns GET.
        /// </summary>
        protected const string GETMETHOD = "GET";
        protected const string POSTMETHOD = "POST";
        /// <summary>
        /// Copied into HttpWebRequest.Timeout, which counts milliseconds, so a request gives up
        /// after 45 seconds and GetResponse fails with a Timeout status.
        /// </summary>
        protected const int MaxTimeout = 45000;
        #endregion // ServerRequest constants

        #region ServerRequest fields
        // status of the link that would carry the http request
        private System.Net.WebExceptionStatus linkStatus;

        private string password;
        private string userAgent;
        private string contentType;
        /// <summary>
        /// Set by CreateRequest and used by Response and Abort; null when no request was built or
        /// when the created WebRequest was not HTTP.
        /// </summary>
        protected HttpWebRequest httpRequest = null;
        /// <summary>
        /// Holds the last response obtained through Response, including an error response carried
        /// by a WebException; getResponseData reads and closes it.
        /// </summary>
        protected HttpWebResponse httpResponse = null;
        /// <summary>
        /// Taken by both CreateRequest and Abort so an abort cannot land while the request object
        /// is being replaced.
        /// </summary>
        protected object Lock = new object();
        private string FailureMessage_InternalDoNotUse;
        private Fensatix.Interact.Data.Results errorResults;
        /// <summary>
        /// Once Abort sets this, CreateRequest refuses to build and getResponseData refuses to
        /// read; nothing in this class clears it.
        /// </summary>
        private bool                          cancel;
        #endregion // ServerRequest fields
        /// <summary>
        /// The Class default constructor
        /// </summary>
        public ServerRequest()
        {
        }

        /// <summary>
        /// Gets the status of the link that would carry the http request
        /// </summary>
        public WebExceptionStatus LinkStatusValue
        {
            get { return linkStatus; }
            protected set { linkStatus = value; }
        }
        /// <summary>
        /// Sets the password used to build the request.
        /// </summary>
        public string Password
        {
            // Only this class can read the password, and it does so only to pass it to
            // requestDetails when the URL is built.
            private get { return password; }
            set { password = value; }
        }
        /// <summary>
        /// Constructed from the parameters into the request string to override default
        /// user agent string in device response.
        /// </summary>
        internal string UserAgent
        {
            get { return userAgent; }
            set { userAgent = value; }
        }
        /// <summary>
        /// Gets content type of resource being requested of the server.
        /// </summary>
        protected string ContentType
        {
            get { return contentType; }
            set { contentType = value; }
        }
        /// <summary>
        /// Values that represent error returned from an http request.
        /// </summary>
        public string FailureMessage
        {
            get { return FailureMessage_InternalDoNotUse; }
            set { FailureMessage_InternalDoNotUse = value; }
        }
        /// <summary>
        /// Returns an object that can be used to determine if there are any errors
        /// in an http response.
        /// </summary>
        internal Fensatix.Interact.Data.Results ErrorResults
        {
            get { return errorResults; }
            set { errorResults = value; }
        }
        /// <summary>
        /// This indicates that the current request has been canceled with
        /// a call to <see cref="ServerRequest.Abort"/>
        /// </summary>
        internal bool Cancel
        {
            get { return cancel; }
            set { cancel = value; }
        }
        /// <summary>
        /// Constructed to return value used to designate either a "GET" or "POST"
        /// http request.
        /// </summary>
        protected virtual string RequestMethod
        {
            // GET by default; CreateRequest copies this value into HttpWebRequest.Method.
            get { return "GET"; }
        }

        protected HttpWebResponse Response
        {
            // Get the response from the server for the current request.
            get 
            {
                // Every read of this property calls GetResponse on the current request; with no
                // request it returns whatever httpResponse already holds, which may be null.
                if (httpRequest != null)
                {
                    // The status is marked Success before sending; when GetResponse throws, the
                    // catch block replaces it with the exception's status.
                    try
                    {
                        // We got a response....
                        LinkStatusValue = System.Net.WebExceptionStatus.Success;
                        WebResponse response = httpRequest.GetResponse();
                        
                        httpResponse = response as HttpWebResponse;
                    }
                    catch (WebException e)
                    {
                        // Cleared first so that a 401 response leaves an empty message rather than
                        // text from an earlier failure.
                        FailureMessage = string.Empty;

                        bool alert = true;

                        LinkStatusValue = e.Status;
                        httpResponse = null;
                        // Cancel and timeout leave httpResponse null. Any other status keeps the
                        // server's error response if one came back: a 401 is returned without a
                        // message so the caller can inspect the status code, while other codes are
                        // described, e.g. a 404 gives "Received a response!! NotFound - " plus the
                        // description. With no response at all, the full exception text becomes
                        // the message.
                        switch (e.Status)
                        {
                            case WebExceptionStatus.RequestCanceled:
                                FailureMessage = "Request canceled";
                                break;
                            case WebExceptionStatus.Timeout:
                                FailureMessage = "Request timed out.";
                                break;
                            default:
                                WebResponse wrespone = e.Response;
                                httpResponse = wrespone as HttpWebResponse;
                                if (httpResponse != null)
                                {
                                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                                    {
                                        alert = false;
                                    }
                                    else
                                    {
                                        FailureMessage = "Received a response!! " +
                                            httpResponse.StatusCode + " - " + httpResponse.StatusDescription;
                                    }
                                }
                                else
                                {
                                    FailureMessage = e.ToString();
                                }
                                break;
                        }

                        // Every failure except a 401 is written to the error log.
                        if (alert) 
                        {
                            ErrorLog.LogError(FailureMessage);
                        }
                    }
                }
                return httpResponse;
            }
        }
        /// <summary>
        /// This tests the link status to see if there was a failure
        /// to communicate with the server.
        /// </summary>
        /// <returns>True if the link is up, false, if it is not.</returns>
        public bool serverLinkUp()
        {
            // Only connect, send, connection-closed, keep-alive and timeout failures count as the
            // link being down; Success, ReceiveFailure, Pending and any other status report it as
            // up.
            bool status = true;
            switch (LinkStatusValue)
            {
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Timeout:
                    status = false;
                    break;
                case WebExceptionStatus.ReceiveFailure:
                    break;
                case WebExceptionStatus.Pending:
                    break;
            }
            return status;
        }
        /// <summary>
        /// Tests that the request response is valid.
        /// </summary>
        protected virtual bool validResponse
        {
            get
            {
                // Reading Response sends the request, so each evaluation of this property performs
                // a new GetResponse call.
                HttpWebResponse response = Response;

                return response != null && response.StatusCode == System.Net.HttpStatusCode.OK;
            }
        }
        /// <summary>
        /// Add common data to the new request that is not serivced added
        /// by the call to include.
        /// </summary>
        public bool CreateRequest(ServerLoginInfo serverInfo, int port)
        {
            // Abort raises Cancel before taking this same lock, so a build that has not yet
            // entered the lock is skipped.
            lock (Lock)
            {
                if (!Cancel)
                {
                    //
                    // Create the server request of specifc type.
                    httpRequest = null;
                    //
                    StringBuilder sb = new StringBuilder(HTTPSTag);
                    sb.Append(serverInfo.Host).
                        Append(ColonTag).
                        Append(port).
                        Append(requestDetails(serverInfo.User, Password));
                    WebRequest request = WebRequest.Create(sb.ToString());
                    //
                    // If the new request is an http request, set it's payload
                    // to default start up values.
                    if (request is HttpWebRequest)
                    {
                        httpRequest = request as HttpWebRequest;
                        httpRequest.Method = RequestMethod;
                        httpRequest.Timeout = MaxTimeout;
                        httpRequest.ProtocolVersion = System.Net.HttpVersion.Version11;
                        // With keep-alive off and ContentLength 0, each request opens its own
                        // connection and sends no body.
                        httpRequest.KeepAlive = false;
                        httpRequest.ContentLength = 0;
                        // Only for hosts containing a dot: the system proxy chosen for this URI is
                        // replaced by a fixed WebProxy that also proxies local addresses, and both
                        // the request and the proxy use the current user's default credentials.
                        if (serverInfo.Host.Contains("."))
                        {
                            IWebProxy proxy = httpRequest.Proxy;
                            if (proxy != null)
                            {
                                string proxyAddress = proxy.GetProxy(httpRequest.RequestUri).ToString();
                                httpRequest.UseDefaultCredentials = true;
                                httpRequest.Proxy = new WebProxy(proxyAddress, false);
                                httpRequest.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                            }
                        }
                        // A User-Agent is set only when one was supplied; otherwise none is set
                        // here.
                        if (userAgent != null)
                        {
                            httpRequest.UserAgent = userAgent;
                        }
                    }
                }
            }
            // Evaluated outside the lock, so an Abort that arrives after the build has finished
            // still makes this return false.
            return (Cancel == false) && (httpRequest != null);
        }
        /// <summary>
        /// Cancels the current request
        /// </summary>
        public virtual void Abort()
        {
            // The flag is raised before locking so that a CreateRequest currently holding the lock
            // reports failure when it returns, and any later build or read is refused.
            this.Cancel = true;
            lock (this.Lock)
            {
                // cancel requests that are in progress
                if (this.httpRequest != null)
                {
                    // Aborting makes a pending or later GetResponse fail with RequestCanceled,
                    // which Response reports as "Request canceled".
                    this.httpRequest.Abort();
                }
            }
        }
        /// <summary>
        /// Constructed to be overriden to athenicate and/or accompany the 
        /// http request string. Overriden with authentication data, and 
        /// parameters by virtual child classes of ServerRequest.
        /// </summary>
        /// <returns>
        /// This method returns an empty string, but any child classes that
        /// override add data to the header, returning a new string to verify
        /// that they have been provided the correct data to authenticate
        /// with any server, or securely receive data from the server.</returns>
        protected virtual string requestDetails(string user, string pwd)
        {
            // The returned text is appended straight after the port, so it forms the rest of the
            // URL; the empty default addresses the server root.
            return string.Empty;
        }
        /// <summary>
        /// This method acquires a string tag that represent the internal secure
        /// key returned by the server in response to an intial request .
        /// </summary>
        /// <returns>The default implementation returns an empty string.</returns>
        protected virtual string GetSandBoxTag()
        {
            return string.Empty;
        }
        /// <summary>
        /// Client can override this method to read the respone values returned from
        /// a response. Default implementation returns the response data as an ASCII string.
        /// </summary>
        protected virtual string getData()
        {
            // If a string is required (instead of the raw bytes) always use this.
            byte[] data = getResponseData();
            // Encoding.ASCII turns every byte above 127 into '?', and a null from getResponseData
            // (no response, canceled, or a failed read) stays null.
            return data == null ? null : Encoding.ASCII.GetString(data);
        }
        /// <summary>
        /// This method can be overridden to return the actual data of the response or null
        /// if nothing valid was in the response.
        /// </summary>
        protected virtual byte[] getResponseData()
        {
            // Uses the httpResponse field rather than Response, so Response or validResponse must
            // be read first; the response is closed afterwards, so a second call cannot read the
            // same body again.
            byte[] results = null;
            if (httpResponse != null)
            {
                // don't even bother reading the response if the request has been canceled.
                if (!Cancel)
                {
                    // reads up to the content length, or to the end of the stream when the length is unknown (-1)
                    long contentLength = httpResponse.ContentLength;
                    Stream responseStream = httpResponse.GetResponseStream();
                    try
                    {
                        using (MemoryStream received = new MemoryStream())
                        {
                            byte[] chunk = new byte[8192];
                            // A ContentLength of -1 means unknown, so reading continues until Read
                            // returns 0. Example: a length of 20000 is read as 8192, 8192 and 3616
                            // bytes, which brings pendingBytes to 0.
                            long pendingBytes = contentLength >= 0 ? contentLength : long.MaxValue;
                            while (pendingBytes > 0)
                            {
                                // Math.Min keeps the count at no more than 8192, so the cast to
                                // int cannot overflow.
                                int readSize = responseStream.Read(chunk, 0, (int)Math.Min(chunk.Length, pendingBytes));
                                // A zero read means the stream ended before the expected length;
                                // the bytes received so far are still returned.
                                if (readSize <= 0)
                                {
                                    break;
                                }
                                received.Write(chunk, 0, readSize);
                                pendingBytes -= readSize;
                            }
                            results = received.ToArray();
                        }
                    }
                    catch (ProtocolViolationException)
                    {
                        // sometimes the request can be canceled prior to the read stream opening,
                        // causing a ProtocolViolationException.
                        ErrorLog.LogWarning("a read was attempted after the request was cancled");
                    }
                    catch (Exception)
                    {
                        // this shouldn't happen, but if it does, then break out
                        // ( so that we don't get any funny exceptions below )
                        ErrorLog.LogWarning("breaking out of read loop following exception reading http request data");
                    }
                    finally
                    {
                        // close the streams...
                        responseStream.Close();
                        // The stream and the response are closed whether or not the read
                        // succeeded; after an exception, results stays null because ToArray was
                        // never reached.
                        httpResponse.Close();
                    }
                }
            }
            return results;
        }
    }
}
