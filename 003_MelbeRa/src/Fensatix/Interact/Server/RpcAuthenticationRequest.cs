/*
 * Prepares a digest-authenticated GET against the server's localip path and reads back the
 * authentication challenge. CreateRequest(login, port, url) must be called first: it builds the
 * Digest from the URL and credentials, clears any pending cancel, hands off to the base overload
 * and turns on pre-authentication. The request path comes from requestDetails, which appends
 * /localip to the Digest URL. After a response arrives, PostGetResponse accepts a 200 or 401
 * status, takes the WWW-Authenticate header through getData, lets the Digest parse it into the
 * Valid flag, and closes the response.
 */
using System;
using System.Net;
using System.Text;

namespace Fensatix.Interact.Server
{
    /// <summary>Represents a connection to the Fensatix Interact RPC service</summary>
    public class RpcAuthenticationRequest : ServerRequest
    {
        /// <summary>Constant for "none" - uncertain purpose</summary>
        private const string c_sAuthCode = "none";

        /// <summary>Flags whether valid data from the server was received.</summary>
        private bool m_bValidAuth;

        /// <summary>Digest - presumably in response to a MD5 challenge</summary>
        private Digest m_Digest;

        /// <summary>Default constructor</summary>
        public RpcAuthenticationRequest()
        {}

        /// <summary>Boolean value: was valid connection established to the server?</summary>
        internal bool Valid
        {
            get 
            {
                return m_bValidAuth;
            }
            set
            {
                m_bValidAuth = value;
            }
        }

        /// <summary>Gets or sets the MD5 digest being returned in response to a challenge.</summary>
        internal Digest Digest
        {
            get
            {
                return m_Digest;
            }
            set
            {
                m_Digest = value;
            }
        }

        /// <summary>Create a digest-authenticated request</summary>
        /// <param name="serverInfo">The generated digest uses the current userceName and password</param>
        /// <param name="port">the port to connect to</param>
        /// <param name="url">
        ///   used in constructing the digest;
        ///   need this for subsequent requests/reconnections
        /// </param>
        public void CreateRequest(Data.ServerLoginInfo serverInfo, int port, string url)
        {
            // in the digest authentication, we need to add the realm url
            m_Digest = new Digest();
            // requestDetails builds the path from Digest.URL, so the Digest has to exist with its
            // URL set before any request path is built.
            m_Digest.URL = url;

            m_Digest.UserName = serverInfo.User;
            m_Digest.Password = serverInfo.Password;

            // The test and the reset happen under Lock as one step, so a cancel left over from an
            // earlier request is cleared before the new one is built.
            lock (Lock)
            {
                if (Cancel)
                    Cancel = false;
            }

            CreateRequest(serverInfo, port);
            // PreAuthenticate makes the HttpWebRequest send credentials with later requests once
            // authentication has succeeded. This matters for reconnections that reuse the URL.
            httpRequest.PreAuthenticate = true;
        }//end CreateRequest method

        /// <summary>RequestMethod - staticly names "GET"</summary>
        /// <remarks>no other verbs need apply</remarks>
        protected override string RequestMethod
        {
            get
            {
                return ("GET");
            }
        }

        /// <summary>requestDetails - fills the header with additional information</summary>
        /// <param name="user">unused</param>
        /// <param name="pwd">unused</param>
        /// <returns>a completed URI for getter</returns>
        protected override string requestDetails(string user, string pwd)
        {
            StringBuilder sb = new StringBuilder(this.Digest.URL);
            // The user and pwd arguments are ignored. Example: a Digest URL of "base" yields
            // "base/localip".
            sb.Append(@"/localip");
            
            return (sb.ToString());
        }//end requestDetails method

        /// <summary>Indicates whether a valid response has been received from the server.</summary>
        protected override bool validResponse
        {
            get
            {
                HttpWebResponse r = Response;
                // A null response counts as invalid. A 401 is accepted along with 200 because a
                // 401 is the status that carries a WWW-Authenticate challenge.
                if (r != null)
                {
                    //We are expecting an OK or an Unauthorized response code back
                    if (r.StatusCode == HttpStatusCode.OK || r.StatusCode == HttpStatusCode.Unauthorized)
                        return true;
                }
                return (false);
            }
        }//end HasValidRequest

        /// <summary>Boolean indicator: did we receive a valid response?</summary>
        /// <returns></returns>
        internal bool PostGetResponse()
        {
            // Valid is reset first so that a failed or invalid attempt never leaves a true from an
            // earlier call.
            Valid = false;
            if (validResponse)
            {
                // extract the MD5 digest fields
                string data = getData();
                Valid = this.Digest.ParseData(data);
            }

            // The response is closed whether or not it was valid, which releases the connection.
            if (httpResponse != null)
                httpResponse.Close();

            return (Valid);
        }//end PostGetResponse method

        /// <summary>Retrieve the embedded HTTP MD5 hash challenge within the response</summary>
        /// <returns>the MD5 hash as a string</returns>
        /// <remarks>
        ///   There appears to be an error with the web request which will
        ///   result in a error being thrown when using a non-existent header.
        ///   This does not throw an error in Visual Studio
        /// </remarks>
        protected override string getData()
        {
            string ret = null;
            // Returns null when there is no response or when reading the header throws. Both
            // exception paths only write a console message, so callers see null rather than an
            // exception.
            if (httpResponse != null)
            {
                try
                {
                    //WWW-Authenticate is the HTTP standard knock, not ours
                    ret = httpResponse.GetResponseHeader("WWW-Authenticate");
                }
                catch (System.Net.ProtocolViolationException)
                {
                    Console.WriteLine("Server does not support Gimpy mode");
                }
                catch (Exception)
                {
                    Console.WriteLine("Unable to establish connection to server.");
                }
            }

            return (ret);
        }//end getData method
    }//end RpcAuthenticationRequest class
}
