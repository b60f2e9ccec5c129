namespace BrasaDex
{
    /// <summary>
    /// Row of a working table holding the ids of the calls a report filter kept.
    /// </summary>
    public class GTT_FILTEREDCALLS
    {
        public long CALL_ID { get; set; }
    }
}
