namespace Service.CreditHandler
{
    /// <summary>
    /// This is the returned data from the USAT Card Token service
    /// </summary>
    public class USATCardToken
    {
        /// <summary>
        /// Token and CardId are filled by XmlSerializer, so their element names must match the
        /// service's XML.
        /// </summary>
        public string Token { get; set; }
        public string CardId { get; set; }
    }
}
