using System;
using System.Linq;
using Service.Device;

namespace Service.CreditHandler
{
    public static class TransactionDataExtensions
    {
        public static decimal GetGrandTotal(this TransactionData transaction)
        {
            return transaction.Sale?.GrandTotal ?? 0M;
        }

        /// <summary>
        /// Each item counts (Price + Deposit - Discount + Fee) times its quantity.
        /// </summary>
        public static (decimal Total, int TotalItems) GetSaleTotal(this TransactionData transaction)
        {
            var items = transaction.Sale?.SaleItems;
            if (items == null)
                return (0M, 0);

            return (items.Sum(x => (x.Price + x.Deposit - x.Discount + x.Fee) * x.Quantity), items.Sum(x => x.Quantity));
        }

        /// <summary>
        /// The current local time as yyyyMMddHHmmssfff.
        /// </summary>
        public static long GenerateTimestamp(this TransactionData transaction)
        {
            return long.Parse(DateTime.Now.ToString("yyyyMMddHHmmssfff"));
        }

        /// <summary>
        /// The Barcode when set, else the card number of the first stored-value swipe; empty when
        /// there is neither.
        /// </summary>
        public static string GetStoredValueCardNumber(this TransactionData transaction)
        {
            if (!string.IsNullOrEmpty(transaction.Barcode))
                return transaction.Barcode;

            return CardNumber(transaction.CardSwipes?.FirstOrDefault(x => x.CardType == CardType.StoredValue));
        }

        /// <summary>
        /// A USAT card is read from the first swipe; any other card number is the Barcode.
        /// </summary>
        public static string GetStoredValueVeCashCardNumber(this TransactionData transaction, bool isUSATCard)
        {
            return isUSATCard ? CardNumber(transaction.CardSwipes?.FirstOrDefault()) : transaction.Barcode;
        }

        public static bool IsStoredValue(this TransactionData transaction)
        {
            return !string.IsNullOrEmpty(transaction.Barcode) || (transaction.CardSwipes?.Any(x => x.CardType == CardType.StoredValue) ?? false);
        }

        /// <summary>
        /// Track2 up to '=', without its leading ';'.
        /// </summary>
        private static string CardNumber(CardData card)
        {
            return (card?.Track2 ?? string.Empty).Split('=')[0].TrimStart(';');
        }
    }
}
