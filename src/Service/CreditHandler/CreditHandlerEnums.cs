/*
 * Defines the status, type and method values a transaction carries, and the outcome and contact
 * channel values of card registration.
 */
namespace Service.CreditHandler
{
    public enum CreditHandlerTransactionStatus
    {
        SUBMITTED,
        PROCESSING,
        SUCCESS,
        FAILURE,
        OPENAUTH
    }

    /// <summary>
    /// USAT acts only on Sale and Account; every other type ends as FAILURE there.
    /// </summary>
    public enum TransactionType
    {
        Sale,
        Account,
        Load,
        Promo,
        Register,
        Unregister,
        Reversal,
        NetworkCheck,
        EndOfDay
    }

    public enum TransactionMethod
    {
        CashLoad,
        CashLoadServer,
        CreditSale,
        Manual
    }

    public enum RegistrationResult
    {
        SUCCESS,
        ERROR,
        TIMEOUT
    }

    public enum CardRegistrationCommunicationType
    {
        Email,
        Mobile
    }
}
