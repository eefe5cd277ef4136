namespace Service.CreditHandler
{
    /// <summary>
    /// This is used to notify the system of our results
    /// </summary>
    public class CardRegistrationResult
    {
        /// <summary>
        /// Result type for the RegistrationSubmitted event.
        /// </summary>
        public RegistrationResult RegistrationResult { get; set; }
        public string Message { get; set; }
    }
}
