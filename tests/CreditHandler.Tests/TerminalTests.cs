/*
 * Exercises the clients the factory builds for several terminal client settings, all talking to
 * one terminal object added to the kiosk's device list. Build sets the client name, builds the
 * client, and then waits for the terminal to count one completed command, which is the
 * serial-number read that happens during construction. After that, tests set the terminal's
 * outcome or line noise. They then check the sale's status and result text, the timeout settings,
 * and what the service recorded as a sale, a save or a failure.
 */
using System.Linq;
using System.Threading;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Stubs;
using Xunit;

namespace CreditHandler.Tests
{
    public class TerminalTests : IClassFixture<ServerFixture>
    {
        private readonly TestKiosk kiosk;
        /// <summary>
        /// There is one terminal per test instance, and it is added to the devices before any build
        /// so the factory finds it.
        /// </summary>
        private readonly CastlesTerminal terminal = new CastlesTerminal();

        public TerminalTests(ServerFixture fixture)
        {
            kiosk = new TestKiosk(fixture.Server, "SE3000Device");
            kiosk.Devices.Devices.Add(terminal);
        }

        private ICreditHandlerClient Build(string client = "SE3000Device")
        {
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_CLIENT] = client;
            var built = kiosk.Build<ICreditHandlerClient>();
            // SpinUntil gives up after 10000 ms and returns false, which fails the test if
            // construction's command never completes.
            Assert.True(SpinWait.SpinUntil(() => terminal.Completed == 1, 10000));
            return built;
        }

        /// <summary>
        /// One failure is recorded for each timeout that has to be raised. A transaction timeout
        /// under 120 becomes 120, and a low or missing session timeout ends at 120 (for example, 30
        /// becomes 120). Values already high enough, such as 150 and 300, are kept and record no
        /// failure.
        /// </summary>
        [Theory]
        [InlineData(null, null, 2, "120", "120")]
        [InlineData("60", "200", 1, "120", "200")]
        [InlineData("120", "30", 1, "120", "120")]
        [InlineData("150", "300", 0, "150", "300")]
        public void ConstructionReadsTheSerialAndRaisesTimeouts(string transactionTimeout, string sessionTimeout, int failures, string transactionAfter, string sessionAfter)
        {
            if (transactionTimeout != null)
                kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_TRANSACTIONTIMEOUTSECONDS] = transactionTimeout;
            if (sessionTimeout != null)
                kiosk.Configuration.Settings[SettingNames.SESSIONTIMEOUT] = sessionTimeout;

            Build();

            Assert.Equal("1234567890", terminal.SerialNumber);
            Assert.Equal(failures, kiosk.Service.Failures.Count);
            Assert.Equal(transactionAfter, kiosk.Configuration.GetValue(SettingNames.CREDITHANDLER_TRANSACTIONTIMEOUTSECONDS));
            Assert.Equal(sessionAfter, kiosk.Configuration.GetValue(SettingNames.SESSIONTIMEOUT));
        }

        [Fact]
        public void SilentTerminalStillRaisesTimeouts()
        {
            // With the terminal silent, the construction command still counts as completed, but no
            // serial is stored and both timeouts are still raised.
            terminal.Outcome = TerminalOutcome.Silent;

            Build();

            Assert.Null(terminal.SerialNumber);
            Assert.Equal(2, kiosk.Service.Failures.Count);
        }

        [Theory]
        [InlineData("SE3000Device")]
        [InlineData("GenericTerminal")]
        [InlineData("Nayax")]
        public void CardSale(string client)
        {
            // The items become 1.50 and 3.25 × 2, which makes 3 units. The terminal receives
            // GrandTotal in cents, 856, together with that unit count.
            var sale = TestKiosk.Sale(4.75M);
            sale.Sale.SaleItems[1].Quantity = 2;
            sale.Sale.GrandTotal = 8.56M;

            Build(client).ProcessTransaction(sale);

            Assert.Equal((856L, 3), terminal.Sales.Single());
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, sale.Status);
            // The amount is formatted as currency in the current culture, so this expected text
            // follows the test machine's culture.
            Assert.Equal($"SUCCESS {8.56M:c} CARD TYPE:VISA STAN:000001 CARD(LAST4):1111", sale.TransactionResult);
            Assert.Contains(sale, kiosk.Service.Sales);
            Assert.True(sale.Duration >= 0);
        }

        /// <summary>
        /// A noisy line turns an approving terminal into ERROR. Every row fails, is saved, and is
        /// never recorded as a sale.
        /// </summary>
        [Theory]
        [InlineData(TerminalOutcome.Decline, false, "FAILURE DECLINED")]
        [InlineData(TerminalOutcome.CustomerCancel, false, "FAILURE CANCELLED")]
        [InlineData(TerminalOutcome.TerminalTimeout, false, "FAILURE TIMEOUT")]
        [InlineData(TerminalOutcome.Approve, true, "FAILURE ERROR")]
        public void CardSaleFailures(TerminalOutcome outcome, bool lineNoise, string result)
        {
            var client = Build();
            terminal.Outcome = outcome;
            terminal.LineNoise = lineNoise;
            var sale = TestKiosk.Sale(4.75M);

            client.ProcessTransaction(sale);

            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, sale.Status);
            Assert.StartsWith(result, sale.TransactionResult);
            Assert.Empty(kiosk.Service.Sales);
            Assert.Contains(sale, kiosk.Service.Saved);
        }

        [Fact]
        public void ZeroSalesAndOtherTypesStayLocal()
        {
            var client = Build();
            var zero = TestKiosk.Sale(0M);
            // A zero sale succeeds without the terminal, and the Account type fails locally;
            // neither reaches the terminal's sale list.
            client.ProcessTransaction(zero);
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, zero.Status);
            Assert.Contains(zero, kiosk.Service.Sales);

            var account = new TransactionData() { TransactionType = TransactionType.Account };
            client.ProcessTransaction(account);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, account.Status);
            Assert.Contains(account, kiosk.Service.Saved);
            Assert.Empty(terminal.Sales);
        }
    }
}
