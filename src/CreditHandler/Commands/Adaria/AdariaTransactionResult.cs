namespace CreditHandler.Commands.Adaria
{
    /// <summary>
    /// ERROR comes first, so a sale that never got an answer is not a success.
    /// </summary>
    public enum AdariaTransactionResult
    {
        ERROR,
        SUCCESS,
        DECLINED,
        CANCELLED,
        TIMEOUT
    }
}
