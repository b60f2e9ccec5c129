/*
 * Wraps the FBEntities context in a lock taken through RedisAccess.Lock. The string constructor
 * builds a key from the table name, locks it under a new Guid and throws if that fails. Disposing
 * the context releases the lock once.
 */
using BrasaDex.DataAccess;
using System;


namespace BrasaDex
{
    public class ExclusiveEntities : FBEntities
    {
        private const string tableNamePrefix = "{13A8F0F5-4EC4-424B-95BC-300F1AAFA795}";
        private string tableName;
        private Guid lockGuid;

        private bool disposed;

        public ExclusiveEntities()
        {
            tableName = null;
            disposed = false;
        }

        public ExclusiveEntities(string tableName)
        {
            this.tableName = null;
            disposed = false;

            // The key is the table name with the fixed constant appended, so "CALL" becomes "CALL"
            // followed by that constant.
            var key = tableName + tableNamePrefix;
            // A fresh Guid tags this holder, and the same value is later passed to Unlock.
            var guid = Guid.NewGuid();

            var success = RedisAccess.Lock(key, guid);

            if (success)
            {
                this.tableName = key;
                lockGuid = guid;
            }
            else
            {
                throw new Exception("Unable to acquire exclusive access to table " + key);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The disposed flag keeps a repeated Dispose call from unlocking a second time.
            if (disposed == false)
            {
                disposed = true;
                // tableName stays null after the parameterless constructor, so no unlock is
                // attempted then.
                if (tableName != null)
                {
                    RedisAccess.Unlock(tableName, lockGuid);
                }
            }
        }
    }
}
