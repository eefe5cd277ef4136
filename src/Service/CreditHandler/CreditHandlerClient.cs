/*
 * Chooses and builds the credit handler client from the CREDITHANDLER_CLIENT setting. Factory
 * reads that setting twice: once as raw text for logging, and once as a creditHandlerClientTypes
 * value. It then switches on the value to construct one client, taking each needed terminal or
 * reader from the device service. Several clients wrap a separately built Heartland, and Demo
 * nests a VeCashCard that itself wraps Heartland and USAT. Nothing is cached, so every call
 * creates new client objects.
 */
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;
using Service.Session;

namespace Service.CreditHandler
{
    public static class CreditHandlerClient
    {
        const string serviceName = "CreditHandler";

        /// <summary>
        /// Returns a new client on every call. Each switch branch, default included, assigns one,
        /// so the result is not null unless a constructor throws.
        /// </summary>
        public static ICreditHandlerClient Factory(IDeviceService deviceService, ICreditHandlerService creditHandlerService, IConfigurationService configurationService, ISessionService sessionService)
        {
            ICreditHandlerClient client = null;
            // The raw text of the setting is kept only so the log lines below show the configured
            // value as written.
            string clientType = configurationService.GetValue(SettingNames.CREDITHANDLER_CLIENT);
            logger.Info("CreditHandler client loading config, selecting client " + clientType);

            // Demo is passed as the default for this typed read. A value that matches none of the
            // cases below falls to default.
            switch (configurationService.GetValue<creditHandlerClientTypes>(SettingNames.CREDITHANDLER_CLIENT, creditHandlerClientTypes.Demo))
            {
                case creditHandlerClientTypes.SE3000Device:
                    client = new Adaria(deviceService.GetDevice<ICastlesTerminal>(), creditHandlerService, configurationService);
                    break;
                case creditHandlerClientTypes.GenericTerminal:
                    // Only this branch uses sessionService.
                    client = new Swipe(deviceService.GetDevice<ICastlesTerminal>(), creditHandlerService, configurationService, sessionService);
                    break;

                case creditHandlerClientTypes.USAT:
                    client = new USAT(deviceService.GetDevice<IMagneticStripeReader>(), creditHandlerService, configurationService);
                    break;
                case creditHandlerClientTypes.Heartland:
                    client = new Heartland(configurationService, creditHandlerService);
                    break;
                case creditHandlerClientTypes.CastlesPay:
                    // Each branch that needs Heartland constructs its own instance here rather
                    // than reusing one.
                    client = new CastlesPay(deviceService.GetDevice<ICastlesTerminal>(), creditHandlerService, new Heartland(configurationService, creditHandlerService), configurationService);
                    break;
                case creditHandlerClientTypes.OneCard:
                    client = new OneCard(creditHandlerService, new Heartland(configurationService, creditHandlerService), configurationService);
                    break;
                case creditHandlerClientTypes.Demo:
                    // Demo wraps a full VeCashCard client, which in turn gets its own Heartland
                    // and a USAT built on the magnetic stripe reader.
                    client = new Demo(creditHandlerService, configurationService, new VeCashCard(creditHandlerService, new Heartland(configurationService, creditHandlerService), new USAT(deviceService.GetDevice<IMagneticStripeReader>(), creditHandlerService, configurationService), configurationService));
                    break;
                case creditHandlerClientTypes.Nayax:
                    client = new Nayax(deviceService.GetDevice<INayaxTerminal>(), creditHandlerService, configurationService);
                    break;
                case creditHandlerClientTypes.VeCashCard:
                    client = new VeCashCard(creditHandlerService, new Heartland(configurationService, creditHandlerService), new USAT(deviceService.GetDevice<IMagneticStripeReader>(), creditHandlerService, configurationService), configurationService);
                    break;
				case creditHandlerClientTypes.MoreHeartland:
                    client = new MoreHeartland(deviceService.GetDevice<IMagneticStripeReader>(), creditHandlerService, configurationService,new Heartland(configurationService, creditHandlerService));
                    break;
                case creditHandlerClientTypes.OperaHeartland:
                    client = new OperaHeartland(creditHandlerService, new Heartland(configurationService, creditHandlerService), configurationService);
                    break;
                case creditHandlerClientTypes.VolanteHeartland:
                    client = new VolanteHeartland(creditHandlerService, new Heartland(configurationService, creditHandlerService), configurationService);
                    break;
                    default:
                    // An unrecognized setting still yields a MockCreditHandlerClient rather than
                    // null, so callers always receive a client.
                    client = new MockCreditHandlerClient(deviceService.GetDevice<IMagneticStripeReader>(), creditHandlerService);
                    // The string returned by OnClientFailure is what gets logged, and the message
                    // carries the raw setting text read earlier.
                    logger.Error(creditHandlerService.OnClientFailure("CreditHandler ConfigFailure - Configuration unrecognized " + clientType ));
                    break;

            }
            return client;
        }
        //create an instance of the logger from NLog
        private readonly static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
