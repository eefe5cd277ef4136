using Service.Device.Helpers;

namespace Service.Device
{
    /// <summary>
    /// A card terminal on a serial link: it sends each submitted command and hands the bytes it
    /// reads back to the command's SetResponse.
    /// </summary>
    public interface ICastlesTerminal
    {
        void SubmitCommand(SerialCommand command);
        string SerialNumber { get; set; }
    }
}
