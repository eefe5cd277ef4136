namespace Service.Device
{
    public enum CardType
    {
        Credit,
        StoredValue
    }

    public enum FallBackStatus
    {
        None,
        FallbackContact
    }

    /// <summary>
    /// One card read: the track data and, for chip reads, the EMV tags and fallback state.
    /// </summary>
    public class CardData
    {
        public CardType CardType { get; set; }
        public string Track2 { get; set; }
        public string Track2Masked { get; set; }
        public bool Contactless { get; set; }
        public string KeyTransmissionBlock { get; set; }
        public string KeySerialNumber { get; set; }
        public string EmvTags { get; set; }
        public FallBackStatus Fallback { get; set; }
    }
}
