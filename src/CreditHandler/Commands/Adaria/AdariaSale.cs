/*
 * Holds a card sale's outcome, the logged request frame, and fields parsed from the terminal's
 * reply.
 */
namespace CreditHandler.Commands.Adaria
{
    public class AdariaSale
    {
        public AdariaTransactionResult TransactionResult { get; set; }
        public string TransactionData { get; set; }
        public string CardBrand { get; set; }
        public string Stan { get; set; }
        public string CardNumber { get; set; }
    }
}
