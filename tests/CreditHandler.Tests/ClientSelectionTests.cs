using System.Linq;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Stubs;
using Xunit;

namespace CreditHandler.Tests
{
    public class ClientSelectionTests : IClassFixture<ServerFixture>
    {
        private readonly StandInServer server;
        private readonly TestKiosk kiosk;

        public ClientSelectionTests(ServerFixture fixture)
        {
            server = fixture.Server;
            kiosk = new TestKiosk(server, null);
            // Both stored-value names are set before any client is built, because
            // WrappersPassTheirCallsOn expects each wrapper's StoredValueName to echo one of them.
            kiosk.Devices.Devices.Add(new CastlesTerminal());
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_HEARTLAND_STOREDVALUENAME] = "Heartland Cash";
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_CASHCARD_STOREDVALUENAME] = "VE Cash";
        }

        /// <summary>
        /// A null client removes the setting so that the factory sees it unset; any other value
        /// overwrites it. The client is built only after the setting is in place.
        /// </summary>
        private ICreditHandlerClient Build(string client)
        {
            if (client == null)
                kiosk.Configuration.Settings.TryRemove(SettingNames.CREDITHANDLER_CLIENT, out _);
            else
                kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_CLIENT] = client;
            return kiosk.Build<ICreditHandlerClient>();
        }

        /// <summary>
        /// Every known name maps to its own type, an unset setting falls back to Demo, and an
        /// unknown name such as Bogus yields MockCreditHandlerClient.
        /// </summary>
        [Theory]
        [InlineData("SE3000Device", typeof(Adaria))]
        [InlineData("GenericTerminal", typeof(Swipe))]
        [InlineData("USAT", typeof(USAT))]
        [InlineData("Heartland", typeof(Heartland))]
        [InlineData("CastlesPay", typeof(CastlesPay))]
        [InlineData("OneCard", typeof(OneCard))]
        [InlineData("Demo", typeof(Demo))]
        [InlineData("Nayax", typeof(Nayax))]
        [InlineData("VeCashCard", typeof(VeCashCard))]
        [InlineData("MoreHeartland", typeof(MoreHeartland))]
        [InlineData("OperaHeartland", typeof(OperaHeartland))]
        [InlineData("VolanteHeartland", typeof(VolanteHeartland))]
        [InlineData(null, typeof(Demo))]
        [InlineData("Bogus", typeof(MockCreditHandlerClient))]
        public void FactoryBuildsTheConfiguredClient(string setting, System.Type type)
        {
            Assert.IsType(type, Build(setting));
            // Only Bogus may log exactly one CreditHandler failure naming the bad value; every
            // other case must log none. Filtering on the prefix ignores failures from other parts
            // of the kiosk.
            Assert.Equal(setting == "Bogus" ? new[] { "CreditHandler ConfigFailure - Configuration unrecognized Bogus" } : new string[0], kiosk.Service.Failures.Where(x => x.StartsWith("CreditHandler")));
        }

        /// <summary>
        /// The Heartland-based wrappers report the Heartland stored-value name and Demo reports the
        /// VE Cash one, matching the settings made in the constructor.
        /// </summary>
        [Theory]
        [InlineData("OperaHeartland", "Heartland Cash")]
        [InlineData("VolanteHeartland", "Heartland Cash")]
        [InlineData("OneCard", "Heartland Cash")]
        [InlineData("MoreHeartland", "Heartland Cash")]
        [InlineData("CastlesPay", "Heartland Cash")]
        [InlineData("Demo", "VE Cash")]
        public void WrappersPassTheirCallsOn(string setting, string storedValueName)
        {
            var client = Build(setting);
            var sale = TestKiosk.Sale(4.75M, TestKiosk.Visa);

            client.ProcessTransaction(sale);

            Assert.Equal(storedValueName, client.StoredValueName);
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, sale.Status);
            // The authorization code is six digits followed by the card brand, for example "123456
            // (Visa)".
            Assert.Matches(@"^\d{6} \(Visa\)$", sale.AuthorizationCode);
        }

        [Fact]
        public void DemoPassesStoredValuePurchasesToVeCash()
        {
            var card = server.VeCash.AddCard("VE8001", 10M);
            server.VeCash.AddHolder("demo@mail.test", null, "1", card);
            var demo = Build("Demo");

            Assert.True(demo.IsBarcodePayment("VE8001"));
            var sale = TestKiosk.Sale(4M, barcode: "VE8001");
            demo.ProcessTransaction(sale);

            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 6M), (sale.Status, card.Balance));
        }

        /// <summary>
        /// A null output leaves the mock at its default, which ends in SUCCESS; FAILURE set through
        /// SetTransactionOutputStatus must end in FAILURE.
        /// </summary>
        [Theory]
        [InlineData(null, CreditHandlerTransactionStatus.SUCCESS)]
        [InlineData(CreditHandlerTransactionStatus.FAILURE, CreditHandlerTransactionStatus.FAILURE)]
        public void MockSavesProcessingThenEnds(CreditHandlerTransactionStatus? output, CreditHandlerTransactionStatus status)
        {
            var mock = (MockCreditHandlerClient)Build("Bogus");
            if (output != null)
                mock.SetTransactionOutputStatus(output.Value);
            var transaction = new TransactionData();
            var savedBeforeEnd = false;
            // The handler overwrites the flag on each notification, so only the last change
            // counts. That change must come once the status has left PROCESSING and the
            // transaction is already saved.
            transaction.PropertyChanged += (s, e) => savedBeforeEnd = transaction.Status != CreditHandlerTransactionStatus.PROCESSING && kiosk.Service.Saved.Contains(transaction);

            mock.ProcessTransaction(transaction);

            Assert.Equal(status, transaction.Status);
            Assert.True(savedBeforeEnd);
            // The transaction must be saved exactly once during processing.
            Assert.Single(kiosk.Service.Saved);
        }

        [Fact]
        public void StatusChangesAreNotified()
        {
            // The handler reads Status while the event runs, which shows the new value is already
            // set. The repeated PROCESSING and the Message change must add nothing, which leaves
            // exactly two entries.
            var transaction = new TransactionData();
            var changes = new System.Collections.Generic.List<string>();
            transaction.PropertyChanged += (s, e) => changes.Add(e.PropertyName + ":" + transaction.Status);

            transaction.Status = CreditHandlerTransactionStatus.PROCESSING;
            transaction.Status = CreditHandlerTransactionStatus.PROCESSING;
            transaction.Message = "not notified";
            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

            Assert.Equal(new[] { "Status:PROCESSING", "Status:SUCCESS" }, changes);
        }
    }
}
