/*
 * Runs the daily queue summary query in a database transaction and returns its rows as a
 * DataTable, rolling back and rethrowing on error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using FirebirdSql.Data.FirebirdClient;

namespace BrasaDex.Query
{
    public partial class QueueSummaryQuery : BaseQuery
    {
        #region QueueSummary

        public dynamic ExecuteQueueSummaryQueryDaily(List<string> list)
        {

            DataTable monthResult = new DataTable();

            FbTransaction transaction = Database.GetTransaction();

            try
            {

                string query_1 = GetQuery("QueueSummaryDaily");

                transaction.Connection.Close();
                // Fill opens a closed connection itself and closes it again afterwards.
                FbConnection.ClearAllPools();
                
                using (FbDataAdapter da = new FbDataAdapter(query_1, (FbConnection)transaction.Connection))
                {
                    // Binds the select to the same transaction that is committed or rolled back
                    // below.
                    da.SelectCommand.Transaction = transaction;
                    da.Fill(monthResult);
                }              
            }
            catch (Exception ex)
            {
                Database.RollbackTransaction(transaction);
                // The commit is reached only when Fill succeeded.
                throw ex;
            }
            Database.CommitTransaction(transaction);

            return monthResult;
        }


        #endregion
    }

}
