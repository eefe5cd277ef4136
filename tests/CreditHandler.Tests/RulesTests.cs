/*
 * Unit tests that need no server, for two areas. The first is the byte frames of the terminal sale
 * and serial-number commands: a command is built, fed its reply in pieces through SetResponse, and
 * its parsed result and completion event are checked. The second is the TransactionData extension
 * helpers and the conversion helpers, called on hand-built transactions to check totals, which
 * card number is picked, generated ids, cent conversions and token XML round trips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CreditHandler.Commands.Adaria;
using DataModel;
using Service.CreditHandler;
using Service.Device;
using Service.Device.Helpers;
using Xunit;

namespace CreditHandler.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// The amount is packed two decimal digits per byte into six bytes at offset 15, cents
        /// last, so 12.34 becomes 00 00 00 00 12 34. The item byte uses the same packing, so 12
        /// gives 0x12 and 3 gives 0x03.
        /// </summary>
        [Theory]
        [InlineData(12.34, 12, new byte[] { 0, 0, 0, 0, 0x12, 0x34 }, 0x12)]
        [InlineData(1234.56, 3, new byte[] { 0, 0, 0, 0x12, 0x34, 0x56 }, 0x03)]
        public void SaleFrameCarriesBcdAmountItemsAndLrc(double amount, int quantity, byte[] bcd, byte items)
        {
            var command = new SaleTransactionCommand((decimal)amount, quantity).command;

            // A sale frame is always 38 bytes long. Byte 36 is 0x03, and byte 37 is the XOR of
            // bytes 1 through 36; byte 0 is left out of that check.
            Assert.Equal(38, command.Length);
            Assert.Equal(bcd, command.Skip(15).Take(6).ToArray());
            Assert.Equal(items, command[35]);
            Assert.Equal(0x03, command[36]);
            Assert.Equal(command.Skip(1).Take(36).Aggregate((byte)0, (l, b) => (byte)(l ^ b)), command[37]);
        }

        /// <summary>
        /// Returns a zeroed array of the given length with each part copied in at its offset;
        /// CopyTo throws if a part runs past the end.
        /// </summary>
        static byte[] Reply(int length, params (int At, byte[] Bytes)[] parts)
        {
            var reply = new byte[length];
            foreach (var part in parts)
                part.Bytes.CopyTo(reply, part.At);
            return reply;
        }

        /// <summary>
        /// Each case gives the reply pieces, the expected result, brand, Stan and last four digits.
        /// </summary>
        public static IEnumerable<object[]> SaleReplies()
        {
            var card = Reply(39, (15, new byte[] { 0x05 }), (19, "000042"u8.ToArray()), (27, new byte[] { 4 }), (28, "VISA"u8.ToArray()), (35, "1111"u8.ToArray()));
            // The approved reply is sent in two pieces split at byte 20, to show that pieces are
            // joined before parsing.
            yield return new object[] { new[] { card.Take(20).ToArray(), card.Skip(20).ToArray() }, AdariaTransactionResult.SUCCESS, "VISA", "000042", "1111" };
            var declined = card.ToArray();
            // The declined reply differs from the approval only in byte 15.
            declined[15] = 0x06;
            yield return new object[] { new[] { declined }, AdariaTransactionResult.DECLINED, "VISA", "000042", "1111" };
            // These 18-byte replies, with 0xDA at byte 7, carry no card data; byte 15 then selects
            // cancelled (0x00) or timeout (0x01).
            yield return new object[] { new[] { Reply(18, (7, new byte[] { 0xDA }), (15, new byte[] { 0x00 })) }, AdariaTransactionResult.CANCELLED, null, null, null };
            yield return new object[] { new[] { Reply(18, (7, new byte[] { 0xDA }), (15, new byte[] { 0x01 })) }, AdariaTransactionResult.TIMEOUT, null, null, null };
        }

        [Theory]
        [MemberData(nameof(SaleReplies))]
        public void SaleReplyIsRead(byte[][] pieces, AdariaTransactionResult result, string brand, string stan, string last4)
        {
            var command = new SaleTransactionCommand(5M, 1);
            bool? completed = null;
            command.CommandComplete += (s, ok) => completed = ok;

            // The lone 0x06 byte goes in first, ahead of the reply pieces.
            command.SetResponse(new byte[] { 0x06 });
            foreach (var piece in pieces)
                command.SetResponse(piece);

            // completed is true for declines, cancels and timeouts as well: it shows a reply was
            // read, not that the sale was approved.
            Assert.True(completed);
            Assert.Equal(result, command.Result.TransactionResult);
            Assert.Equal((brand, stan, last4), (command.Result.CardBrand, command.Result.Stan, command.Result.CardNumber));
        }

        [Fact]
        public void RejectedCommandsFail()
        {
            var sale = new SaleTransactionCommand(5M, 1);
            // A lone 0x15 in place of 0x06 sets ERROR at once, and a zero amount gives ERROR at
            // construction, before any reply arrives.
            sale.SetResponse(new byte[] { 0x15 });
            Assert.Equal(AdariaTransactionResult.ERROR, sale.Result.TransactionResult);
            Assert.Equal(AdariaTransactionResult.ERROR, new SaleTransactionCommand(0M, 1).Result.TransactionResult);

            var serial = new GetSerialNumberCommand();
            bool? completed = null;
            serial.CommandComplete += (s, ok) => completed = ok;
            serial.SetResponse(new byte[] { 0x15 });
            // The serial command reports that rejection through its event as false.
            Assert.False(completed);
        }

        [Fact]
        public void SerialNumberIsReadFromItsFrame()
        {
            var command = new GetSerialNumberCommand();
            var frame = Reply(33, (15, "0000001234567890"u8.ToArray()));

            command.SetResponse(new byte[] { 0x06 });
            command.SetResponse(frame.Take(10).ToArray());
            // The serial number stays empty while only 10 of the 33 bytes have arrived.
            Assert.Equal(string.Empty, command.SerialNumber);
            command.SetResponse(frame.Skip(10).ToArray());

            // Once the frame is complete, the number is the 16 characters at offset 15, and
            // GetResponse returns the assembled frame without the leading 0x06.
            Assert.Equal("0000001234567890", command.SerialNumber);
            Assert.Equal(frame, command.GetResponse());
        }

        /// <summary>
        /// Builds one CardData per swipe, with only the type and track 2 set.
        /// </summary>
        static TransactionData Transaction(string barcode, params (CardType Type, string Track2)[] swipes) => new TransactionData()
        {
            Barcode = barcode,
            CardSwipes = swipes.Select(x => new CardData() { CardType = x.Type, Track2 = x.Track2 }).ToList()
        };

        [Fact]
        public void TransactionTotalsAndCardNumbers()
        {
            var transaction = Transaction(null, (CardType.Credit, ";4111111111111111=2512"), (CardType.StoredValue, ";6277220000000001=2512"));
            transaction.Sale = new Sale()
            {
                GrandTotal = 9.99M,
                SaleItems = new List<SaleItem>()
                {
                    new SaleItem() { Price = 2.00M, Deposit = 0.10M, Discount = 0.25M, Fee = 0.05M, Quantity = 2 },
                    new SaleItem() { Price = 1.00M, Quantity = 3 }
                }
            };

            // The figures match the sum of (price + deposit - discount + fee) times quantity,
            // alongside the count of units. Here (2.00 + 0.10 - 0.25 + 0.05) * 2 = 3.80, plus 1.00
            // * 3 = 3.00, gives 6.80 over 5 units, whatever GrandTotal says.
            Assert.Equal((6.80M, 5), transaction.GetSaleTotal());
            Assert.Equal(9.99M, transaction.GetGrandTotal());
            // A transaction with no Sale gives 0 and does not throw.
            Assert.Equal(0M, new TransactionData().GetGrandTotal());
            Assert.True(transaction.IsStoredValue());
            Assert.Equal("6277220000000001", transaction.GetStoredValueCardNumber());
            // With true, this returns the credit swipe's number; with false and no barcode, it
            // returns null.
            Assert.Equal("4111111111111111", transaction.GetStoredValueVeCashCardNumber(true));
            Assert.Null(transaction.GetStoredValueVeCashCardNumber(false));
            // The generated timestamp is a 17-digit number.
            Assert.Equal(17, transaction.GenerateTimestamp().ToString().Length);

            // A barcode wins over the swipes for both lookups and marks the transaction as stored
            // value on its own.
            var barcode = Transaction("VE123", (CardType.Credit, ";4111111111111111=2512"));
            Assert.Equal("VE123", barcode.GetStoredValueCardNumber());
            Assert.Equal("VE123", barcode.GetStoredValueVeCashCardNumber(false));
            Assert.True(barcode.IsStoredValue());

            var credit = Transaction(null, (CardType.Credit, ";4111111111111111=2512"));
            Assert.False(credit.IsStoredValue());
            // With only a credit swipe, the result is an empty string, not null.
            Assert.Equal(string.Empty, credit.GetStoredValueCardNumber());
        }

        /// <summary>
        /// A numeric id is parsed and kept. A non-numeric or null id yields a generated 17-digit
        /// number, but only a null TransactionId is replaced by it; "ABC" stays as it was.
        /// </summary>
        [Theory]
        [InlineData("123456", "123456", 123456L)]
        [InlineData("ABC", "ABC", 0L)]
        [InlineData(null, null, 0L)]
        public void UsatTransactionIdIsKeptOrGenerated(string id, string idAfter, long expected)
        {
            var transaction = new TransactionData() { TransactionId = id };
            var usatId = transaction.GetUSATTransactionID();

            if (expected != 0)
                Assert.Equal(expected, usatId);
            else
                Assert.Equal(17, usatId.ToString().Length);
            Assert.Equal(idAfter ?? usatId.ToString(), transaction.TransactionId);
        }

        [Fact]
        public void UsatConversions()
        {
            // A line is kept only if it splits on '=' into exactly two parts, so "c=3=4" and
            // "none" are dropped. Values are not trimmed, so "2 " keeps its trailing space.
            Assert.Equal(new Dictionary<string, string>() { { "a", "1" }, { "b", "2 " } }, "a=1\nb=2 \nc=3=4\nnone".USATAttributesToDictionary());
            Assert.Equal(12.34M, 1234L.ToCurrency());
            // Midpoints round away from zero: 12.345 gives 1235, not 1234, and -0.005 gives -1.
            Assert.Equal(1235L, 12.345M.ToIntegerCurrency());
            Assert.Equal(-1L, (-0.005M).ToIntegerCurrency());

            var token = new USATCardToken() { Token = "T-1", CardId = "42" }.ToXml().ToUSATCardToken();
            Assert.Equal(("T-1", "42"), (token.Token, token.CardId));
            // Text that is not XML gives null rather than an exception.
            Assert.Null("<not xml".ToUSATCardToken());
        }
    }
}
