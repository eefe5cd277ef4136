/*
 * Exercises the client the factory builds for the "Heartland" client setting against the server
 * from a class fixture. Each test makes a fresh TestKiosk aimed at that server and builds the
 * client. It then drives sales, auths, reversals, account checks, credential checks and batch
 * operations through the client. Finally it inspects both the TransactionData the client filled in
 * and what the kiosk service recorded. The server is shared by every test in the class, so its
 * request log and batch state carry over between tests. For that reason the assertions compare
 * against a snapshot or accept any nonzero count instead of fixed totals.
 */
using System.Collections.Generic;
using System.Linq;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Xunit;

namespace CreditHandler.Tests
{
    public class HeartlandTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fixture;
        private readonly TestKiosk kiosk;
        private readonly Heartland heartland;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own kiosk settings and
        /// recording service, while the fixture's server is the same one throughout the class.
        /// </summary>
        public HeartlandTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            kiosk = new TestKiosk(fixture.Server, "Heartland");
            // Build casts the factory's result, so construction throws if the "Heartland" setting
            // yields any other client type.
            heartland = kiosk.Build<Heartland>();
        }

        /// <summary>
        /// The rows are an approved sale, a card that differs from Visa only in its last digit and
        /// is rejected, and an amount the gateway declines. Only the approval has a null message,
        /// so it is the only row whose authorization code gets checked.
        /// </summary>
        [Theory]
        [InlineData(TestKiosk.Visa, 4.75, CreditHandlerTransactionStatus.SUCCESS, null)]
        [InlineData(TestKiosk.BadCard, 4.75, CreditHandlerTransactionStatus.FAILURE, "INVALID CARD NUMBER")]
        [InlineData(TestKiosk.Visa, 900, CreditHandlerTransactionStatus.FAILURE, "DECLINE")]
        public void CardSale(string track2, decimal total, CreditHandlerTransactionStatus status, string message)
        {
            var sale = TestKiosk.Sale(total, track2);

            heartland.ProcessTransaction(sale);

            Assert.Equal(status, sale.Status);
            Assert.Equal(message, sale.Message);
            // Failures carry the gateway id back in the raw response too, and the request always
            // holds the total as given: for example, 900 must appear as <Amt>900</Amt>.
            Assert.Contains($"<GatewayTxnId>{sale.TransactionId}</GatewayTxnId>", sale.TransactionResult);
            Assert.Contains($"<Amt>{total}</Amt>", sale.TransactionRequest);
            // A sale is recorded with the service exactly when it succeeds.
            Assert.Equal(status == CreditHandlerTransactionStatus.SUCCESS, kiosk.Service.Sales.Contains(sale));
            if (message == null)
                Assert.Matches(@"^\d{6} \(Visa\)$", sale.AuthorizationCode);
        }

        [Fact]
        public void ZeroSaleIsApprovedWithoutTheGateway()
        {
            // The request count is taken before the sale, because other tests add to the same log;
            // an unchanged count afterwards shows the zero total never reached the gateway.
            var calls = fixture.Server.Portico.Requests.Count;
            var sale = TestKiosk.Sale(0M, TestKiosk.Visa);

            heartland.ProcessTransaction(sale);

            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, sale.Status);
            Assert.StartsWith("SUCCESS - Zero amount transaction", sale.TransactionResult);
            Assert.Contains(sale, kiosk.Service.Sales);
            Assert.Equal(calls, fixture.Server.Portico.Requests.Count);
        }

        /// <summary>
        /// The order matters: auths must be open before the batch settles them, and the close then
        /// counts what was settled.
        /// </summary>
        [Fact]
        public void AuthsJoinTheBatchAndTheBatchCloses()
        {
            var auth = TestKiosk.Sale(3M, TestKiosk.Visa);
            heartland.CreditAuth(auth);
            // An approved auth stays OPENAUTH, not SUCCESS, until it is batched.
            Assert.Equal(CreditHandlerTransactionStatus.OPENAUTH, auth.Status);
            var declined = TestKiosk.Sale(600M, TestKiosk.Visa);
            heartland.CreditAuth(declined);
            // The declined auth is left out of the batch list below.
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, declined.Status);

            // unknown names an id the server does not hold, and settled is already SUCCESS while
            // sharing auth's id. The batch must fail the first and leave the second's
            // TransactionResult unset.
            var unknown = new TransactionData() { TransactionId = "999999999", Status = CreditHandlerTransactionStatus.OPENAUTH };
            var settled = new TransactionData() { TransactionId = auth.TransactionId, Status = CreditHandlerTransactionStatus.SUCCESS };
            heartland.BatchTransactions(new List<TransactionData>() { auth, unknown, settled });

            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, auth.Status);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, unknown.Status);
            Assert.Null(settled.TransactionResult);

            // BatchClose returns true and saves an EndOfDay record whose transaction count is at
            // least one; the count is not fixed because earlier tests may have added to the batch.
            Assert.True(heartland.BatchClose());
            var endOfDay = kiosk.Service.Saved.Last();
            Assert.Equal((TransactionType.EndOfDay, CreditHandlerTransactionStatus.SUCCESS), (endOfDay.TransactionType, endOfDay.Status));
            Assert.Matches("<TxnCnt>[1-9][0-9]*</TxnCnt>", endOfDay.TransactionResult);

            // An immediate second close still returns true, but the saved response now carries
            // gateway response code 5.
            Assert.True(heartland.BatchClose());
            Assert.Contains("<GatewayRspCode>5</GatewayRspCode>", kiosk.Service.Saved.Last().TransactionResult);
        }

        [Fact]
        public void CardSaleIsReversedByItsGatewayTxnId()
        {
            var sale = TestKiosk.Sale(6M, TestKiosk.Visa);
            heartland.ProcessTransaction(sale);

            // The reversal is a separate TransactionData that points at the sale only through the
            // copied TransactionId.
            var reversal = TestKiosk.Sale(6M, TestKiosk.Visa);
            reversal.TransactionType = TransactionType.Reversal;
            reversal.TransactionId = sale.TransactionId;
            heartland.ProcessTransaction(reversal);

            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, reversal.Status);
            Assert.Contains("Heartland CreditReversal: Transaction - Success", kiosk.Service.Reversals.Last());

            // Reversing the same id a second time ends FAILURE.
            heartland.ProcessTransaction(reversal);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, reversal.Status);
        }

        [Theory]
        [InlineData(TestKiosk.Visa, CreditHandlerTransactionStatus.SUCCESS)]
        [InlineData(TestKiosk.BadCard, CreditHandlerTransactionStatus.FAILURE)]
        public void CreditAccountVerify(string track2, CreditHandlerTransactionStatus status)
        {
            // Verification uses a zero amount, yet its outcome still depends on the card, so
            // unlike a zero sale it is not approved locally.
            var verify = TestKiosk.Sale(0M, track2);

            heartland.CreditAccountVerify(verify);

            Assert.Equal(status, verify.Status);
        }

        [Fact]
        public void Credentials()
        {
            // TestCredentials runs before each TestHeartlandCredentials call. The returned
            // dictionary has one entry: its key is "Pass" on success, or "False" with the error
            // text as the value.
            heartland.TestCredentials();
            Assert.Equal("Pass", heartland.TestHeartlandCredentials().Keys.Single());

            // The password is changed in settings without rebuilding the client, and the next
            // calls pick it up.
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD] = "wrong";
            heartland.TestCredentials();
            Assert.Equal(new KeyValuePair<string, string>("False", "Authentication Error"), heartland.TestHeartlandCredentials().Single());
            var sale = TestKiosk.Sale(2M, TestKiosk.Visa);
            heartland.ProcessTransaction(sale);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, sale.Status);
            Assert.Contains("Authentication Error", sale.TransactionResult);

            // This address has nothing listening on it; the check reports "False" here even
            // without calling TestCredentials first.
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_HEARTLAND_URI] = "https://127.0.0.1:1/portico";
            Assert.Equal("False", heartland.TestHeartlandCredentials().Keys.Single());
        }

        [Fact]
        public void CardTypesAndBarcodes()
        {
            // A blank entry in the prefix list matches no barcode.
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_CASHCARD_PREFIX] = "VE, ";
            var storedValue = TestKiosk.Swipe(";6277220000000001=3012?");
            var credit = TestKiosk.Swipe(TestKiosk.Visa);
            heartland.GetCardDataType(storedValue);
            heartland.GetCardDataType(credit);
            Assert.Equal((CardType.StoredValue, CardType.Credit), (storedValue.CardType, credit.CardType));

            // HasAccountManagement follows the last barcode checked: it is false after a prefixed
            // barcode, true after the 14-digit one, and a 3-digit string is not a barcode payment
            // at all.
            Assert.True(heartland.IsBarcodePayment("VE0001"));
            Assert.False(heartland.HasAccountManagement());
            Assert.True(heartland.IsBarcodePayment("12345678901234"));
            Assert.True(heartland.HasAccountManagement());
            Assert.False(heartland.IsBarcodePayment("123"));
        }
    }
}
