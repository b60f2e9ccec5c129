namespace BrasaDex.DataAccess
{
    /// <summary>
    /// Names the migration reads and writes.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// The CONFIG_PARAM row that holds the schema version.
        /// </summary>
        public const string MigrationVersionName = ConfigParameters.NAME_SchemaVersion;
    }
}
