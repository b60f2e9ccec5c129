namespace Fensatix.ServiceModel.Utility
{
    /// <summary>
    /// Receives the error text of a failed request for display to the caller.
    /// </summary>
    public interface IMessage
    {
        void SetMessage(string message);
    }
}
