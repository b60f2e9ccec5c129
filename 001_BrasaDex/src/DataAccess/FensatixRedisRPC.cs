/*
 * Authenticates users and switches a database restore mode by sending JSON-RPC requests through
 * RedisRPCClient and checking each response for a result or an error member. A login takes two
 * round trips: GetLoginSalt fetches the user's salt, then AuthenticatePasswordHash sends the MD5
 * hex digest of user name, password and salt for the server to accept. An initialize flag switches
 * both steps to bootstrap request variants used before users and roles exist. Error text from a
 * response goes to the optional IMessage sink; without one, the password step throws it while the
 * salt step only returns false.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.Entity;
using Newtonsoft.Json.Linq;
using Fensatix.ServiceModel.Utility;

namespace BrasaDex.DataAccess
{
	public static class FensatixRedisRPC
	{
        public const string FENSATIX_LOGGER_SERVER_LOST = "server connection apparently lost";


        //
        // AuthenticateUser. Returns true if user authentication succeeds. Returned status at isCraAdmin reflects
        // whether the CRA flag was set for the user.
        //
        public static bool AuthenticateUser(long serverID, string userName, string password, bool initialize, out bool isCraAdmin, IMessage msgs = null)
        {
            // The server ID picks which server each RPC targets; when no salt comes back, no hash
            // is sent at all.
            string                      salt;
            bool                        bAuthenticated = false;

            //
            // Get salt of user from Redis. If not found, just set everything to false and return immediately - without even checking
            // password.
            //
            if ( GetLoginSalt(serverID, initialize, userName, out salt, msgs) == true )
            {
                string                  passwordHash;
                string                  pswdHashStr;

                // The hash input is a plain concatenation, so user "ann", password "pw" and salt
                // "s1" hash the string "annpws1"; the server must build the same string for the
                // hashes to match.
                passwordHash = CalculateMD5Hash(userName + password + salt);
                // In an initialize call the returned hash string goes to pswdHashStr and is not
                // used here; success depends only on a result being present.
                bAuthenticated = AuthenticatePasswordHash(serverID, initialize, passwordHash, out isCraAdmin, out pswdHashStr, msgs);
            }
            else
            {
                isCraAdmin = false;
            }

            return (bAuthenticated);


        }


        //
        // EnterDbRestoreMode Returns true if successfully put Fensatix apps into "restore mode" so they will be less likely
        // to reference and re-add database keys.
        //
        public static bool EnterDbRestoreMode()
        {
            JsonRpcRequest          request = FensatixJsonRpc.RequestEnterRestoreMode();
            JsonRpcResponse         response = RedisRPCClient.ExecuteJsonRpc(0, request);     // Specify server ID 0 because this is an O veall Redis request that is not associated with a server.
            JToken                  jTokenResult;


            //
            // If invocation succeeded, return true.
            //
            if (response.TryGetValue(FensatixJsonRpc.RESULT, out jTokenResult) == true)
            {
                // Success is the mere presence of a result member and its content is ignored; an
                // error or any other response gives false.
                return true;
            }

            //
            // If gets here, then Fensatix restore mode was not successfully activated.
            //
            return false;

        }


        //
        // ExitDbRestoreMode Returns true if successfully took Fensatix apps out of "restore mode".
        //
        public static bool ExitDbRestoreMode()
        {
            JsonRpcRequest          request = FensatixJsonRpc.RequestExitRestoreMode();
            JsonRpcResponse         response = RedisRPCClient.ExecuteJsonRpc(0, request);     // Specify server ID 0 because this is an O veall Redis request that is not associated with a server.
            JToken                  jTokenResult;


            //
            // If invocation succeeded, return true.
            //
            if (response.TryGetValue(FensatixJsonRpc.RESULT, out jTokenResult) == true)
            {
                // As with EnterDbRestoreMode, any result value counts as success.
                return true;
            }

            //
            // If gets here, then Fensatix restore mode was not successfully deactivated.
            //
            return false;

        }


        //
        // Returns true if user authentication key was found, and loads the key into salt if it was. Otherwise returns false and
        // sets salt to an empty string. initialize is set to a non-zero value if this is a bootstrap situation and roles and users
        // have not yet been set up. We need a special method for doing that, because we are also calling on behalf of
        // the SC, which hasn't been installed yet.
        //
        private static bool GetLoginSalt(long serverID, bool initialize, string userName, out string salt, IMessage msgs = null)
        {
            JsonRpcRequest          request;
            JsonRpcResponse         response;
            JToken TResult;
            JObject jResult;
            JToken                  error;


            // Bootstrap calls send RequestUser and normal logins send RequestAuthenticateUser;
            // either answer is read as the salt string.
            request = initialize ? FensatixJsonRpc.RequestUser(userName) : FensatixJsonRpc.RequestAuthenticateUser(userName);

            response = RedisRPCClient.ExecuteJsonRpc(serverID, request);


            //
            // If invocation succeeded, return success and result.
            //
            if (response.TryGetValue(FensatixJsonRpc.RESULT, out TResult) == true)
            {
                // The result itself is the salt, read as a string.
                salt = TResult.Value<string>();
                return true;
            }


            //
            // If gets here, then failed to get result. This means either there was an Fensatix error in which case we should
            // have an Fensatix error object, or this was an invalid JSON with-type response which we should not have gotten
            // from any Redis service, or there was no salt for the user.
            //
            if (response.TryGetValue(FensatixJsonRpc.ERROR, out TResult) == true)
            {
                //
                // There is an "error" object. Determine if it's an Fensatix error or something else.
                //
                jResult = TResult as JObject;
                // The error's message member is passed to msgs when one is given; nothing is
                // thrown here, so without msgs the failure shows only as a false return.
                jResult.TryGetValue(FensatixJsonRpc.MESSAGE, out error);
                if (msgs != null)
                {
                    msgs.SetMessage(error.Value<string>());
                }
                
            }

            salt = ""; 
            return false;
        }


        //
        // Returns true if the password hash was accepted. For a normal call, isCRA reflects whether the CRA flag is set
        // for the user. For an initialize call (bootstrap situation where roles and users have not yet been set up),
        // pswdHashStr receives the returned hash string and isCRA is set to true.
        //
        private static bool AuthenticatePasswordHash(long serverID, bool initialize, string passwordHash, out bool isCRA, out string pswdHashStr, IMessage msgs = null)
        {
            JsonRpcRequest          request;
            JsonRpcResponse         response;
            JToken                  TResult;
            JToken                  error;

            // Initialize selects RequestPassword, otherwise RequestAuthenticatePassword, and the
            // two answers are read differently below.
            request = initialize ? FensatixJsonRpc.RequestPassword(passwordHash) : FensatixJsonRpc.RequestAuthenticatePassword(passwordHash);

            response = RedisRPCClient.ExecuteJsonRpc(serverID, request);

            // Both outputs are reset before any branch, so every return path leaves them defined.
            pswdHashStr = "";
            isCRA = false;

            //
            // If this is a normal call (not an initialize call), grab the result object and get the CRA status from it.
            //
            if (initialize == false)
            {
                //
                // If invocation succeeded, return success and result.
                //
                if (response.TryGetValue(FensatixJsonRpc.RESULT, out TResult) == true)
                {
                    // A normal result is an object whose CRA member gives the admin flag.
                    isCRA = TResult[FensatixJsonRpc.CRA].Value<bool>();
                    return true;
                }

                //
                // If gets here, then failed to get result. This means either there was an Fensatix error in which case we should
                // have an Fensatix error object, or this was an invalid JSON with-type response which we should not have gotten
                // from any Redis service.
                //
                if (response.TryGetValue(FensatixJsonRpc.ERROR, out TResult) == true)
                {
                    JObject jResult;
                    //
                    // There is an "error" object. Determine if it's an Fensatix error or something else.
                    //
                    jResult = TResult as JObject;
                    jResult.TryGetValue(FensatixJsonRpc.MESSAGE, out error);
                    if (msgs != null)
                    {
                        msgs.SetMessage(error.Value<string>());
                    }
                    else
                    {
                        // Without a message sink the server's error text becomes an exception,
                        // unlike GetLoginSalt, which only returns false.
                        throw new Exception(error.Value<string>());
                    }
                }
                // A response with neither a result nor an error also returns false.
                return false;
            }


            //
            // An "initialize" password authentication.
            //


            //
            // If invocation succeeded, return success and result.
            //
            if (response.TryGetValue(FensatixJsonRpc.RESULT, out TResult) == true)
            {
                // In the bootstrap case the result is the hash string itself, and the user is
                // always treated as CRA.
                pswdHashStr = TResult.Value<string>();
                isCRA = true;
                return true;
            }

            //
            // If gets here, then failed to get result. This means either there was an Fensatix error in which case we should
            // have an Fensatix error object, or this was an invalid JSON with-type response which we should not have gotten
            // from any Redis service.
            //
            if (response.TryGetValue(FensatixJsonRpc.ERROR, out TResult) == true)
            {
                JObject jResult;
                //
                // There is an "error" object. Determine if it's an Fensatix error or something else.
                //
                jResult = TResult as JObject;
                jResult.TryGetValue(FensatixJsonRpc.MESSAGE, out error);
                if (msgs != null)
                {
                    msgs.SetMessage(error.Value<string>());
                }
                else
                {
                    throw new Exception(error.Value<string>());
                }
            }
            return false;
        }


        //
        // Compute MD5 of a string. Return hex ASCII-string result
        //
        private static string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input  
            using (System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
            {
                // Encoding.ASCII turns each character outside ASCII into '?', so such characters
                // in a name, password or salt hash the same as '?'.
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hash = md5.ComputeHash(inputBytes);

                // step 2, convert byte array to hex string
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    // Two lowercase hex digits per byte turn the 16-byte MD5 digest into a
                    // 32-character string.
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
