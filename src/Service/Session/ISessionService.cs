namespace Service.Session
{
    /// <summary>
    /// The kiosk's session service, handed in by the kiosk; the credit handler calls none of it.
    /// </summary>
    public interface ISessionService
    {
    }
}
