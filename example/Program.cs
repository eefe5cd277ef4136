// Starts the stand-in servers, sets up the kiosk stand-ins, builds the Heartland client through
// the factory and runs a card sale of two items.
using System;
using System.Collections.Generic;
using DataModel;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;
using Stubs;

// await using disposes the server when the top-level statements end, so it stays up through the
// sale below.
await using var server = StandInServer.Start();

var configuration = new KioskConfiguration();
// The text matches the Heartland member of creditHandlerClientTypes.
configuration.Settings[SettingNames.CREDITHANDLER_CLIENT] = "Heartland";
// The endpoint and credentials all come from the same server object, so they agree with each
// other.
configuration.Settings[SettingNames.CREDITHANDLER_HEARTLAND_URI] = server.Address + "/portico";
configuration.Settings[SettingNames.CREDITHANDLER_HEARTLAND_USERNAME] = server.Portico.UserName;
configuration.Settings[SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD] = server.Portico.Password;
configuration.Settings[SettingNames.CREDITHANDLER_CASHCARD_PREFIX] = "VE";

var kiosk = new KioskCreditHandlerService();
// The kiosk object is passed to the factory and then holds the client the factory returns.
kiosk.Client = CreditHandlerClient.Factory(new KioskDevices(), kiosk, configuration, null);

// GrandTotal is stated, not computed: 1.50 + 3.25 at quantity 1 each gives the same 4.75.
var sale = new TransactionData()
{
    TransactionType = TransactionType.Sale,
    Sale = new Sale()
    {
        GrandTotal = 4.75M,
        SaleItems = new List<SaleItem>()
        {
            new SaleItem() { ProductName = "Water", Price = 1.50M, Quantity = 1 },
            new SaleItem() { ProductName = "Sandwich", Price = 3.25M, Quantity = 1 }
        }
    }
};
// Track2Masked keeps the first six and last four digits; USAT, for one, types a card from those
// six, here 411111.
sale.CardSwipes.Add(new CardData() { Track2 = ";4111111111111111=30121010000000000000?", Track2Masked = ";411111******1111=3012?" });

// ProcessTransaction returns nothing, so the results below are read back from the sale object.
kiosk.Client.ProcessTransaction(sale);

Console.WriteLine($"Status: {sale.Status}");
Console.WriteLine($"TransactionId: {sale.TransactionId}");
Console.WriteLine($"AuthorizationCode: {sale.AuthorizationCode}");
