namespace Service.Device
{
    /// <summary>
    /// The kiosk's device registry, handed in by the kiosk.
    /// </summary>
    public interface IDeviceService
    {
        T GetDevice<T>();
    }
}
