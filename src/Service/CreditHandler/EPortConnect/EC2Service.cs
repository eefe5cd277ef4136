/*
 * Declares two ePort Connect SOAP operations, a WCF client that passes each call to its channel,
 * and the reply types. Both calls are synchronous and take the user name, password and device
 * serial number each time: charge adds a transaction id, a long amount and the card data, and
 * getCardInfo adds a card number. The replies share EC2Response, so returnCode and returnMessage
 * are read the same way for either call.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Service.CreditHandler.EPortConnect
{
    // The ePort Connect SOAP contract, written by hand with only the members this library uses.

    [ServiceContract(Namespace = EC2Service.Namespace)]
    [XmlSerializerFormat]
    public interface EC2Service
    {
        /// <summary>
        /// Serves as the contract namespace in the ServiceContract attribute.
        /// </summary>
        public const string Namespace = "urn:eportconnect";

        /// <summary>
        /// Action is the SOAP action sent; ReplyAction * accepts a reply under any action.
        /// </summary>
        [OperationContract(Action = "charge", ReplyAction = "*")]
        EC2AuthResponse charge(string username, string password, string serialNumber, long tranId, long amount, string cardData);

        [OperationContract(Action = "getCardInfo", ReplyAction = "*")]
        EC2CardInfo getCardInfo(string username, string password, string serialNumber, string cardNumber);
    }

    /// <summary>
    /// The caller supplies binding and address; USAT builds it with SOAP 1.2 text encoding over
    /// HTTPS.
    /// </summary>
    public class EC2ServiceClient : ClientBase<EC2Service>, EC2Service
    {
        public EC2ServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public EC2AuthResponse charge(string username, string password, string serialNumber, long tranId, long amount, string cardData)
        {
            return Channel.charge(username, password, serialNumber, tranId, amount, cardData);
        }

        public EC2CardInfo getCardInfo(string username, string password, string serialNumber, string cardNumber)
        {
            return Channel.getCardInfo(username, password, serialNumber, cardNumber);
        }
    }

    /// <summary>
    /// returnCode 1 is approval; any other code is a refusal described by returnMessage.
    /// </summary>
    public class EC2Response
    {
        public int returnCode { get; set; }
        public string returnMessage { get; set; }
    }

    public class EC2AuthResponse : EC2Response
    {
        public long approvedAmount { get; set; }
        public string authCode { get; set; }
    }

    public class EC2TokenResponse : EC2Response
    {
    }

    /// <summary>
    /// attributes holds "key=value" lines.
    /// </summary>
    public class EC2CardInfo : EC2Response
    {
        public long cardId { get; set; }
        /// <summary>
        /// USAT turns this into the decimal Balance with ToCurrency.
        /// </summary>
        public long balanceAmount { get; set; }
        public string attributes { get; set; }
    }
}
