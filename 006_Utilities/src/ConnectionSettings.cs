/*
 * Collects optional Firebird connection overrides and resolves each one to a concrete value when
 * it is read. The constructor copies every argument into a nested value record reached through the
 * holder field, with null meaning unset. Each read-only property then returns the stored value or,
 * through the null-coalescing operator, a constant default. The database location is kept as a
 * directory only. The two path properties append a fixed file name to that directory, or to the
 * registry data location when no directory was given.
 */
using System;
using FirebirdSql.Data.FirebirdClient;

namespace Utilities
{
    internal sealed class ConnectionSettings
    {
        private const int DefaultConnectionLifeTime = 15;
        private const string DefaultDataSource = "localhost";
        private const string DatabaseFileName = "CRA.FDB";
        private const string EmptyDatabaseFileName = "CRA_Empty.FDB";
        private const int DefaultMinPoolSize = 0;
        private const int DefaultMaxPoolSize = 100;
        private const bool DefaultPooling = true;
        private const int DefaultPort = 3059;
        private const FbServerType DefaultServerType = FbServerType.Default;
        private const string DefaultUserName = "SYSDBA";
        private const string DefaultPassword = "<database-password>";

        /// <summary>
        /// The reference is readonly, but the values inside are public mutable fields; in the code
        /// shown they are written only in the constructor.
        /// </summary>
        private readonly ConnectionHolder holder = new ConnectionHolder();

        public ConnectionSettings(string dataSource = null, int? port = new int?(), string databasePath = null, string userName = null, string password = null, int? connectionLifeTime = new int?(), bool? pooling = new bool?(), int? minPoolSize = new int?(), int? maxPoolSize = new int?(), FbServerType? serverType = new FbServerType?())
        {
            holder.Values.DataSourceValue = dataSource;
            holder.Values.PortValue = port;
            // A path is reduced to its directory including the trailing backslash, e.g.
            // C:\Data\old.fdb becomes C:\Data\. A path with no backslash gives LastIndexOf -1, so
            // Substring(0, 0) stores an empty string and the file name is later used on its own.
            if (databasePath != null)
            {
                if (databasePath.EndsWith("\\"))
                {
                    holder.Values.DatabasePath = databasePath;
                }
                else
                {
                    holder.Values.DatabasePath = databasePath.Substring(0, databasePath.LastIndexOf('\\') + 1);
                }
            }
            holder.Values.UserName = userName;
            holder.Values.PasswordValue = password;
            holder.Values.LifeTimeValue = connectionLifeTime;
            holder.Values.PoolingValue = pooling;
            holder.Values.MinPoolSizeValue = minPoolSize;
            holder.Values.MaxPoolSizeValue = maxPoolSize;
            holder.Values.ServerTypeValue = serverType;
        }

        public int ConnectionLifeTime
        {
            get
            {
                return holder.Values.LifeTimeValue ?? DefaultConnectionLifeTime;
            }
        }

        public string DatabasePath
        {
            get
            {
                // An unset directory falls back to the registry data location. If that value is
                // missing too, string.Format renders the null as empty and the bare file name is
                // returned.
                return holder.Values.DatabasePath != null ? string.Format("{0}{1}", holder.Values.DatabasePath, DatabaseFileName) : string.Format("{0}{1}", InstallRegistry.DataPath, DatabaseFileName);
            }
        }

        public string DataSource
        {
            get
            {
                return holder.Values.DataSourceValue ?? DefaultDataSource;
            }
        }

        public string EmptyDatabasePath
        {
            get
            {
                // Resolves the same way as DatabasePath, so both files always sit in the same
                // directory.
                return holder.Values.DatabasePath != null ? string.Format("{0}{1}", holder.Values.DatabasePath, EmptyDatabaseFileName) : string.Format("{0}{1}", InstallRegistry.DataPath, EmptyDatabaseFileName);
            }
        }

        public int MaxPoolSize
        {
            get
            {
                return holder.Values.MaxPoolSizeValue ?? DefaultMaxPoolSize;
            }
        }

        public int MinPoolSize
        {
            get
            {
                return holder.Values.MinPoolSizeValue ?? DefaultMinPoolSize;
            }
        }

        public string Password
        {
            get
            {
                return holder.Values.PasswordValue ?? DefaultPassword;
            }
        }

        public bool Pooling
        {
            get
            {
                return holder.Values.PoolingValue ?? DefaultPooling;
            }
        }

        public int Port
        {
            get
            {
                return holder.Values.PortValue ?? DefaultPort;
            }
        }

        public FbServerType ServerType
        {
            get
            {
                return holder.Values.ServerTypeValue ?? DefaultServerType;
            }
        }

        public string UserId
        {
            get
            {
                return holder.Values.UserName ?? DefaultUserName;
            }
        }

        /// <summary>
        /// A plain field bag in which each null means no override, so the matching property on the
        /// outer class supplies its default.
        /// </summary>
        internal sealed class ConnectionValues
        {
            public string DatabasePath;
            public string DataSourceValue;
            public string PasswordValue;
            public string UserName;
            public int? LifeTimeValue = new int?();
            public int? MaxPoolSizeValue = new int?();
            public int? MinPoolSizeValue = new int?();
            public bool? PoolingValue = new bool?();
            public int? PortValue = new int?();
            public FbServerType? ServerTypeValue = new FbServerType?();
        }

        /// <summary>
        /// Only wraps one ConnectionValues instance; the outer class reads and writes every value
        /// through it.
        /// </summary>
        internal sealed class ConnectionHolder
        {
            public ConnectionValues Values = new ConnectionValues();
        }
    }
}
