/*
 * Shared setup for the client tests. ServerFixture starts one server per test class and disposes
 * of it when the class is done. TestKiosk holds a configuration, a service and a device list, with
 * settings that point every client type's endpoints and credentials at that server. Build asks the
 * factory for a client, stores it on the service and casts it to the requested type. Sale and
 * Swipe make the transaction and card data that tests pass in.
 */
using System;
using System.Collections.Generic;
using DataModel;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Stubs;

namespace CreditHandler.Tests
{
    /// <summary>
    /// One stand-in server for a test class.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public StandInServer Server { get; } = StandInServer.Start();

        /// <summary>
        /// Blocks on the async disposal so the server is shut down before xUnit goes on.
        /// </summary>
        public void Dispose() => Server.DisposeAsync().AsTask().Wait();
    }

    /// <summary>
    /// The kiosk stand-ins, set up for the stand-in server, and the client the factory builds
    /// from them.
    /// </summary>
    public class TestKiosk
    {
        public const string Visa = ";4111111111111111=30121010000000000000?";
        /// <summary>
        /// This differs from Visa only in the last digit of the card number.
        /// </summary>
        public const string BadCard = ";4111111111111112=30121010000000000000?";

        public KioskConfiguration Configuration { get; } = new KioskConfiguration();
        public KioskCreditHandlerService Service { get; } = new KioskCreditHandlerService();
        public KioskDevices Devices { get; } = new KioskDevices();

        public TestKiosk(StandInServer server, string client)
        {
            var settings = Configuration.Settings;
            // The client setting selects which implementation the factory builds; tests overwrite
            // this or any other entry in the same dictionary before building.
            settings[SettingNames.CREDITHANDLER_CLIENT] = client;
            settings[SettingNames.NAME] = "KIOSK1";
            settings[SettingNames.CREDITHANDLER_CASHCARD_PREFIX] = "VE";
            // Every endpoint is a path under the one server address, and every credential is read
            // from that server's own records.
            settings[SettingNames.CREDITHANDLER_HEARTLAND_URI] = server.Address + "/portico";
            settings[SettingNames.CREDITHANDLER_HEARTLAND_USERNAME] = server.Portico.UserName;
            settings[SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD] = server.Portico.Password;
            settings[SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTURI] = server.Address + "/usconnect/";
            settings[SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTTOKEN] = server.UsConnect.Token;
            settings[SettingNames.CREDITHANDLER_CASHCARD_URI] = server.Address + "/vecash/";
            settings[SettingNames.STOREDVALUECARD_WEBTOKEN] = server.VeCash.WebToken;
            settings[SettingNames.CREDITHANDLER_USAT_URI] = server.Address + "/eport";
            settings[SettingNames.CREDITHANDLER_USAT_USERNAME] = server.EPortConnect.UserName;
            settings[SettingNames.CREDITHANDLER_USAT_PASSWORD] = server.EPortConnect.Password;
            settings[SettingNames.CREDITHANDLER_USAT_SERIALNUMBER] = server.EPortConnect.SerialNumber;
            settings[SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONWEBSITE] = "https://cards.example.test";
            settings[SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONSENABLED] = "true";
            settings[SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONURI] = server.Address + "/cardmanagement";
        }

        public T Build<T>() where T : ICreditHandlerClient
        {
            Service.Client = CreditHandlerClient.Factory(Devices, Service, Configuration, null);
            // The cast throws InvalidCastException if the current client setting built some other
            // type.
            return (T)Service.Client;
        }

        public static CardData Swipe(string track2) => new CardData()
        {
            Track2 = track2,
            Track2Masked = track2.Substring(0, 7) + "******" + track2.Substring(13)
        };

        /// <summary>
        /// A sale of two items, 1.50 and the rest of the total.
        /// </summary>
        public static TransactionData Sale(decimal total, string track2 = null, string barcode = null)
        {
            // The first item costs the lesser of the total and 1.50, and the second costs the
            // rest. For example, 4.75 splits into 1.50 and 3.25, and 0 gives two items at 0.
            var transaction = new TransactionData()
            {
                TransactionType = TransactionType.Sale,
                Barcode = barcode,
                Sale = new Sale()
                {
                    GrandTotal = total,
                    SaleItems = new List<SaleItem>()
                    {
                        new SaleItem() { ProductName = "Water", Price = Math.Min(total, 1.50M), Quantity = 1 },
                        new SaleItem() { ProductName = "Sandwich", Price = total - Math.Min(total, 1.50M), Quantity = 1 }
                    }
                }
            };
            if (track2 != null)
                transaction.CardSwipes.Add(Swipe(track2));
            return transaction;
        }
    }
}
