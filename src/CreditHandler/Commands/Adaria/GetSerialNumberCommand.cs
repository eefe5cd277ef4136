/*
 * Queries the terminal for its serial number with a fixed request frame and parses the reply as it
 * arrives in chunks. Each received chunk goes to SetResponse. SetResponse first waits for a
 * one-byte accept reply. It then accumulates bytes until a 33-byte reply is present and completes
 * the command.
 */
using System;
using System.Linq;
using System.Text;

using Service.Device.Helpers;

namespace CreditHandler.Commands.Adaria
{
    public class GetSerialNumberCommand : SerialCommand, iSerialCommand
    {
        /// <summary>
        /// Set once the one-byte 0x06 reply arrives, so later single-byte chunks are appended as
        /// reply data instead of being judged.
        /// </summary>
        private bool responseMode;

        public string SerialNumber { get; set; }
        public string SwVersion { get; set; }
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public GetSerialNumberCommand() : base()
        {
            timeout = 5000;
            command = new byte[] { 0x02, 0x02, 0x03, 0x00, 0x00, 0x09, 0x01, 0x02, 0x00, 0x00, 0x00, 0x03, 0xDF, 0x02, 0x00, 0x03, 0xD6 };
            SerialNumber = String.Empty;
            SwVersion = String.Empty;
        }

        public override void SetResponse(byte[] response)
        {
            if (!responseMode && response.Length == 1)
            {
                if (response[0] == 0x06)
                {
                    responseMode = true;
                    return;
                }
                else
                {
                    logger.Error("Problem with GetSerialNumberCommand, transmission failed");
                    this.Complete(false);
                    return;
                }
            }

            if (this.response == null)
                this.response = response;
            else
                this.response = this.response.Concat(response).ToArray();

            // Completes only when exactly 33 bytes have accumulated; the 16 bytes from offset 15
            // become the serial number as ASCII.
            if (this.response.Length == 33)
            {
                SerialNumber = Encoding.ASCII.GetString(this.response.Skip(15).Take(16).ToArray());
                this.Complete(true);
            }
        }
    }
}
