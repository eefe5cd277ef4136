using System;
using System.Linq;
using System.Threading;

namespace Service.Device.Helpers
{
    public interface iSerialCommand
    {
    }

    /// <summary>
    /// One command sent to a serial device. The device hands what it reads to SetResponse, which
    /// calls Complete once the reply is whole.
    /// </summary>
    public abstract class SerialCommand
    {
        /// <summary>
        /// The bytes sent to the device.
        /// </summary>
        public byte[] command;
        protected byte[] response;
        /// <summary>
        /// Milliseconds GetResponse waits for the reply.
        /// </summary>
        protected int timeout;

        private int completed;
        private readonly ManualResetEventSlim done = new ManualResetEventSlim(false);

        public event EventHandler<bool> CommandComplete;

        public abstract void SetResponse(byte[] response);

        /// <summary>
        /// Only the first call counts: it raises CommandComplete and releases GetResponse.
        /// </summary>
        public void Complete(bool success)
        {
            if (Interlocked.Exchange(ref completed, 1) == 1)
                return;

            CommandComplete?.Invoke(this, success);
            done.Set();
        }

        /// <summary>
        /// Waits until the command completes or its timeout passes, in which case it completes as
        /// failed, and returns what was received.
        /// </summary>
        public byte[] GetResponse()
        {
            if (!done.Wait(timeout))
                Complete(false);

            return response;
        }

        public static byte CalculateLRC(byte[] bytes)
        {
            return bytes.Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b));
        }
    }

    public static class SerialCommandRunner
    {
        public static string PrintByteArray(byte[] bytes)
        {
            return bytes == null ? string.Empty : BitConverter.ToString(bytes).Replace("-", " ");
        }
    }
}
