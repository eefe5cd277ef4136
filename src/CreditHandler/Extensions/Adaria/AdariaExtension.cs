/*
 * Checks whether an accumulated terminal reply is complete and whether its trailing LRC matches
 * the rest of the frame.
 */
using System.Linq;

using Service.Device.Helpers;

namespace CreditHandler.Extensions.Adaria
{
    public static class AdariaExtension
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static bool ResponseComplete(this byte[] response)
        {
            if (response == null || response.Length < 6)
                return false;

            // A complete frame ends with 0x03 followed by one LRC byte, matching the frames the
            // command classes build.
            if (response[response.Length - 2] == 0x03)
                return true;

            return false;
        }

        public static bool ResponseLRC(this byte[] response)
        {
            // Indexes the last byte, so the array must be non-empty.
            byte lrc = SerialCommand.CalculateLRC(response.Skip(1).Take(response.Length - 2).ToArray());
            byte lrcResp = response[response.Length - 1];

            return (lrc == lrcResp);
        }

    }
}
