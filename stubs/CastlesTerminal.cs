// Stand-in for the serial card terminal (a device). It answers each submitted command on another
// thread, as a serial link would: ACK and then the reply frame built from the frame received, or a
// NAK for a frame whose LRC is wrong. It presents one card and approves, declines, cancels, times
// out or stays silent as it is set up.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Service.Device;
using Service.Device.Helpers;

namespace Stubs
{
    public enum TerminalOutcome
    {
        Approve,
        Decline,
        CustomerCancel,
        TerminalTimeout,
        Silent
    }

    public class CastlesTerminal : INayaxTerminal
    {
        public string SerialNumber { get; set; }
        public string TerminalSerial { get; set; } = "0000001234567890";
        public TerminalOutcome Outcome { get; set; } = TerminalOutcome.Approve;
        public string CardBrand { get; set; } = "VISA";
        public string CardNumber { get; set; } = "4111111111111111";
        /// <summary>
        /// Flips a bit of the next frame on its way in, as noise on the line would.
        /// </summary>
        public bool LineNoise { get; set; }

        /// <summary>
        /// The amount in cents and the item count of each sale received.
        /// </summary>
        public ConcurrentQueue<(long Cents, int Items)> Sales { get; } = new ConcurrentQueue<(long, int)>();

        /// <summary>
        /// Commands completed, counted after the command's own handlers have run.
        /// </summary>
        public int Completed => completed;

        private int stan;
        private int completed;

        public void SubmitCommand(SerialCommand command)
        {
            command.CommandComplete += (sender, success) => Interlocked.Increment(ref completed);
            var frame = command.command.ToArray();
            if (LineNoise)
            {
                frame[frame.Length / 2] ^= 0x01;
                LineNoise = false;
            }
            Task.Run(() => Answer(command, frame));
        }

        private void Answer(SerialCommand command, byte[] frame)
        {
            if (Outcome == TerminalOutcome.Silent)
            {
                command.GetResponse();
                return;
            }
            if (SerialCommand.CalculateLRC(frame.Skip(1).Take(frame.Length - 2).ToArray()) != frame[^1])
            {
                command.SetResponse(new byte[] { 0x15 });
                return;
            }

            command.SetResponse(new byte[] { 0x06 });
            var reply = frame[7] == 0xD2 ? Sale(frame) : Frame(0x02, 31, (15, Encoding.ASCII.GetBytes(TerminalSerial)));
            // The reply comes in two reads.
            command.SetResponse(reply.Take(10).ToArray());
            command.SetResponse(reply.Skip(10).ToArray());
        }

        private byte[] Sale(byte[] frame)
        {
            long cents = long.Parse(Convert.ToHexString(frame, 15, 6));
            int items = int.Parse(frame[35].ToString("X2"));
            Sales.Enqueue((cents, items));

            switch (Outcome)
            {
                case TerminalOutcome.CustomerCancel:
                case TerminalOutcome.TerminalTimeout:
                    return Frame(0xDA, 16, (15, new byte[] { (byte)(Outcome == TerminalOutcome.TerminalTimeout ? 0x01 : 0x00) }));
                default:
                    var brand = Encoding.ASCII.GetBytes(CardBrand);
                    return Frame(0xD2, 35 + brand.Length,
                        (15, new byte[] { (byte)(Outcome == TerminalOutcome.Approve ? 0x05 : 0x06) }),
                        (19, Encoding.ASCII.GetBytes((Interlocked.Increment(ref stan) % 1000000).ToString("D6"))),
                        (27, new byte[] { (byte)brand.Length }),
                        (28, brand),
                        (31 + brand.Length, Encoding.ASCII.GetBytes(CardNumber.Substring(CardNumber.Length - 4))));
            }
        }

        /// <summary>
        /// A reply frame: STX, the command byte at 7, the fields, then ETX at bodyLength and the
        /// LRC.
        /// </summary>
        private static byte[] Frame(byte commandByte, int bodyLength, params (int At, byte[] Bytes)[] fields)
        {
            var frame = new byte[bodyLength + 2];
            frame[0] = 0x02;
            frame[7] = commandByte;
            foreach (var field in fields)
                field.Bytes.CopyTo(frame, field.At);
            frame[bodyLength] = 0x03;
            frame[bodyLength + 1] = SerialCommand.CalculateLRC(frame.Skip(1).Take(bodyLength).ToArray());
            return frame;
        }
    }
}
