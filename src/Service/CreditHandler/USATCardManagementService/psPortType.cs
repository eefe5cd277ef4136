/*
 * Declares three card management SOAP operations, a WCF client that passes each call to its
 * channel, and the setting and reply types. getUser takes a credential and password;
 * registerAnotherCard adds a card number and security code to those. createUserWithMobile sends a
 * card, its security code, contact choice, email, mobile, carrier, name, postal address, a
 * password with its confirmation and a settings array in one call. Every operation returns a
 * PSTokenResponse carrying only a return code and message.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Service.CreditHandler.USATCardManagementService
{
    // The card management service's SOAP contract, written by hand with only the members this
    // library uses.

    [ServiceContract(Namespace = psPortType.Namespace)]
    [XmlSerializerFormat]
    public interface psPortType
    {
        /// <summary>
        /// Serves as the contract namespace in the ServiceContract attribute.
        /// </summary>
        public const string Namespace = "urn:cardmanagement";

        [OperationContract(Action = "getUser", ReplyAction = "*")]
        PSTokenResponse getUser(string credential, string password);

        [OperationContract(Action = "registerAnotherCard", ReplyAction = "*")]
        PSTokenResponse registerAnotherCard(string credential, string password, string cardNumber, string securityCode);

        /// <summary>
        /// Parameters are written as elements under their own names in declaration order, so
        /// renaming or reordering one changes the message sent.
        /// </summary>
        [OperationContract(Action = "createUserWithMobile", ReplyAction = "*")]
        PSTokenResponse createUserWithMobile(string cardNumber, string securityCode, int preferredCommType, string email, string mobile, int carrierId,
            string firstname, string lastname, string address1, string city, string state, string postal, string country,
            string password, string confirmPassword, PSConsumerSetting[] consumerSettings);
    }

    /// <summary>
    /// The caller supplies the binding and address; each call goes through the base channel.
    /// </summary>
    public class psPortTypeClient : ClientBase<psPortType>, psPortType
    {
        public psPortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public PSTokenResponse getUser(string credential, string password)
        {
            return Channel.getUser(credential, password);
        }

        public PSTokenResponse registerAnotherCard(string credential, string password, string cardNumber, string securityCode)
        {
            return Channel.registerAnotherCard(credential, password, cardNumber, securityCode);
        }

        public PSTokenResponse createUserWithMobile(string cardNumber, string securityCode, int preferredCommType, string email, string mobile, int carrierId,
            string firstname, string lastname, string address1, string city, string state, string postal, string country,
            string password, string confirmPassword, PSConsumerSetting[] consumerSettings)
        {
            // Passes all sixteen arguments on unchanged and in the same order.
            return Channel.createUserWithMobile(cardNumber, securityCode, preferredCommType, email, mobile, carrierId, firstname, lastname,
                address1, city, state, postal, country, password, confirmPassword, consumerSettings);
        }
    }

    /// <summary>
    /// One entry of createUserWithMobile's consumerSettings array, a settingId with its value.
    /// </summary>
    public class PSConsumerSetting
    {
        public string settingId { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// returnCode 1 is success; any other code is an error described by returnMessage.
    /// </summary>
    public class PSTokenResponse
    {
        public int returnCode { get; set; }
        public string returnMessage { get; set; }
    }
}
