/*
 * Reads and writes named settings in the CONFIG_PARAM table. Each row holds a NAME plus either a
 * STRING_VALUE or a NUMERIC_VALUE, and booleans are stored as 1 or 0. Most methods use an Entity
 * Framework context through the private GetConfigParam lookup and save each change at once with
 * SaveChanges. Two overloads instead run parameterized SQL over a raw Firebird connection.
 * Encrypted strings use the FensatixGUID parameter as their key: GetGuid fetches it, and
 * GetParamString creates and stores a new GUID the first time it is asked for and missing. The
 * constants give the parameter names and their known values.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.Entity;
using System.Security.Cryptography;
using BrasaDex.BusinessLogic;      // For AesCryptoUtility

namespace BrasaDex.DataAccess
{
	public class ConfigParameters
	{
		/// <summary>
		/// Key under which the schema version number is stored; the VALUE_SchemaVersion_ constants
		/// are the numbers that can be stored there.
		/// </summary>
		public const string NAME_SchemaVersion = "SchemaVersion";
		public const long VALUE_SchemaVersion_0 = 0;
        public const long VALUE_SchemaVersion_1 = 1;
        public const long VALUE_SchemaVersion_2 = 2;
        public const long VALUE_SchemaVersion_3 = 3;
        public const long VALUE_SchemaVersion_4 = 4;
        public const long VALUE_SchemaVersion_5 = 5;
        public const long VALUE_SchemaVersion_6 = 6;
        public const long VALUE_SchemaVersion_7 = 7;
        public const long VALUE_SchemaVersion_8 = 8;
        public const long VALUE_SchemaVersion_9 = 9;
        public const long VALUE_SchemaVersion_10 = 10;
        public const long VALUE_SchemaVersion_11 = 11;
        public const long VALUE_SchemaVersion_12 = 12;
        public const long VALUE_SchemaVersion_13 = 13;
        public const long VALUE_SchemaVersion_14 = 14;
        public const long VALUE_SchemaVersion_15 = 15;
        public const long VALUE_SchemaVersion_16 = 16;
        public const long VALUE_SchemaVersion_17 = 17;
        public const long VALUE_SchemaVersion_18 = 18;
        public const long VALUE_SchemaVersion_19 = 19;
        public const long VALUE_SchemaVersion_20 = 20;
        public const long VALUE_SchemaVersion_21 = 21;
        public const long VALUE_SchemaVersion_22 = 22;
        public const long VALUE_SchemaVersion_23 = 23;
		/// <summary>
		/// Aliases the highest listed version, so adding a version means adding a constant and
		/// moving this alias to it.
		/// </summary>
		public const long VALUE_SchemaVersion_Current = VALUE_SchemaVersion_23;

		/// <summary>
		/// Key for the default agent status period, with 30 as the value defined here.
		/// </summary>
		public const string NAME_DefaultAgentStatusPeriod = "DefaultAgentStatusPeriod";
		public const long VALUE_DefaultAgentStatusPeriod = 30;
		public const long VALUE_AgentStatusPeriod_UseGlobalDefault = -1;		// This value is used by acdagent machines to indicate that the agent did not specify a status period. This value is ignored by the fensatix CRA server

        /// <summary>
        /// Names the GUID string that GetParamString creates on demand; its 16-byte array form is
        /// the key passed to AesCryptoUtility by EncryptParamString and DecryptParamString.
        /// </summary>
        public const string NAME_FensatixGUID = "FensatixGUID";

        public const string NAME_SMTP_Enabled           = "SMTP_Enabled";
        public const string NAME_SMTP_Server            = "SMTP_Server";
        public const string NAME_SMTP_Port              = "SMTP_Port";
        public const string NAME_SMTP_RequiresAuthentication = "SMTP_RequiresAuthentication";
        public const string NAME_SMTP_User              = "SMTP_User";
        public const string NAME_SMTP_Password          = "SMTP_Password";
        /// <summary>
        /// The SMTP_SecurityType parameter holds one of the three VALUE_SMTP_Security_ strings
        /// below.
        /// </summary>
        public const string NAME_SMTP_SecurityType      = "SMTP_SecurityType";
        public const string VALUE_SMTP_Security_None    = "None";
        public const string VALUE_SMTP_Security_TLS     = "TLS";
        public const string VALUE_SMTP_Security_SSL     = "SSL";
        public const string NAME_SMTP_FromAddr          = "SMTP_FromAddr";
        /// <summary>
        /// Static cache of the GUID string, set only when GetParamString generates a new GUID in
        /// this process; otherwise GetGuid reads it from the database on every call.
        /// </summary>
        static string _guid;

        //
        // GetParamString
        //
        public static string GetParamString(ExclusiveEntities db, string name)
        {
            CONFIG_PARAM configParam = GetConfigParam(db, name);

            // Returns STRING_VALUE as stored, which is null for a row written only by a numeric or
            // boolean setter.
            if (configParam != null) return configParam.STRING_VALUE;
            // A missing FensatixGUID is created on first read: a new GUID is stored and cached, so
            // later calls in this process or any other get the same value.
            if (name == NAME_FensatixGUID)
            {
                _guid = System.Guid.NewGuid().ToString();
                SetParamString(db, NAME_FensatixGUID, _guid);
                return _guid;
            }
            return null;
		}


        //
        // DecryptParamString
        //
        public static string DecryptParamString(ExclusiveEntities db, string name)
        {
            CONFIG_PARAM configParam = GetConfigParam(db, name);

            if (configParam != null)
            {
                if (configParam.STRING_VALUE != null)
                {
                    // The stored text is decrypted with the same GUID-derived key
                    // EncryptParamString used, so both depend on the FensatixGUID row keeping its
                    // value.
                    return AesCryptoUtility.DecryptFromString(configParam.STRING_VALUE, Guid.Parse(GetGuid(db)).ToByteArray());
                }
            }
            // Null covers both a missing row and a row with no string value.
            return null;
        }


        //
        // GetParamNumeric
        //
        public static long GetParamNumeric(ExclusiveEntities db, string name)
        {
            CONFIG_PARAM configParam = GetConfigParam(db, name);

            // An existing row yields its numeric value; a missing row throws, so callers that can
            // meet an unset parameter use TryGetParamNumeric instead.
            if (configParam != null)    return configParam.NUMERIC_VALUE.Value;

            throw new Exception("Config Parameter not set for: ");
        }


        //
        // TryGetParamNumeric
        //
        public static bool TryGetParamNumeric(ExclusiveEntities db, string name, out long value)
        {
            CONFIG_PARAM configParam = GetConfigParam(db, name);

            if (configParam != null)
            {
                if (configParam.NUMERIC_VALUE != null)
                {
                    value = configParam.NUMERIC_VALUE.Value;
                    return true;
                }
            }
            // A missing row and a NULL NUMERIC_VALUE both report false with value 0, so 0 means
            // something only when the return is true.
            value = 0;
            return false;
        }


        //
        // TryGetParamNumeric
        //
        public static bool TryGetParamNumeric(FirebirdSql.Data.FirebirdClient.FbConnection dbConn, string name, out long value)
        {
            // Same lookup over a raw Firebird connection for callers without an Entity Framework
            // context; the connection must already be open for ExecuteScalar to run.
            bool            bFound = false;


            const string SqlText = @"
                SELECT NUMERIC_VALUE
                FROM CONFIG_PARAM 
                WHERE
                    NAME = @NAME;";


            using (FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(SqlText, dbConn))
            {

                var x = cmd.Parameters.Add(new FirebirdSql.Data.FirebirdClient.FbParameter("@NAME", name));

                object scalar = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when the row's
                // NUMERIC_VALUE is NULL, and both count as not found.
                bFound = scalar != null && scalar != DBNull.Value;
                value = bFound ? Convert.ToInt64(scalar) : 0;

            }


            return bFound;
        }


        //
        // GetParamBoolean
        //
        public static bool GetParamBool(ExclusiveEntities db, string name)
        {
            CONFIG_PARAM configParam = GetConfigParam(db, name);

            if (configParam != null)
            {
                // Only a stored 1 reads as true; 0, 2 or any other number is false, and so is a
                // missing row.
                if (configParam.NUMERIC_VALUE.Value == 1)
                {
                    return true;
                }
                return false;
            }
            return false;
        }


        //
        // SetParamString
        //
        public static void SetParamString(ExclusiveEntities db, string name, string value)
        {
            CONFIG_PARAM configParam = GetConfigParam(db, name);

            // Upsert: a new row is added when the name is absent; otherwise STRING_VALUE is
            // overwritten on the tracked entity and NUMERIC_VALUE is kept. Either way the change
            // is saved at once.
            if (configParam == null)
            {
                configParam = new CONFIG_PARAM();
                configParam.NAME = name;
                configParam.STRING_VALUE = value;
                configParam = db.CONFIG_PARAM.Add(configParam);
				int result = db.SaveChanges();
            }
            else
            {
                configParam.STRING_VALUE = value;
	            // Setting the state to Modified makes SaveChanges write every column of the
	            // entity, not only STRING_VALUE.
	            db.Entry(configParam).State = EntityState.Modified;
				int result = db.SaveChanges();
            }

        }


        //
        // EncryptParamString
        //
        public static void EncryptParamString(ExclusiveEntities db, string name, string value)
        {
            // Same upsert as SetParamString, but the value is encrypted first. The GetGuid call
            // may itself create and save the GUID row before this row is saved.
            CONFIG_PARAM configParam = GetConfigParam(db, name);

            if (configParam == null)
            {
                configParam = new CONFIG_PARAM();
                configParam.NAME = name;
                configParam.STRING_VALUE = AesCryptoUtility.EncryptToString(value, Guid.Parse(GetGuid(db)).ToByteArray());
                configParam = db.CONFIG_PARAM.Add(configParam);
                int result = db.SaveChanges();
            }
            else
            {
                configParam.STRING_VALUE = AesCryptoUtility.EncryptToString(value, Guid.Parse(GetGuid(db)).ToByteArray());
                db.Entry(configParam).State = EntityState.Modified;
                db.SaveChanges();
            }

        }


        //
        // SetParamNumeric
        //
        public static void SetParamNumeric(ExclusiveEntities db, string name, long value)
        {
            // Upsert for NUMERIC_VALUE; an existing row keeps its STRING_VALUE.
            CONFIG_PARAM configParam = GetConfigParam(db, name);

            if (configParam == null)
            {
                configParam = new CONFIG_PARAM();
                configParam.NAME = name;
                configParam.NUMERIC_VALUE = value;
                configParam = db.CONFIG_PARAM.Add(configParam);
                db.SaveChanges();
            }
            else
            {
                configParam.NUMERIC_VALUE = value;
                db.Entry(configParam).State = EntityState.Modified;
				int result = db.SaveChanges();
            }

        }
        

        //
        // SetParamNumeric
        //
        public static void SetParamNumeric(FirebirdSql.Data.FirebirdClient.FbConnection dbConn, string name, long value)
        {
            // Update first, then insert if needed: setting SchemaVersion to 23 changes the
            // existing row (1 row affected), or, when no row exists, the update touches 0 rows and
            // the INSERT below adds it.
            const string CmdText = @"
                    UPDATE CONFIG_PARAM SET NUMERIC_VALUE = @NUMERIC_VALUE WHERE NAME = @NAME;";

            bool notFound = true;

            using (FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(CmdText, dbConn))
            {
                var x = cmd.Parameters.Add(new FirebirdSql.Data.FirebirdClient.FbParameter("@NUMERIC_VALUE", value));
                var y = cmd.Parameters.Add(new FirebirdSql.Data.FirebirdClient.FbParameter("@NAME", name));

                // Any count other than exactly 1, including 0, leads to the insert path.
                if (cmd.ExecuteNonQuery() == 1) notFound = false;
            }

            if (notFound)
            {
                const string CmdText2 = @"
                    INSERT INTO CONFIG_PARAM (NAME, NUMERIC_VALUE) VALUES (@NAME, @NUMERIC_VALUE);";

                using (FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(CmdText2, dbConn))
                {
                    var x = cmd.Parameters.Add(new FirebirdSql.Data.FirebirdClient.FbParameter("@NAME", name));
                    var y = cmd.Parameters.Add(new FirebirdSql.Data.FirebirdClient.FbParameter("@NUMERIC_VALUE", value));

                    // The insert must add exactly one row or the call ends with an exception.
                    if (cmd.ExecuteNonQuery() != 1)
                    {
                        throw new Exception("Unable to set config parameter in database.");
                    }
                }
            }

                
        }


        //
        // SetParamBool
        //
        public static void SetParamBool(ExclusiveEntities db, string name, bool value)
        {
            CONFIG_PARAM configParam = GetConfigParam(db, name);

            if (configParam == null)
            {
                configParam = new CONFIG_PARAM();
                configParam.NAME = name;
                // True is stored as 1 and false as 0, which is what GetParamBool reads back.
                configParam.NUMERIC_VALUE = value == true ? 1 : 0;
                configParam = db.CONFIG_PARAM.Add(configParam);
                int result = db.SaveChanges();
            }
            else
            {
                configParam.NUMERIC_VALUE = value == true ? 1 : 0;
                db.Entry(configParam).State = EntityState.Modified;
				int result = db.SaveChanges();
            }
        }



        //
        // Get ConfigParam object
        //
        private static CONFIG_PARAM GetConfigParam(ExclusiveEntities db, string name)
        {
            // Filters by exact NAME. Any and First each run the query against the database, and if
            // names are duplicated the first row returned is used.
            var configParams = from data in db.CONFIG_PARAM
                               where data.NAME == name
                               select data;

            if (configParams.Any())
            {
                return configParams.First();
            }
            else
            {
                return null;
            }
        }


        private static string GetGuid(ExclusiveEntities db)
        {
            // Uses the cached GUID when this process generated it; otherwise reads FensatixGUID,
            // which creates the row if it is absent.
            if (_guid == null)
            {
                return GetParamString(db, ConfigParameters.NAME_FensatixGUID);
            }
            return _guid;
        }
	}
}
