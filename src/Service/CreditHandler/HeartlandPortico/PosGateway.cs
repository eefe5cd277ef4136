/*
 * Declares the card gateway's one DoTransaction operation, a WCF client for it, and the request
 * and reply classes the XmlSerializer maps onto the gateway's XML. A request wraps a header of
 * credentials and site, device and license ids with one transaction element chosen among batch
 * close, credential test, account verify, add to batch, auth, reversal and sale. The reply mirrors
 * it: a header with the gateway code, message, transaction id and batch id, and one transaction
 * element. Each choice is an Item object paired with an ItemElementName enum that names its
 * element, so the two must be set together.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Service.CreditHandler.HeartlandPortico
{
    // The card gateway's SOAP contract, written by hand with only the members this library uses.

    [ServiceContract(Namespace = PosGatewayInterface.Namespace)]
    [XmlSerializerFormat]
    public interface PosGatewayInterface
    {
        /// <summary>
        /// Serves as the contract namespace in the ServiceContract attribute.
        /// </summary>
        public const string Namespace = "urn:posgateway";

        [OperationContract(Action = "DoTransaction", ReplyAction = "*")]
        PosResponse DoTransaction(PosRequest PosRequest);
    }

    /// <summary>
    /// Each call goes through the base channel; the caller supplies the binding and address.
    /// </summary>
    public class PosGatewayInterfaceClient : ClientBase<PosGatewayInterface>, PosGatewayInterface
    {
        public PosGatewayInterfaceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public PosResponse DoTransaction(PosRequest PosRequest)
        {
            return Channel.DoTransaction(PosRequest);
        }
    }

    /// <summary>
    /// Root of the request; every field sits under the Ver10 element.
    /// </summary>
    public class PosRequest
    {
        public PosRequestVer10 Ver10 { get; set; }
    }

    public class PosRequestVer10
    {
        public PosRequestVer10Header Header { get; set; }
        public PosRequestVer10Transaction Transaction { get; set; }
    }

    public class PosRequestVer10Header
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public int SiteId { get; set; }
        public int DeviceId { get; set; }
        public int LicenseId { get; set; }
        public string DeveloperID { get; set; }
        public string VersionNbr { get; set; }
        public string ClientTxnId { get; set; }
    }

    /// <summary>
    /// Names the request element written for Item; each member matches one XmlElement name on
    /// PosRequestVer10Transaction, and Item's runtime type must fit the chosen name.
    /// </summary>
    public enum ItemChoiceType1
    {
        BatchClose,
        CreditAccountVerify,
        CreditAddToBatch,
        CreditAuth,
        CreditReversal,
        CreditSale,
        TestCredentials
    }

    public class PosRequestVer10Transaction
    {
        /// <summary>
        /// BatchClose and TestCredentials both map to string, so the element cannot be picked from
        /// Item's type alone; e.g. a PosCreditSaleReqType with ItemElementName CreditSale is
        /// written as a CreditSale element.
        /// </summary>
        [XmlElement("BatchClose", typeof(string))]
        [XmlElement("TestCredentials", typeof(string))]
        [XmlElement("CreditAccountVerify", typeof(PosCreditAccountVerifyReqType))]
        [XmlElement("CreditAddToBatch", typeof(PosCreditAddToBatchReqType))]
        [XmlElement("CreditAuth", typeof(PosCreditAuthReqType))]
        [XmlElement("CreditReversal", typeof(PosCreditReversalReqType))]
        [XmlElement("CreditSale", typeof(PosCreditSaleReqType))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        [XmlIgnore]
        public ItemChoiceType1 ItemElementName { get; set; }
    }

    public class PosCreditSaleReqType
    {
        public CreditSaleReqBlock1Type Block1 { get; set; }
    }

    /// <summary>
    /// Amt is a decimal amount; TagData and EMVData add chip tag values and the chip failure
    /// condition.
    /// </summary>
    public class CreditSaleReqBlock1Type
    {
        public decimal Amt { get; set; }
        public CardDataType CardData { get; set; }
        public TagDataType TagData { get; set; }
        public EMVDataType EMVData { get; set; }
    }

    public class PosCreditAuthReqType
    {
        public CreditAuthReqBlock1Type Block1 { get; set; }
    }

    public class CreditAuthReqBlock1Type
    {
        public decimal Amt { get; set; }
        public CardDataType CardData { get; set; }
    }

    public class PosCreditAccountVerifyReqType
    {
        public CreditAccountVerifyBlock1Type Block1 { get; set; }
    }

    public class CreditAccountVerifyBlock1Type
    {
        public CardDataType CardData { get; set; }
    }

    /// <summary>
    /// Adds a transaction already known to the gateway to the batch by its GatewayTxnId.
    /// </summary>
    public class PosCreditAddToBatchReqType
    {
        public long GatewayTxnId { get; set; }
    }

    public class PosCreditReversalReqType
    {
        public CreditReversalReqBlock1Type Block1 { get; set; }
    }

    /// <summary>
    /// Refers to the earlier transaction by its gateway id, together with an amount.
    /// </summary>
    public class CreditReversalReqBlock1Type
    {
        public long GatewayTxnId { get; set; }
        public decimal Amt { get; set; }
    }

    public class CardDataType
    {
        /// <summary>
        /// Written as a TrackData element, not as Item.
        /// </summary>
        [XmlElement("TrackData")]
        public CardDataTypeTrackData Item { get; set; }
        public EncryptionDataType EncryptionData { get; set; }
    }

    /// <summary>
    /// Item0 and Item1 are written as swipe and proximity.
    /// </summary>
    public enum CardDataTypeTrackDataMethod
    {
        [XmlEnum("swipe")] Item0,
        [XmlEnum("proximity")] Item1
    }

    public class CardDataTypeTrackData
    {
        [XmlAttribute]
        public CardDataTypeTrackDataMethod method { get; set; }
        /// <summary>
        /// While false the serializer leaves out the method attribute, whatever method holds.
        /// </summary>
        [XmlIgnore]
        public bool methodSpecified { get; set; }
        /// <summary>
        /// The track string becomes the element's text content.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    public class EncryptionDataType
    {
        public string Version { get; set; }
        public string EncryptedTrackNumber { get; set; }
        public string KTB { get; set; }
        public string KSN { get; set; }
    }

    /// <summary>
    /// chip is the one source value.
    /// </summary>
    public enum TagDataTypeTagValuesSource
    {
        chip
    }

    public class TagDataType
    {
        public TagDataTypeTagValues TagValues { get; set; }
    }

    public class TagDataTypeTagValues
    {
        [XmlAttribute]
        public TagDataTypeTagValuesSource source { get; set; }
        [XmlText]
        public string Value { get; set; }
    }

    public enum emvChipConditionType
    {
        CHIP_FAILED_PREV_SUCCESS,
        CHIP_FAILED_PREV_FAILED
    }

    public class EMVDataType
    {
        public emvChipConditionType EMVChipCondition { get; set; }
        /// <summary>
        /// EMVChipCondition is written only when this is true; left at false it is dropped.
        /// </summary>
        [XmlIgnore]
        public bool EMVChipConditionSpecified { get; set; }
    }

    public class PosResponse
    {
        public PosResponseVer10 Ver10 { get; set; }
    }

    public class PosResponseVer10
    {
        public PosResponseVer10Header Header { get; set; }
        public PosResponseVer10Transaction Transaction { get; set; }
    }

    public class PosResponseVer10Header
    {
        public int GatewayRspCode { get; set; }
        public string GatewayRspMsg { get; set; }
        public long GatewayTxnId { get; set; }
        public int BatchId { get; set; }
    }

    /// <summary>
    /// The reply's choices lack the add-to-batch and credential-test members, so numbers differ
    /// from ItemChoiceType1: CreditSale is 4 here but 5 there, and casting between the two enums
    /// gives the wrong name.
    /// </summary>
    public enum ItemChoiceType
    {
        BatchClose,
        CreditAccountVerify,
        CreditAuth,
        CreditReversal,
        CreditSale
    }

    public class PosResponseVer10Transaction
    {
        /// <summary>
        /// Verify, auth, reversal and sale replies share AuthRspStatusType, so after reading only
        /// ItemElementName tells them apart; a batch close reply is PosBatchCloseRspType.
        /// </summary>
        [XmlElement("BatchClose", typeof(PosBatchCloseRspType))]
        [XmlElement("CreditAccountVerify", typeof(AuthRspStatusType))]
        [XmlElement("CreditAuth", typeof(AuthRspStatusType))]
        [XmlElement("CreditReversal", typeof(AuthRspStatusType))]
        [XmlElement("CreditSale", typeof(AuthRspStatusType))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        [XmlIgnore]
        public ItemChoiceType ItemElementName { get; set; }
    }

    public class AuthRspStatusType
    {
        public string RspCode { get; set; }
        public string RspText { get; set; }
        public string AuthCode { get; set; }
        public string CardType { get; set; }
    }

    /// <summary>
    /// Holds a closed batch's id, sequence number, transaction count and total amount.
    /// </summary>
    public class PosBatchCloseRspType
    {
        public int BatchId { get; set; }
        public int BatchSeqNbr { get; set; }
        public int TxnCnt { get; set; }
        public decimal TotalAmt { get; set; }
    }
}
