/*
 * Client types that differ only in name and constructor: six pass the Heartland or VeCashCard they
 * receive to the wrapping base and drop every other argument, so each behaves exactly as that
 * client. Swipe and Nayax instead hand their terminal, credit handler service and configuration to
 * Adaria's constructor.
 */
using Service.Configuration;
using Service.Device;
using Service.Session;

namespace Service.CreditHandler
{
    // The clients that the factory builds around another client. Each hands every call to the
    // client it is given.

    public class Demo : WrappedCreditHandlerClient
    {
        /// <summary>
        /// Only the VeCashCard is kept; the credit handler and configuration services are accepted
        /// and discarded.
        /// </summary>
        public Demo(ICreditHandlerService creditHandlerService, IConfigurationService configurationService, VeCashCard veCashCard) : base(veCashCard)
        {
        }
    }

    public class OneCard : WrappedCreditHandlerClient
    {
        public OneCard(ICreditHandlerService creditHandlerService, Heartland heartland, IConfigurationService configurationService) : base(heartland)
        {
        }
    }

    public class OperaHeartland : WrappedCreditHandlerClient
    {
        public OperaHeartland(ICreditHandlerService creditHandlerService, Heartland heartland, IConfigurationService configurationService) : base(heartland)
        {
        }
    }

    public class VolanteHeartland : WrappedCreditHandlerClient
    {
        public VolanteHeartland(ICreditHandlerService creditHandlerService, Heartland heartland, IConfigurationService configurationService) : base(heartland)
        {
        }
    }

    public class MoreHeartland : WrappedCreditHandlerClient
    {
        /// <summary>
        /// The stripe reader is discarded; the Heartland passed in does all the work.
        /// </summary>
        public MoreHeartland(IMagneticStripeReader msr, ICreditHandlerService creditHandlerService, IConfigurationService configurationService, Heartland heartland) : base(heartland)
        {
        }
    }

    public class CastlesPay : WrappedCreditHandlerClient
    {
        /// <summary>
        /// The Castles terminal is discarded, unlike in Swipe, which passes it on to Adaria.
        /// </summary>
        public CastlesPay(ICastlesTerminal castlesTerminal, ICreditHandlerService creditHandlerService, Heartland heartland, IConfigurationService configurationService) : base(heartland)
        {
        }
    }

    /// <summary>
    /// Adaria's terminal sale under the name its own texts use; the session is not used.
    /// </summary>
    public class Swipe : Adaria
    {
        public Swipe(ICastlesTerminal castlesTerminal, ICreditHandlerService creditHandlerService, IConfigurationService configurationService, ISessionService sessionService)
            : base(castlesTerminal, creditHandlerService, configurationService)
        {
        }
    }

    public class Nayax : Adaria
    {
        /// <summary>
        /// INayaxTerminal extends ICastlesTerminal, so the Nayax terminal fills the slot that Swipe
        /// fills with a Castles terminal.
        /// </summary>
        public Nayax(INayaxTerminal nayaxTerminal, ICreditHandlerService creditHandlerService, IConfigurationService configurationService)
            : base(nayaxTerminal, creditHandlerService, configurationService)
        {
        }
    }
}
