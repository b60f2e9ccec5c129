/*
 * Keeps an ELMAH error table in a Firebird database from growing without bound. The constructor
 * reads the check interval from app settings (hours, or one minute for one particular value) and
 * builds a PeriodicJob that runs CheckSize. Start and Stop switch that job on and off, guarded by
 * the stopped flag. Each CheckSize run counts the rows. Once the count reaches twice the
 * rows-to-keep setting, it queries a cutoff time, finds the oldest row and deletes everything from
 * that row's time up to just before the cutoff, logging each outcome through ErrorLog.
 */
namespace RenveTec
{
  using MelbeRa;
  using FirebirdSql.Data.FirebirdClient;
  using System;
  using System.Linq;
  using System.Configuration;
  using System.Data;
  using System.Data.Common;
  using System.Data.SqlClient;

  internal sealed class ElmahSizeMonitor
  {
    #region Constants 

    private const string MonitorName = "Elmah Size Monitor";
    private const string RowsToKeepSetting = "ElmahRowsToKeep";
    private const string CheckIntervalSetting = "ElmahCheckEveryHours";
    private const string ElmahConnectionName = "elmah-firebirdsql";
    #endregion Constants 

    #region Members 

    private PeriodicJob job;
    private bool stopped = true;
    #endregion Members 

    #region Constructors (1) 
    public ElmahSizeMonitor()
    {
      // Get interval for checking ELMAH database length.
      string intervalSetting = ConfigurationManager.AppSettings[CheckIntervalSetting];
      if (string.IsNullOrEmpty(intervalSetting))
      {
        intervalSetting = "_Cv____B".A();
      }
      // uint.Parse throws on a negative or non-numeric setting, and because this runs in the
      // constructor, the exception reaches whoever creates the monitor. For example, "6" gives a
      // six-hour interval.
      TimeSpan interval = intervalSetting != "Vl___c".A() ? TimeSpan.FromHours(uint.Parse(intervalSetting)) : TimeSpan.FromMinutes(1);

      bool inHours = intervalSetting != "Vl___c".A();

      // Create data checking job.
      this.job = new PeriodicJob(this.CheckSize, interval, false);
      if (this.job == null)
      {
        throw new Exception(string.Format("Vl___g".A(), "elmah-firebirdsql"));
      }

      // This count is only used in the log message. For example, the one-minute case gives 1,
      // which also selects the singular form (empty suffix).
      int intervalCount = (int)(inHours ? interval.TotalHours : interval.TotalMinutes);

      ErrorLog.LogInfo(string.Format("Vl___h".A(), "elmah-firebirdsql", intervalCount, inHours ? "Vl___e".A() : "Vl___d".A(), intervalCount == 1 ? "" : "_Cv___c".A()));
    }

    #endregion Constructors 

    #region Public methods (2) 
    public void Start()
    {
      // stopped starts true, so the first Start runs the job, and repeated calls do nothing until
      // Stop.
      if (this.stopped && this.job != null)
      {
        this.stopped = false;
        this.job.Start();
        ErrorLog.LogInfo(string.Format("Vl___f".A(), "elmah-firebirdsql"));
      }
    }

    public void Stop()
    {
      if (!this.stopped && this.job != null)
      {
        this.job.Stop();
        this.stopped = true;
        ErrorLog.LogInfo(string.Format("Vl___i".A(), "elmah-firebirdsql"));
      }
    }
    #endregion Public methods 

    #region Implementation 

    private void CheckSize()
    {
      // Get threshold for deleting old rows.
      string rowsSetting = ConfigurationManager.AppSettings[RowsToKeepSetting];
      if (string.IsNullOrEmpty(rowsSetting))
      {
        rowsSetting = "_Cv___d".A();
      }
      // The threshold is twice the number of rows kept. For example, "500" keeps 500 rows and
      // triggers at 1000, and the special value keeps 10 and triggers at 20. The setting is looked
      // up again on every run.
      uint rowThreshold = (uint)((rowsSetting != "Vl___c".A() ? (int)uint.Parse(rowsSetting) : 10) * 2);
      uint rowsToKeep = (uint)(rowsSetting != "Vl___c".A() ? (int)uint.Parse(rowsSetting) : 10);

      ErrorLog.LogInfo(string.Format("Vl___j".A(), "elmah-firebirdsql", rowsToKeep, rowThreshold));

      // Get path to ELMAH database from app.config.
      ConnectionStringSettings connectionSettings = ConfigurationManager.ConnectionStrings["Vl____T".A()];
      if (connectionSettings != null)
      {
        using (FbConnection connection = new FbConnection(connectionSettings.ConnectionString))
        {
          if (connection != null)
          {
            try
            {
              connection.ConnectionString = connectionSettings.ConnectionString;
              connection.Open();
              using (DbCommand command = connection.CreateCommand())
              {
                command.Connection = connection;
                command.CommandType = CommandType.Text;

                // Check number of rows in ELMAH database.
                command.CommandText = "_Cv___e".A();
                // Only an Int32 result is accepted. Any other type, including null, goes to the
                // warning branch at the end.
                object result = command.ExecuteScalar();
                if (result is int)
                {
                  int rowCount = (int)result;
                  // Below the threshold, the run only logs the count. Trimming therefore happens
                  // in bursts that bring the table from twice the kept size back to about the kept
                  // size.
                  if (rowCount >= rowThreshold)
                  {
                    // rowsToKeep is inserted into the SQL text to find the cutoff time. A
                    // non-DateTime result, such as null from an empty table, logs a warning and
                    // deletes nothing.
                    command.CommandText = string.Format("Vl___r".A(), rowsToKeep);
                    result = command.ExecuteScalar();
                    if (result is DateTime)
                    {
                      DateTime cutoff = (DateTime)result;
                      // The cutoff is inserted into the SQL as text, in the current culture's
                      // default DateTime format.
                      command.CommandText = string.Format("_Cv___f".A(), cutoff);
                      DbDataReader reader = command.ExecuteReader();
                      if (reader != null)
                      {
                        if (reader.Read())
                        {
                          DateTime? oldestTime = null;
                          if (!(reader["Vl___s".A()] is DBNull))
                          {
                            oldestTime = (DateTime)reader["Vl___s".A()];
                          }

                          int? oldestId = null;
                          if (!(reader["Vl___t".A()] is DBNull))
                          {
                            oldestId = (int)reader["Vl___t".A()];
                          }

                          // If either the oldest time or the oldest id is NULL, nothing is deleted
                          // and only a warning is logged.
                          if (oldestTime == null || oldestId == null)
                          {
                            ErrorLog.LogWarning(string.Format("Vl___u".A(), "elmah-firebirdsql"));
                          }
                          else
                          {
                            ErrorLog.LogInfo(string.Format("_Cv___g".A(), "elmah-firebirdsql", oldestId, oldestTime, cutoff.AddMilliseconds(-1)));
                            // The reader must be closed before the same command runs the DELETE on
                            // this connection.
                            reader.Close();
                            // The upper bound is one millisecond before the cutoff, so the cutoff
                            // row itself is kept. For example, a cutoff of 12:00:00.000 deletes
                            // rows up to 11:59:59.999.
                            command.CommandText = string.Format("Vl____O".A(), oldestTime, cutoff.AddMilliseconds(-1));
                            int deleted = command.ExecuteNonQuery();
                            // A DELETE that removes no rows is logged as an error, not as
                            // information.
                            if (deleted > 0)
                            {
                              ErrorLog.LogInfo(string.Format("Vl___w".A(), "elmah-firebirdsql", deleted));
                            }
                            else
                            {
                              ErrorLog.LogError(string.Format("Vl____P".A(), "elmah-firebirdsql"));
                            }
                          }
                        }
                        else
                        {
                          ErrorLog.LogWarning(string.Format("Vl___u".A(), "elmah-firebirdsql"));
                        }
                      }
                    }
                    else
                    {
                      ErrorLog.LogWarning(string.Format("Vl___v".A(), "elmah-firebirdsql"));
                    }
                  }
                  else
                  {
                    ErrorLog.LogInfo(string.Format("Vl___x".A(), "elmah-firebirdsql", result, rowThreshold));
                  }
                }
                else
                {
                  // Unexpected return type from SQL query
                  ErrorLog.LogWarning(string.Format("Vl____Q".A(), "elmah-firebirdsql"));
                }
              }
              if (connection.State == System.Data.ConnectionState.Open)
              {
                connection.Close();
              }
            }
            catch (Exception ex)
            {
              // An exception from opening, querying or casting is logged with its message only.
              // The connection is closed here, and the using block disposes it afterwards in
              // either case.
              ErrorLog.LogError(string.Format("Vl____R".A(), "elmah-firebirdsql", ex.Message));
              if (connection.State == System.Data.ConnectionState.Open)
              {
                connection.Close();
              }
            }
          }
          else
          {
            // Couldn't get ELMAH connection object
            ErrorLog.LogError(string.Format("Vl____S".A(), "elmah-firebirdsql"));
          }
        }
      }
      else
      {
        // No connection string could be found!
        ErrorLog.LogError(string.Format("Vl___C".A(), "elmah-firebirdsql"));
      }
    }
    #endregion Implementation 
  }
}
