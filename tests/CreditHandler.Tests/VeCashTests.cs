/*
 * Runs the VeCashCard client against the fixture's VeCash server, and also checks that a Heartland
 * client handles barcodes with the "VE" prefix. The constructor sets required fields under
 * "KIOSK1" on the shared server before building the client, and the first test checks the
 * configuration value written at that point. Registered seeds a card together with a holder whose
 * email is built from the token. Run passes a transaction to a client and returns it, so nested
 * calls process the same transaction twice; sale and reload tests use this to show a retry moves
 * no money a second time.
 */
using System.Linq;
using DataModel;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.CreditHandler.VeCash;
using Stubs;
using Xunit;

namespace CreditHandler.Tests
{
    public class VeCashTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Server state (cards, holders, terms) lives in the class fixture and persists across
        /// tests, so each test uses its own tokens and emails.
        /// </summary>
        private readonly StandInServer server;
        private readonly VeCashServer veCash;
        private readonly TestKiosk kiosk;
        private readonly VeCashCard client;

        public VeCashTests(ServerFixture fixture)
        {
            server = fixture.Server;
            veCash = server.VeCash;
            // Must happen before Build below, because RequiredFieldsAreReadAtConstruction checks
            // the configuration without running any transaction.
            veCash.RequiredFields["KIOSK1"] = new VeCashCardRequiredFields() { FirstName = true, LastName = true, PhoneNumber = true };
            kiosk = new TestKiosk(server, "VeCashCard");
            client = kiosk.Build<VeCashCard>();
        }

        private VeCashServer.Card Registered(string token, decimal balance, string pin = "1234")
        {
            var card = veCash.AddCard(token, balance);
            veCash.AddHolder(token + "@mail.test", null, pin, card);
            return card;
        }

        /// <summary>
        /// Falls back to the kiosk's default client when no runner is given. Returning the
        /// transaction lets Run(Run(x)) process one transaction twice.
        /// </summary>
        private TransactionData Run(TransactionData transaction, ICreditHandlerClient runner = null)
        {
            (runner ?? client).ProcessTransaction(transaction);
            return transaction;
        }

        [Fact]
        public void RequiredFieldsAreReadAtConstruction()
        {
            // No call has been made since the constructor, so this value must have been stored
            // while the client was being built.
            Assert.Equal("True,True,False,True", kiosk.Configuration.GetValue(SettingNames.STOREDVALUE_REQUIRED_FIELDS));
        }

        /// <summary>
        /// With prefix list "VE,", "ve1001" matches only when case sensitivity is off, and "XX1001"
        /// never matches. "6396210000000001" counts as a payment even though it lacks the prefix.
        /// HasAccountManagement returns the same answer as IsBarcodePayment in every case.
        /// </summary>
        [Theory]
        [InlineData(false, "VE1001", true)]
        [InlineData(false, "ve1001", true)]
        [InlineData(true, "ve1001", false)]
        [InlineData(true, "6396210000000001", true)]
        [InlineData(false, "XX1001", false)]
        public void BarcodePayments(bool caseSensitive, string barcode, bool isPayment)
        {
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_CASHCARD_CASESENSITIVE] = caseSensitive.ToString();
            // A blank entry in the prefix list matches no barcode.
            kiosk.Configuration.Settings[SettingNames.CREDITHANDLER_CASHCARD_PREFIX] = "VE,";

            Assert.Equal(isPayment, client.IsBarcodePayment(barcode));
            Assert.Equal(isPayment, client.HasAccountManagement());
        }

        [Fact]
        public void AccountDetails()
        {
            // A registered card returns its balance, the holder email with isEmailChecked set, and
            // the scanned barcode.
            Registered("VE2001", 8M);
            var found = Run(new TransactionData() { TransactionType = TransactionType.Account, Barcode = "VE2001" });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, found.Status);
            Assert.Equal((8M, "VE2001@mail.test", true, "VE2001"), (found.StoredValueInfo.Balance, found.StoredValueInfo.Email, found.StoredValueInfo.isEmailChecked, found.StoredValueInfo.Barcode));

            var unknown = Run(new TransactionData() { TransactionType = TransactionType.Account, Barcode = "VE2002" });
            // An unknown card fails, and its StoredValueTransactionType is set to REGISTER.
            Assert.Equal((CreditHandlerTransactionStatus.FAILURE, StoredValueTransactionType.REGISTER), (unknown.Status, unknown.StoredValueInfo.StoredValueTransactionType));

            // A new client is built after the web token is changed; its lookup of the same card
            // fails and sets is400Error.
            kiosk.Configuration.Settings[SettingNames.STOREDVALUECARD_WEBTOKEN] = "wrong";
            var refused = kiosk.Build<VeCashCard>();
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Run(new TransactionData() { TransactionType = TransactionType.Account, Barcode = "VE2001" }, refused).Status);
            Assert.True(refused.is400Error);
        }

        /// <summary>
        /// balanceAfter is a double because attribute arguments cannot be decimal; it is cast to
        /// decimal? for the comparison, and it stays null when no card exists. Each sale is 4.75:
        /// 10 becomes 5.25, 1 is refused as insufficient, and an unknown token is flagged as not
        /// registered.
        /// </summary>
        [Theory]
        [InlineData("VE3001", 10, true, CreditHandlerTransactionStatus.SUCCESS, 5.25, null)]
        [InlineData("VE3002", 1, true, CreditHandlerTransactionStatus.FAILURE, 1.0, nameof(TransactionData.InsufficientFunds))]
        [InlineData("VE3003", 1, false, CreditHandlerTransactionStatus.FAILURE, null, nameof(TransactionData.IsNotRegistered))]
        public void Purchase(string token, decimal balance, bool known, CreditHandlerTransactionStatus status, double? balanceAfter, string flag)
        {
            var card = known ? Registered(token, balance) : null;

            // The kiosk retries the sale, and the retry moves no money again.
            var sale = Run(Run(TestKiosk.Sale(4.75M, barcode: token)));

            Assert.Equal(status, sale.Status);
            // card is null for the unregistered case, so both sides are null there.
            Assert.Equal((decimal?)balanceAfter, card?.Balance);
            Assert.Equal(flag == nameof(TransactionData.InsufficientFunds), sale.InsufficientFunds);
            Assert.Equal(flag == nameof(TransactionData.IsNotRegistered), sale.IsNotRegistered);
            Assert.Equal(status == CreditHandlerTransactionStatus.SUCCESS, kiosk.Service.Sales.Contains(sale));
            // Only a successful sale gets the post-charge balance and holder email copied back
            // into StoredValueInfo.
            if (flag == null)
                Assert.Equal((5.25M, token + "@mail.test"), (sale.StoredValueInfo.Balance, sale.StoredValueInfo.Email));
        }

        [Fact]
        public void PurchaseNeedsTheTermsOfService()
        {
            // Terms id 7 is registered under the name that the second kiosk is given below, so
            // only that kiosk's client has to accept it.
            veCash.Terms["KIOSK-TOS"] = 7;
            var card = Registered("VE3004", 10M);
            var tosKiosk = new TestKiosk(server, "VeCashCard");
            tosKiosk.Configuration.Settings[SettingNames.NAME] = "KIOSK-TOS";
            var tosClient = tosKiosk.Build<VeCashCard>();

            var sale = Run(TestKiosk.Sale(4M, barcode: "VE3004"), tosClient);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, sale.Status);
            // The sale is refused until the terms are accepted, and the pending terms come back on
            // the transaction.
            Assert.True(sale.IsToSRequired);
            Assert.Equal(7, sale.StoredValueInfo.TermsDTO.Single().id);

            // Approving the terms completes the same sale: 10 - 4 leaves 6.
            tosClient.ApprovedTermsOfService(sale);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 6M), (sale.Status, card.Balance));
        }

        [Theory]
        [InlineData("VE4001", TransactionMethod.CashLoad, null, 5, CreditHandlerTransactionStatus.SUCCESS, 6)]
        [InlineData("VE4002", TransactionMethod.CreditSale, TestKiosk.Visa, 5, CreditHandlerTransactionStatus.SUCCESS, 6)]
        [InlineData("VE4003", TransactionMethod.CashLoad, null, 0, CreditHandlerTransactionStatus.FAILURE, 1)]
        public void Reload(string token, TransactionMethod method, string track2, decimal amount, CreditHandlerTransactionStatus status, decimal balanceAfter)
        {
            var card = Registered(token, 1M);
            // StoredValueInfo carries the token as Barcode, in addition to the transaction's
            // Barcode.
            var load = new TransactionData() { TransactionType = TransactionType.Load, TransactionMethod = method, Barcode = token, ReloadAmount = amount, StoredValueInfo = new AccountInfo() { Barcode = token } };
            if (track2 != null)
                load.CardSwipes.Add(TestKiosk.Swipe(track2));

            // The load is processed twice, yet a load of 5 on a balance of 1 still ends at 6, so
            // the retry does not reload again.
            Run(Run(load));

            Assert.Equal((status, balanceAfter), (load.Status, card.Balance));
            Assert.Equal(status == CreditHandlerTransactionStatus.SUCCESS, kiosk.Service.Reloads.Contains(load));
            if (track2 != null)
                Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, load.ReloadTransaction.Status);
        }

        [Fact]
        public void HolderAccounts()
        {
            // Creating the account makes a holder on the server. The holder's id and its first
            // account's id are written back into StoredValueInfo.
            var create = new TransactionData() { Barcode = "VE5001", StoredValueInfo = new AccountInfo() { FirstName = "Ann", Email = "ann@mail.test", PinNumber = "4321" } };
            client.StoredValueVECardCreateAccount(create);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, StoredValueTransactionType.REGISTER), (create.Status, create.StoredValueInfo.StoredValueTransactionType));
            var holder = veCash.Find("ann@mail.test");
            Assert.Equal((holder.Id, holder.Accounts[0].Id), (create.StoredValueInfo.AccountHolderId, create.StoredValueInfo.AccountId));

            // A second create with the same email fails as EXISTINGACCOUNT, and the server's
            // message is exposed through ResultMessage.
            var again = new TransactionData() { Barcode = "VE5002", StoredValueInfo = new AccountInfo() { Email = "ann@mail.test", PinNumber = "1" } };
            client.StoredValueVECardCreateAccount(again);
            Assert.Equal((CreditHandlerTransactionStatus.FAILURE, StoredValueTransactionType.EXISTINGACCOUNT), (again.Status, again.StoredValueInfo.StoredValueTransactionType));
            Assert.Equal("Email address already in use", client.ResultMessage);

            // Updating with the holder's PIN writes the new last name and phone number to the
            // server-side holder.
            create.StoredValueInfo.LastName = "Lee";
            create.StoredValueInfo.PhoneNumber = "5550100";
            create.StoredValueInfo.PinNumber = "4321";
            client.StoredValueVECardUpdateInfo(create);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "Lee", "5550100"), (create.Status, holder.LastName, holder.PhoneNumber));

            // Searches by the holder's phone number with the given PIN. When adding is true, the
            // email is supplied, isAddingNewCard is set on the client, and the scanned barcode
            // becomes a new account on the holder.
            TransactionData Lookup(string pin, bool adding = false, string scanned = null)
            {
                var lookup = new TransactionData() { Barcode = scanned, StoredValueInfo = new AccountInfo() { SearchEntry = "5550100", Email = adding ? "ann@mail.test" : null, PinNumber = pin } };
                client.isAddingNewCard = adding;
                client.StoredValueSearchAccount(lookup);
                return lookup;
            }
            var search = Lookup("4321");
            // The search returns the holder's first card, VE5001, as the barcode, and marks the
            // transaction as Manual.
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "VE5001", TransactionMethod.Manual), (search.Status, search.Barcode, search.TransactionMethod));
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, Lookup("0000").Status);
            // A wrong PIN makes the search fail, with the server's status code left in
            // ResultMessage.
            Assert.Equal("403", client.ResultMessage);
            // Adding VE5003 appends a second account after VE5001, and its id is returned with
            // isNewCardAddedToAccount set.
            var added = Lookup("4321", true, "VE5003");
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "VE5003", holder.Accounts[1].Id), (added.Status, added.StoredValueInfo.Barcode, added.StoredValueInfo.AccountId));
            Assert.True(client.isNewCardAddedToAccount);
            Assert.Equal(new[] { "VE5001", "VE5003" }, holder.Accounts.Select(x => x.Token));

            // Account details are checked by holder id and PIN: the correct PIN succeeds as
            // Manual, and a wrong one fails.
            var pin = new TransactionData() { StoredValueInfo = new AccountInfo() { AccountHolderId = holder.Id, PinNumber = "4321" } };
            client.StoredValueVECardAccountInfoDetails(pin);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, TransactionMethod.Manual), (pin.Status, pin.TransactionMethod));
            pin.StoredValueInfo.PinNumber = "0000";
            client.StoredValueVECardAccountInfoDetails(pin);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, pin.Status);

            var recover = new TransactionData() { StoredValueInfo = new AccountInfo() { SearchEntry = "ann@mail.test" } };
            // PIN recovery succeeds for a known holder email and fails for an unknown one.
            client.StoredValuePinRecover(recover);
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, recover.Status);
            recover.StoredValueInfo.SearchEntry = "nobody@mail.test";
            client.StoredValuePinRecover(recover);
            Assert.Equal(CreditHandlerTransactionStatus.FAILURE, recover.Status);
        }

        [Fact]
        public void UsatSwipePurchase()
        {
            var card = Registered("6396210000000777", 10M);
            // The second argument to Sale is a swipe carrying the registered card's number, which
            // is charged like a barcode: 10 - 4 = 6.
            var sale = Run(TestKiosk.Sale(4M, ";6396210000000777=3012?"));
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 6M), (sale.Status, card.Balance));
        }

        [Fact]
        public void CardCallsPassToHeartland()
        {
            // A Visa swipe through the VeCashCard client is approved, with an authorization code
            // of six digits followed by " (Visa)".
            var sale = Run(TestKiosk.Sale(6M, TestKiosk.Visa));
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, sale.Status);
            Assert.Matches(@"^\d{6} \(Visa\)$", sale.AuthorizationCode);

            // The reversal needs the sale's id, its Sale and the same swipes.
            var reversal = Run(new TransactionData() { TransactionType = TransactionType.Reversal, TransactionId = sale.TransactionId, Sale = sale.Sale, CardSwipes = sale.CardSwipes });
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, reversal.Status);

            // Register succeeds once an AccountInfo is attached and uses the barcode as token; the
            // same transaction is then unregistered.
            var register = Run(new TransactionData() { TransactionType = TransactionType.Register, Barcode = "VE6001", StoredValueInfo = new AccountInfo() });
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, "VE6001"), (register.Status, register.Token));
            register.TransactionType = TransactionType.Unregister;
            Assert.Equal(CreditHandlerTransactionStatus.SUCCESS, Run(register).Status);
        }

        [Fact]
        public void HeartlandReachesVeCashForItsPrefix()
        {
            var card = Registered("VE7001", 10M);
            var heartland = new TestKiosk(server, "Heartland").Build<Heartland>();

            // The Heartland client accepts the VE-prefixed barcode as a payment, but not a plain
            // 12-digit barcode.
            Assert.True(heartland.IsBarcodePayment("VE7001"));
            Assert.False(heartland.IsBarcodePayment("012345678905"));
            var account = Run(new TransactionData() { TransactionType = TransactionType.Account, Barcode = "VE7001" }, heartland);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 10M), (account.Status, account.StoredValueInfo.Balance));

            // The sale is processed twice through Heartland, yet only 4 is taken: the card ends at
            // 6 on the server and on the transaction.
            var sale = Run(TestKiosk.Sale(4M, barcode: "VE7001"), heartland);
            Run(sale, heartland);
            Assert.Equal((CreditHandlerTransactionStatus.SUCCESS, 6M, 6M), (sale.Status, sale.StoredValueInfo.Balance, card.Balance));
        }
    }
}
