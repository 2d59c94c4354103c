namespace IssuesProvider
{
    /// <summary>
    /// Services the host hands to the issues client: messages and session in one object
    /// </summary>
    public interface IClientServices : IMessageProvider, ISessionProvider
    {
    }
}
