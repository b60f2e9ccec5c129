using BrasaDex.Model;
using BrasaDex.Storage;
using BrasaDex.Storage.Model;
using FensatixDatabase.Query;
using MelbeRa;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json.Linq;

namespace BrasaDex.Query
{
   public partial class QueueSummaryQuery : BaseQuery
   {

      #region Public Methods and Operators

      #endregion Public Methods and Operators

   }

}
