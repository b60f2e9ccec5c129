namespace BrasaDex.Query
{
    /// <summary>
    /// Marks a report query; callers work through BaseQuery's members.
    /// </summary>
    public interface IQuery
    {
    }
}
