/*
 * Holds the details a customer enters to register a stored value card, which USATCardManagerClient
 * sends to the card management service.
 */
namespace Service.CreditHandler
{
    public class CardRegistration
    {
        public string CardNumber { get; set; }
        public string CardSecurityCode { get; set; }
        /// <summary>
        /// Email selects EmailAddress as the login for the existing-user check; any other value
        /// selects MobileNumber.
        /// </summary>
        public CardRegistrationCommunicationType CommunicationType { get; set; }
        public string EmailAddress { get; set; }
        public string MobileNumber { get; set; }
        public int MobileCarrierId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string Password { get; set; }
    }
}
