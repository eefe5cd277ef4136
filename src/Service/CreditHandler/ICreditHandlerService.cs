namespace Service.CreditHandler
{
    /// <summary>
    /// The kiosk's side of the credit handler: it keeps the transaction records and runs
    /// dependent transactions. Handed in by the kiosk.
    /// </summary>
    public interface ICreditHandlerService
    {
        void NewAttempt(TransactionData transaction);
        void SaveToDB(TransactionData transaction);
        void SaveSalesToDB(TransactionData transaction);
        void SaveReloadToDB(TransactionData transaction);
        void SubmitTransaction(TransactionData transaction);
        /// <summary>
        /// Reports a client failure and returns the message, for the log.
        /// </summary>
        string OnClientFailure(string message);
        void ReverseTransaction(string message);
    }
}
