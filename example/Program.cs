using System;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Stubs;

var configuration = new KioskConfiguration();
configuration.Settings[SettingNames.CREDITHANDLER_CLIENT] = "Heartland";
var kiosk = new KioskCreditHandlerService();
kiosk.Client = CreditHandlerClient.Factory(new KioskDevices(), kiosk, configuration, null);
Console.WriteLine("Client: " + kiosk.Client.GetType().Name);
