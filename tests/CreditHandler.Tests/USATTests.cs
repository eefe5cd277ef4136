/*
 * Exercises three kinds of client against the fixture's server. The USAT client handles sales and
 * account lookups, the VeCashCard client handles balance checks for cards found through
 * EPortConnect, and USATCardManagerClient handles registration. Prepaid cards are seeded on the
 * server's EPortConnect records before the calls, and the returned record is read back afterwards
 * to see the server-side balance. Registration returns before it finishes, so the Register helper
 * waits on the manager's DeviceAlert event for the outcome.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataModel;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Stubs;
using Xunit;

namespace CreditHandler.Tests
{
    public class USATTests : IClassFixture<ServerFixture>
    {
        private readonly StandInServer server;
        private readonly TestKiosk kiosk;

        public USATTests(ServerFixture fixture)
        {
            server = fixture.Server;
            kiosk = new TestKiosk(server, "USAT");
        }

        /// <summary>
        /// The prepaid card holds 2500 cents. A 10.05 sale succeeds and a 30 sale exceeds the
        /// balance and fails. A zero total succeeds even with BadCard.
        /// </summary>
        [Theory]
        [InlineData(TestKiosk.Visa, 4.75, CreditHandlerTransactionStatus.SUCCESS)]
        [InlineData(TestKiosk.BadCard, 4.75, CreditHandlerTransactionStatus.FAILURE)]
        [InlineData(TestKiosk.Visa, 900, CreditHandlerTransactionStatus.FAILURE)]
        [InlineData(TestKiosk.BadCard, 0, CreditHandlerTransactionStatus.SUCCESS)]
        [InlineData(";6396000000000011=3012?", 10.05, CreditHandlerTransactionStatus.SUCCESS)]
        [InlineData(";6396000000000011=3012?", 30, CreditHandlerTransactionStatus.FAILURE)]
        public void CardSale(string track2, decimal total, CreditHandlerTransactionStatus status)
        {
            var prepaid = server.EPortConnect.AddPrepaidCard("6396000000000011", 2500, new Dictionary<string, string>());
            var sale = TestKiosk.Sale(total, track2);

            kiosk.Build<USAT>().ProcessTransaction(sale);

            Assert.Equal(status, sale.Status);
            Assert.Equal(status == CreditHandlerTransactionStatus.SUCCESS, kiosk.Service.Sales.Contains(sale));
            if (total > 0)
            {
                // Only nonzero totals are checked for the server response, and the request must
                // never carry the plain card number.
                Assert.Contains("<EC2AuthResponse", sale.TransactionResult);
                Assert.DoesNotContain("4111111111111", sale.TransactionRequest);
            }
            if (status == CreditHandlerTransactionStatus.SUCCESS && total > 0)
                Assert.Matches(@"^\d{6}$", sale.AuthorizationCode);
            if (status == CreditHandlerTransactionStatus.FAILURE)
                Assert.NotEmpty(sale.Message);
            // A successful prepaid sale lowers the balance by the total in cents: 2500 - 1005 =
            // 1495. Every other row leaves 2500.
            Assert.Equal(track2.Contains("6396") && status == CreditHandlerTransactionStatus.SUCCESS ? 2500 - (long)(total * 100) : 2500, prepaid.Balance);
        }

        [Fact]
        public void PrepaidCardAccount()
        {
            server.EPortConnect.AddPrepaidCard("6396000000000001", 1234, new Dictionary<string, string>() { { "tier", "gold" } });
            var client = kiosk.Build<USAT>();
            TransactionData Account(string card)
            {
                var account = new TransactionData() { TransactionType = TransactionType.Account, Barcode = card };
                client.ProcessTransaction(account);
                return account;
            }

            var known = Account("6396000000000001");
            // A balance of 1234 cents shows as 12.34, and the seeded attributes come back in
            // StoredValueInfo.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 12.34M, "gold"), (known.Status, known.StoredValueInfo.Balance, known.StoredValueInfo.Attributes["tier"]));
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Account("6396000000000002").Status);

            // A password changed after the build is picked up by the next account call, which then
            // fails.
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_USAT_PASSWORD] = "wrong";
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Account("6396000000000001").Status);
        }

        [Theory]
        [InlineData("6396210000000001", true)]
        [InlineData("6396210000000002", false)]
        public void VeCashCardChecksUnregisteredUsatCards(string card, bool checkBalance)
        {
            server.EPortConnect.AddPrepaidCard(card, 500, new Dictionary<string, string>());
            var veCashKiosk = new TestKiosk(server, "VeCashCard");
            // This setting decides whether an unregistered card found on the server is answered
            // with its balance (500 cents becomes 5) or failed with a REGISTER type.
            veCashKiosk.Configuration.Settings[SettingNames.CHECK_BALANCE_USAT] = checkBalance.ToString();
            var client = veCashKiosk.Build<VeCashCard>();
            var swipe = new CardData() { Track2 = ";" + card + "=3012", Track2Masked = ";" + card.Substring(0, 6) + "******" + card.Substring(12) + "=3012?" };
            var account = new TransactionData() { TransactionType = TransactionType.Account, CardSwipes = new List<CardData>() { swipe } };

            // The kiosk has the swipe classified before it submits the transaction.
            client.GetCardDataType(swipe);
            client.ProcessTransaction(account);

            // Processing copies the swiped card number into Barcode.
            Assert.Equal(card, account.Barcode);
            if (checkBalance)
                Assert.Equal(("IsUsatCardNotRegistered", CreditHandlerTransactionStatus.SUCCESS, 5M), (account.Message, account.Status, account.StoredValueInfo.Balance));
            else
                Assert.Equal((CreditHandlerTransactionStatus.FAILURE, StoredValueTransactionType.REGISTER), (account.Status, account.StoredValueInfo.StoredValueTransactionType));
        }

        /// <summary>
        /// Builds a manager from the chosen kiosk's configuration and hooks DeviceAlert before
        /// registering, so an early alert is not missed. It returns the transaction and the first
        /// alert text, or null if none arrived in time.
        /// </summary>
        private (TransactionData Reg, string Alert) Register(string card, string email, string password, TestKiosk registrationKiosk = null)
        {
            var manager = new USATCardManagerClient((registrationKiosk ?? kiosk).Configuration);
            var alert = new TaskCompletionSource<string>();
            manager.DeviceAlert += (s, e) => alert.TrySetResult(e.Alert);
            var reg = new TransactionData() { CardRegistration = new CardRegistration() { CardNumber = card, EmailAddress = email, Password = password, CardSecurityCode = "123" } };

            manager.RegisterNewCard(reg);

            // The call returns at once; a disabled registration raises no alert.
            alert.Task.Wait(registrationKiosk?.Configuration.GetValue(SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONSENABLED, true) == false ? 500 : 10000);
            // Result is read only once the task has completed, so this line never blocks.
            return (reg, alert.Task.IsCompleted ? alert.Task.Result : null);
        }

        [Fact]
        public void CardRegistration()
        {
            var (created, alert) = Register("6396210000001001", "ann@mail.test", "pw");
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "NewCardRegistrationSuccess"), (created.Status, alert));
            Assert.StartsWith("Thank you for registering.", created.Message);

            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, Register("6396210000001002", "ann@mail.test", "pw").Reg.Status);
            // A second card with the same email joins the same account, and the server lists both
            // in registration order.
            Assert.Equal(new[] { "6396210000001001", "6396210000001002" }, server.CardManagement.Find("ann@mail.test").Cards);

            // A two-digit card number still produces an alert.
            Assert.NotNull(Register("12", "eve@mail.test", "pw").Alert);

            var (taken, takenAlert) = Register("6396210000001001", "bob@mail.test", "pw");
            // Re-registering a taken card under another email fails with a message and a failure
            // alert.
            Assert.Equal((CreditHandlerTransactionStatus.FAILURE, "Card is already registered", "NewCardRegistrationFailed"), (taken.Status, taken.Message, takenAlert));

            var disabledKiosk = new TestKiosk(server, "USAT");
            disabledKiosk.Configuration.Settings[SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONSENABLED] = "false";
            var disabled = Register("6396210000001003", "cy@mail.test", "pw", disabledKiosk).Reg;
            // With registration disabled, the status ends SUBMITTED, the message stays null, and
            // nothing reaches the server.
            Assert.Equal((CreditHandlerTransactionStatus.SUBMITTED, null), (disabled.Status, disabled.Message));
            Assert.Null(server.CardManagement.Find("cy@mail.test"));

            var noUriKiosk = new TestKiosk(server, "USAT");
            noUriKiosk.Configuration.Settings[SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONURI] = "";
            var noUri = Register("6396210000001004", "dee@mail.test", "pw", noUriKiosk).Reg;
            // An empty registration URI fails with a generic error message.
            Assert.Equal((CreditHandlerTransactionStatus.FAILURE, "There was an error processing this request"), (noUri.Status, noUri.Message));
        }
    }
}
