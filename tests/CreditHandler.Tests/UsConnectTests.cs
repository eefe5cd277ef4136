/*
 * Runs the Heartland client against the fixture's UsConnect server. Each test seeds accounts or
 * promo codes on that server and builds a TransactionData. It passes the transaction through
 * Heartland.ProcessTransaction, then checks the status and result fields written back along with
 * the server-side balance. The server object comes from a class fixture and keeps its seeded
 * accounts between tests, so each test works on its own barcode. Run covers the common path: an
 * optional track2 swipe is added and classified before processing.
 */
using System.Linq;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Xunit;

namespace CreditHandler.Tests
{
    public class UsConnectTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Shared through the class fixture, so accounts added by one test are still there in the
        /// next.
        /// </summary>
        private readonly Stubs.UsConnectServer usConnect;
        private readonly TestKiosk kiosk;
        private readonly Heartland heartland;

        /// <summary>
        /// xUnit calls this constructor for every test, so kiosk and heartland are fresh each time
        /// while usConnect is not.
        /// </summary>
        public UsConnectTests(ServerFixture fixture)
        {
            usConnect = fixture.Server.UsConnect;
            kiosk = new TestKiosk(fixture.Server, "Heartland");
            heartland = kiosk.Build<Heartland>();
        }

        /// <summary>
        /// When track2 is given, the swipe is added and passed to GetCardDataType before
        /// ProcessTransaction, so the card data is classified first. Returns the same transaction
        /// so tests can read the fields processing filled in.
        /// </summary>
        private TransactionData Run(TransactionType type, string barcode, string track2 = null)
        {
            var transaction = new TransactionData() { TransactionType = type, Barcode = barcode };
            if (track2 != null)
            {
                transaction.CardSwipes.Add(TestKiosk.Swipe(track2));
                heartland.GetCardDataType(transaction.CardSwipes[0]);
            }
            heartland.ProcessTransaction(transaction);
            return transaction;
        }

        /// <summary>
        /// The four cases are a plain barcode, a swipe with no barcode whose account is read from
        /// track2, a barcode that was never seeded (the account is added under "unknown", so lookup
        /// fails), and an 18-digit barcode that the server holds as "quadbb~" plus its first 15
        /// digits.
        /// </summary>
        [Theory]
        [InlineData("10000000000001", null, "10000000000001", CreditHandlerTransactionStatus.SUCCESS)]
        [InlineData(null, ";6277220000000001=3012?", "6277220000000001", CreditHandlerTransactionStatus.SUCCESS)]
        [InlineData("10000000000002", null, "unknown", CreditHandlerTransactionStatus.FAILURE)]
        [InlineData("585710987654321098", null, "quadbb~585710987654321", CreditHandlerTransactionStatus.SUCCESS)]
        public void AccountDetails(string barcode, string track2, string account, CreditHandlerTransactionStatus status)
        {
            usConnect.AddAccount(12.50M, account);

            var transaction = Run(TransactionType.Account, barcode, track2);

            Assert.Equal(status, transaction.Status);
            if (status == CreditHandlerTransactionStatus.SUCCESS)
            {
                // The returned AccountId is the seeded account with an "A" in front, e.g.
                // "A10000000000001", and the attribute keys must come back in exactly this order.
                Assert.Equal(("A" + account, 12.50M), (transaction.StoredValueInfo.AccountId, transaction.StoredValueInfo.Balance));
                Assert.Equal(new[] { "Active", "Points_Balance", "Current_Balance" }, transaction.StoredValueInfo.Attributes.Keys);
            }
        }

        [Fact]
        public void WrongTokenIsRefused()
        {
            usConnect.AddAccount(1M, "10000000000003");
            // The token is changed after heartland was built, yet the call fails with 401, so the
            // client reads this setting when it sends the request.
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTTOKEN] = "wrong";

            var transaction = Run(TransactionType.Account, "10000000000003");

            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, transaction.Status);
            Assert.Contains("(401 Unauthorized)", transaction.TransactionResult);
        }

        /// <summary>
        /// Every sale is 4.75: a balance of 10 drops to 5.25, and a balance of 1 is refused as
        /// insufficient and stays at 1.
        /// </summary>
        [Theory]
        [InlineData("10000000000004", "10000000000004", 10, CreditHandlerTransactionStatus.SUCCESS, 5.25)]
        [InlineData("10000000000005", "10000000000005", 1, CreditHandlerTransactionStatus.FAILURE, 1)]
        [InlineData("585710123456789012", "quadbb~585710123456789", 10, CreditHandlerTransactionStatus.SUCCESS, 5.25)]
        public void Purchase(string barcode, string account, decimal balance, CreditHandlerTransactionStatus status, decimal balanceAfter)
        {
            var stored = usConnect.AddAccount(balance, account);
            var sale = TestKiosk.Sale(4.75M, barcode: barcode);

            heartland.ProcessTransaction(sale);

            Assert.Equal(status, sale.Status);
            Assert.Equal(balanceAfter, stored.Balance);
            Assert.Equal(status == CreditHandlerTransactionStatus.FAILURE, sale.InsufficientFunds);
            Assert.Equal(status == CreditHandlerTransactionStatus.SUCCESS, kiosk.Service.Sales.Contains(sale));
            // The logged request shows a mask in place of the barcode, and the raw barcode never
            // appears in it.
            Assert.Contains("**** BARCODE ****", sale.TransactionRequest);
            Assert.DoesNotContain(barcode, sale.TransactionRequest);
            if (status == CreditHandlerTransactionStatus.SUCCESS)
                Assert.Equal(balanceAfter, sale.StoredValueInfo.Balance);
        }

        /// <summary>
        /// Each load starts from a balance of 1. A cash or Visa load of 5 gives 6. A declined card
        /// or a zero amount leaves the balance at 1 and records no reload.
        /// </summary>
        [Theory]
        [InlineData("20000000000001", TransactionMethod.CashLoad, null, 5, CreditHandlerTransactionStatus.SUCCESS, 6)]
        [InlineData("20000000000002", TransactionMethod.CreditSale, TestKiosk.Visa, 5, CreditHandlerTransactionStatus.SUCCESS, 6)]
        [InlineData("20000000000003", TransactionMethod.CreditSale, TestKiosk.BadCard, 5, CreditHandlerTransactionStatus.FAILURE, 1)]
        [InlineData("20000000000004", TransactionMethod.CashLoad, null, 0, CreditHandlerTransactionStatus.FAILURE, 1)]
        public void Load(string card, TransactionMethod method, string track2, decimal amount, CreditHandlerTransactionStatus status, decimal balanceAfter)
        {
            var account = usConnect.AddAccount(1M, card);
            var load = new TransactionData() { TransactionType = TransactionType.Load, TransactionMethod = method, Barcode = card, ReloadAmount = amount };
            if (track2 != null)
                load.CardSwipes.Add(TestKiosk.Swipe(track2));

            heartland.ProcessTransaction(load);

            Assert.Equal(status, load.Status);
            Assert.Equal(balanceAfter, account.Balance);
            Assert.Equal(status == CreditHandlerTransactionStatus.SUCCESS, kiosk.Service.Reloads.Contains(load));
            // A swiped load carries its own card sale in ReloadTransaction, and that sale's status
            // matches the load's status.
            if (track2 != null)
                Assert.Equal(status, load.ReloadTransaction.Status);
            // When the card sale is declined, the load's result names the dependent CreditSale as
            // the cause.
            if (track2 == TestKiosk.BadCard)
                Assert.Contains("Dependent CreditSale", load.TransactionResult);
        }

        /// <summary>
        /// FREE2 adds 2 once, so the balance goes from 1 to 3. A second use and an unknown code
        /// both fail. A null code is never sent: status stays SUBMITTED, with no result and no
        /// balance change.
        /// </summary>
        [Fact]
        public void PromoCodes()
        {
            var account = usConnect.AddAccount(1M, "10000000000006");
            usConnect.AddPromoCode("FREE2", 2M);
            TransactionData Redeem(string code)
            {
                var promo = new TransactionData() { TransactionType = TransactionType.Promo, Barcode = "10000000000006", PromoCode = code };
                heartland.ProcessTransaction(promo);
                return promo;
            }

            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, Redeem("FREE2").Status);
            Assert.Equal(3M, account.Balance);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Redeem("FREE2").Status);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Redeem("NOSUCH").Status);
            var none = Redeem(null);
            Assert.Equal(CreditHandlerTransactionStatus.SUBMITTED, none.Status);
            Assert.Null(none.TransactionResult);
            Assert.Equal(3M, account.Balance);
        }

        /// <summary>
        /// The 4 charged by the sale is returned on the first reversal, restoring 10.
        /// </summary>
        [Fact]
        public void PurchaseIsReversedOnce()
        {
            var account = usConnect.AddAccount(10M, "10000000000007");
            var sale = TestKiosk.Sale(4M, barcode: "10000000000007");
            heartland.ProcessTransaction(sale);

            var reversal = new TransactionData() { TransactionType = TransactionType.Reversal, Barcode = "10000000000007", TransactionId = sale.TransactionId };
            heartland.ProcessTransaction(reversal);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 10M), (reversal.Status, account.Balance));

            // The same sale id is set again, so the second reversal targets the same sale; its
            // failure and the unchanged 10 show a repeat reversal is refused.
            reversal.TransactionId = sale.TransactionId;
            heartland.ProcessTransaction(reversal);
            Assert.Equal((CreditHandlerTransactionStatus.FAILURE, 10M), (reversal.Status, account.Balance));
        }

        /// <summary>
        /// Register without StoredValueInfo is left SUBMITTED. Once an AccountInfo is attached, it
        /// succeeds with the barcode as token, and the same transaction can then be unregistered.
        /// </summary>
        [Fact]
        public void TokensNeedAccountDetails()
        {
            var register = Run(TransactionType.Register, "10000000000008");
            Assert.Equal(CreditHandlerTransactionStatus.SUBMITTED, register.Status);

            register.StoredValueInfo = new DataModel.AccountInfo();
            heartland.ProcessTransaction(register);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "10000000000008"), (register.Status, register.Token));

            register.TransactionType = TransactionType.Unregister;
            heartland.ProcessTransaction(register);
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, register.Status);
        }

        /// <summary>
        /// A NetworkCheck through ProcessTransaction records the server's 404 response.
        /// StoredValueAccountDetailsNetwork returns a dictionary with a single key, "Pass" when the
        /// server answers.
        /// </summary>
        [Fact]
        public void NetworkCheck()
        {
            var check = Run(TransactionType.NetworkCheck, "10000000000009");
            Assert.StartsWith("(404 Not Found)", check.TransactionResult);
            Assert.Equal("Pass", heartland.StoredValueAccountDetailsNetwork(new TransactionData() { Barcode = "1" }).Keys.Single());

            // With port 1 on the loopback address, the connection is refused, so the only key
            // becomes "False" and its value holds the error text.
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTURI] = "https://127.0.0.1:1/";
            var down = heartland.StoredValueAccountDetailsNetwork(new TransactionData() { Barcode = "1" });
            Assert.Equal("False", down.Keys.Single());
            Assert.Contains("refused", down["False"]);
        }
    }
}
