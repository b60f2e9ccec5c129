/*
 * Defines an Entity Framework database-first context. The parameterless constructor resolves the
 * FBEntities connection string, and each DbSet exposes one mapped entity. Three wrapper methods
 * call model function imports that return call totals per day, hour or month. The wrappers share
 * one shape: each nullable argument becomes an ObjectParameter, and all five are passed in a fixed
 * order to ExecuteFunction. ExclusiveEntities derives from this class, so it inherits these sets
 * and queries.
 */
namespace BrasaDex
{
    using System;
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.Core.Objects;
    
    /// <summary>
    /// Derives from DbContext, so each instance owns its own connection and change tracking and
    /// must be disposed, and subclasses can hook cleanup through Dispose(bool).
    /// </summary>
    public class FBEntities : DbContext
    {
        /// <summary>
        /// With the "name=" form, EF looks the name up only in the configured connection strings,
        /// and it fails when no such entry exists instead of creating a database by convention.
        /// </summary>
        public FBEntities()
            : base("name=FBEntities")
        {
        }
    
        /// <summary>
        /// Throwing here stops Code First from building a model from these classes, so the model
        /// must come from the mapping metadata named by the connection string.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            throw new UnintentionalCodeFirstException();
        }
    
        /// <summary>
        /// Public setters let DbContext fill in these set properties when the context is
        /// constructed.
        /// </summary>
        public DbSet<AGENT_EVENT> AGENT_EVENT { get; set; }
        public DbSet<AGENT_EVENT_TYPE> AGENT_EVENT_TYPE { get; set; }
        public DbSet<AGENT_STATUS> AGENT_STATUS { get; set; }
        public DbSet<ALARM> ALARM { get; set; }
        public DbSet<ALARM_EMAIL_LIST> ALARM_EMAIL_LIST { get; set; }
        public DbSet<FENSATIX_SERVER> FENSATIX_SERVER { get; set; }
        public DbSet<FENSATIX_USER> FENSATIX_USER { get; set; }
        public DbSet<CALL> CALL { get; set; }
        public DbSet<CALL_STATE> CALL_STATE { get; set; }
        public DbSet<CALL_STATE_QUEUED_LINK> CALL_STATE_QUEUED_LINK { get; set; }
        public DbSet<CALL_TERMINATOR> CALL_TERMINATOR { get; set; }
        public DbSet<CONFIG_PARAM> CONFIG_PARAM { get; set; }
        public DbSet<CONTACT> CONTACT { get; set; }
        public DbSet<DASHBOARD> DASHBOARD { get; set; }
        public DbSet<GTT_CALLSINRANGE> GTT_CALLSINRANGE { get; set; }
        public DbSet<GTT_CALLSTATESINRANGE> GTT_CALLSTATESINRANGE { get; set; }
        public DbSet<GTT_FILTEREDCALLS> GTT_FILTEREDCALLS { get; set; }
        public DbSet<LINE_EVENT> LINE_EVENT { get; set; }
        public DbSet<LINE_GROUP> LINE_GROUP { get; set; }
        public DbSet<LINE_TYPE> LINE_TYPE { get; set; }
        public DbSet<LOCAL_TIME> LOCAL_TIME { get; set; }
        public DbSet<QUEUE> QUEUE { get; set; }
        public DbSet<QUEUE_EVENT> QUEUE_EVENT { get; set; }
        public DbSet<QUEUE_EVENT_TYPE> QUEUE_EVENT_TYPE { get; set; }
        public DbSet<QUEUE_MEMBER> QUEUE_MEMBER { get; set; }
        public DbSet<REPORT> REPORT { get; set; }
        public DbSet<REPORT_TYPE> REPORT_TYPE { get; set; }
        public DbSet<SCHEDULED_EVENT> SCHEDULED_EVENT { get; set; }
        public DbSet<SCHEDULED_EVENT_CONTACT> SCHEDULED_EVENT_CONTACT { get; set; }
        public DbSet<SCHEDULED_REPORT> SCHEDULED_REPORT { get; set; }
        public DbSet<SCOPE> SCOPE { get; set; }
        public DbSet<STATE> STATE { get; set; }
        public DbSet<WIDGET> WIDGET { get; set; }
        /// <summary>
        /// Runs the CallTotalsByDayQuery function import, and every argument may be null. For
        /// example, CallTotalsByDayQuery(5, null, null, from, to) sends INCID as 5, OUTID and INTID
        /// as typed nulls, and both dates as given.
        /// </summary>
        public virtual ObjectResult<CallTotalsByDayResult> CallTotalsByDayQuery(Nullable<long> iNCID, Nullable<long> oUTID, Nullable<long> iNTID, Nullable<System.DateTime> fROMDATE, Nullable<System.DateTime> tODATE)
        {
            // A null argument still yields a parameter, built with only its CLR type. The function
            // therefore always receives all five parameters, and the store sees a typed null
            // instead of a missing argument.
            var iNCIDParameter = iNCID.HasValue ?
                new ObjectParameter("INCID", iNCID) :
                new ObjectParameter("INCID", typeof(long));
    
            var oUTIDParameter = oUTID.HasValue ?
                new ObjectParameter("OUTID", oUTID) :
                new ObjectParameter("OUTID", typeof(long));
    
            var iNTIDParameter = iNTID.HasValue ?
                new ObjectParameter("INTID", iNTID) :
                new ObjectParameter("INTID", typeof(long));
    
            var fROMDATEParameter = fROMDATE.HasValue ?
                new ObjectParameter("FROMDATE", fROMDATE) :
                new ObjectParameter("FROMDATE", typeof(System.DateTime));
    
            var tODATEParameter = tODATE.HasValue ?
                new ObjectParameter("TODATE", tODATE) :
                new ObjectParameter("TODATE", typeof(System.DateTime));
    
            // The import name and parameter names must match the model. The returned ObjectResult
            // can be enumerated only once, so callers that need the rows twice must copy them
            // first.
            return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<CallTotalsByDayResult>("CallTotalsByDayQuery", iNCIDParameter, oUTIDParameter, iNTIDParameter, fROMDATEParameter, tODATEParameter);
        }
    
        /// <summary>
        /// Same as CallTotalsByDayQuery, but it calls the hourly import and maps rows to
        /// CallTotalsByHourResult; the two differ only in those names.
        /// </summary>
        public virtual ObjectResult<CallTotalsByHourResult> CallTotalsByHourQuery(Nullable<long> iNCID, Nullable<long> oUTID, Nullable<long> iNTID, Nullable<System.DateTime> fROMDATE, Nullable<System.DateTime> tODATE)
        {
            var iNCIDParameter = iNCID.HasValue ?
                new ObjectParameter("INCID", iNCID) :
                new ObjectParameter("INCID", typeof(long));
    
            var oUTIDParameter = oUTID.HasValue ?
                new ObjectParameter("OUTID", oUTID) :
                new ObjectParameter("OUTID", typeof(long));
    
            var iNTIDParameter = iNTID.HasValue ?
                new ObjectParameter("INTID", iNTID) :
                new ObjectParameter("INTID", typeof(long));
    
            var fROMDATEParameter = fROMDATE.HasValue ?
                new ObjectParameter("FROMDATE", fROMDATE) :
                new ObjectParameter("FROMDATE", typeof(System.DateTime));
    
            var tODATEParameter = tODATE.HasValue ?
                new ObjectParameter("TODATE", tODATE) :
                new ObjectParameter("TODATE", typeof(System.DateTime));
    
            return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<CallTotalsByHourResult>("CallTotalsByHourQuery", iNCIDParameter, oUTIDParameter, iNTIDParameter, fROMDATEParameter, tODATEParameter);
        }
    
        /// <summary>
        /// Monthly counterpart of the two methods above, differing only in import name and result
        /// type.
        /// </summary>
        public virtual ObjectResult<CallTotalsByMonthResult> CallTotalsByMonthQuery(Nullable<long> iNCID, Nullable<long> oUTID, Nullable<long> iNTID, Nullable<System.DateTime> fROMDATE, Nullable<System.DateTime> tODATE)
        {
            var iNCIDParameter = iNCID.HasValue ?
                new ObjectParameter("INCID", iNCID) :
                new ObjectParameter("INCID", typeof(long));
    
            var oUTIDParameter = oUTID.HasValue ?
                new ObjectParameter("OUTID", oUTID) :
                new ObjectParameter("OUTID", typeof(long));
    
            var iNTIDParameter = iNTID.HasValue ?
                new ObjectParameter("INTID", iNTID) :
                new ObjectParameter("INTID", typeof(long));
    
            var fROMDATEParameter = fROMDATE.HasValue ?
                new ObjectParameter("FROMDATE", fROMDATE) :
                new ObjectParameter("FROMDATE", typeof(System.DateTime));
    
            var tODATEParameter = tODATE.HasValue ?
                new ObjectParameter("TODATE", tODATE) :
                new ObjectParameter("TODATE", typeof(System.DateTime));
    
            return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<CallTotalsByMonthResult>("CallTotalsByMonthQuery", iNCIDParameter, oUTIDParameter, iNTIDParameter, fROMDATEParameter, tODATEParameter);
        }
    }
}
