namespace BrasaDex.Model
{
    /// <summary>
    /// Kind of a time bucket (Model.TimeSpan.Type); no member is read anywhere.
    /// </summary>
    public enum GroupByTimeSpan
    {
    }
}
