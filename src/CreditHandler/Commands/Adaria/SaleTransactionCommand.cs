/*
 * Builds a card purchase request and turns the terminal's reply into an AdariaSale result. The
 * constructor encodes the amount, local date and time, and item count as BCD fields inside a fixed
 * frame. It then appends an LRC and stores the frame in command. SetResponse takes the accept or
 * reject byte, then accumulates data until a full sale reply or an 18-byte cancel notice arrives.
 */
using System;

using System.Linq;
using System.Text;

using Service.Device.Helpers;

namespace CreditHandler.Commands.Adaria
{
    public class SaleTransactionCommand : SerialCommand, iSerialCommand
    {
        private bool responseMode;

        private decimal amount;
        private int quantity;

        public AdariaSale Result { get; set; }
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public SaleTransactionCommand(decimal amount, int quantity) : base()
        {
            this.timeout = 120000;

            this.amount = amount;
            this.quantity = quantity;

            Result = new AdariaSale();


            // Items
            byte[] itemByteArr = { (byte)int.Parse(quantity.ToString(), System.Globalization.NumberStyles.HexNumber) };

            // The item count above reads its decimal digits as hex, so 12 items become 0x12; only
            // counts up to 99 fit one BCD byte. A zero or negative amount skips framing and marks
            // the result ERROR.
            if (amount > 0)
            {
                // Whole cents, dropping any fraction: 12.34 becomes 1234.
                int a = (int)(amount * 100);

                // Each pair of decimal digits is parsed as hex to form one BCD byte: for 1234, a3
                // and a2 are 0x00, a1 is 0x12 and a4 is 0x34. Four bytes hold up to 99999999
                // cents.
                byte[] amtByteArr;

                // Amount
                byte a3 = byte.Parse((a / 1000000).ToString(), System.Globalization.NumberStyles.HexNumber);
                byte a2 = byte.Parse(((a / 10000) % 100).ToString(), System.Globalization.NumberStyles.HexNumber);
                byte a1 = byte.Parse(((a / 100) % 100).ToString(), System.Globalization.NumberStyles.HexNumber);
                byte a4 = byte.Parse((a % 100).ToString(), System.Globalization.NumberStyles.HexNumber);

                amtByteArr = new byte[] { a3, a2, a1, a4 };

                byte b4 = 0x00;

                // Left-pads with zero bytes to six, so {00,00,12,34} becomes {00,00,00,00,12,34};
                // i keeps the starting length so the loop runs 6 - 4 = 2 times.
                if (amtByteArr.Length < 6)
                    for (int i = amtByteArr.Length, j = 0; j < 6 - i; j++)
                    {
                        byte[] x = new byte[amtByteArr.Length + 1];
                        amtByteArr.CopyTo(x, 1);
                        x[0] = b4;
                        amtByteArr = x;
                    }

                // Date & Time, local and in BCD like the amount
                byte[] dateArr = Convert.FromHexString(DateTime.Now.ToString("yyMMdd"));
                byte[] timeArr = Convert.FromHexString(DateTime.Now.ToString("HHmmss"));

                byte[] purchCommandByteArr = new byte[] { 0x02, 0x02, 0x03, 0x00, 0x00, 0x1E, 0x01, 0xD2, 0x00, 0x00, 0x00, 0x18, 0x9F, 0x02, 0x06 };
                purchCommandByteArr = purchCommandByteArr.Concat(amtByteArr).ToArray();
                purchCommandByteArr = purchCommandByteArr.Concat(new byte[] { 0x9A, 0x03 }).Concat(dateArr).ToArray();
                purchCommandByteArr = purchCommandByteArr.Concat(new byte[] { 0x9F, 0x21, 0x03 }).Concat(timeArr).ToArray();
                purchCommandByteArr = purchCommandByteArr.Concat(new byte[] { 0xDF, 0x48, 0x01 }).Concat(itemByteArr).ToArray();
                purchCommandByteArr = purchCommandByteArr.Concat(new byte[] { 0x03 }).ToArray();

                // The LRC covers every byte after the leading one, including the closing 0x03, and
                // is appended last, as ResponseLRC expects.
                byte[] lrcArr = new byte[] { CalculateLRC(purchCommandByteArr.Skip(1).Take(purchCommandByteArr.Length - 1).ToArray()) };

                command = purchCommandByteArr.Concat(lrcArr).ToArray();

                Result.TransactionData = SerialCommandRunner.PrintByteArray(command);
                logger.Info(Result.TransactionData);
            }
            else
            {
                Result.TransactionResult = AdariaTransactionResult.ERROR;
            }
        }

        public override void SetResponse(byte[] response)
        {
            // Before acceptance, a one-byte chunk is the verdict on the request: 0x06 accepts, and
            // any other value completes the command as failed with ERROR. Multi-byte chunks skip
            // this check and are appended directly.
            if (!responseMode && response.Length == 1)
            {
                if (response[0] == 0x06)
                {
                    logger.Info("UPT1000 has accepted the SaleTransactionCommand");
                    responseMode = true;
                    return;
                }
                else
                {
                    logger.Error("Problem with SaleTransactionCommand, UPT1000 has rejected command, transaction failed");
                    Result.TransactionResult = AdariaTransactionResult.ERROR;
                    this.Complete(false);
                    return;
                }
            }

            if (this.response == null)
                this.response = response;
            else
                this.response = this.response.Concat(response).ToArray();

            // A reply of at least 39 bytes that holds its card brand and last 4 digits is treated
            // as the final answer; byte 15 holds 0x05 for approval, anything else counts as
            // declined.
            if (this.response.Length >= 39 && this.response.Length >= 35 + this.response[27])
            {
                if (this.response[15] == 0x05)
                {
                    logger.Info(String.Format("Reports transaction success for amount {0} qty {1}", this.amount, this.quantity));
                    Result.TransactionResult = AdariaTransactionResult.SUCCESS;
                }
                else
                {
                    logger.Error("Transaction was declined by provider, transaction failed");
                    Result.TransactionResult = AdariaTransactionResult.DECLINED;
                }

                // Six ASCII STAN characters sit at offsets 19 to 24. The brand length is at 27 and
                // the brand starts at 28. Four card digits follow three bytes after the brand, so
                // a four-byte brand puts them at 35 to 38.
                Result.Stan = Encoding.ASCII.GetString(this.response.Skip(19).Take(6).ToArray());

                int cardBrandLen = this.response[27];

                Result.CardBrand = Encoding.ASCII.GetString(this.response.Skip(28).Take(cardBrandLen).ToArray());
                Result.CardNumber = Encoding.ASCII.GetString(this.response.Skip(31 + cardBrandLen).Take(4).ToArray());

                // Completes as successful even when declined; the outcome is in
                // Result.TransactionResult.
                this.Complete(true);
            }

            // An 18-byte reply with 0xDA at offset 7 ends the sale unpaid. A 0x01 at offset 15
            // maps to TIMEOUT, and any other value maps to CANCELLED.
            if (this.response.Length == 18 && this.response[7] == 0xDA)
            {
                logger.Error("Cancel transaction received, transaction failed");
                if (this.response[15] == 0x01)
                    Result.TransactionResult = AdariaTransactionResult.TIMEOUT;
                else
                    Result.TransactionResult = AdariaTransactionResult.CANCELLED;

                this.Complete(true);
            }

        }
    }
}
