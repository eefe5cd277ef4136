/*
 * Base for clients that decorate another client: it takes one ICreditHandlerClient and implements
 * the interface by forwarding each member, the property included, to it with the same arguments
 * and returning its result. None of these members is virtual, so a subclass cannot override them.
 */
using System.Collections.Generic;
using Service.Device;

namespace Service.CreditHandler
{
    /// <summary>
    /// A client that hands every call to the client it wraps.
    /// </summary>
    public abstract class WrappedCreditHandlerClient : ICreditHandlerClient
    {
        /// <summary>
        /// Fixed at construction; a null passed in is stored, and the first forwarded call then
        /// throws NullReferenceException.
        /// </summary>
        private readonly ICreditHandlerClient client;

        protected WrappedCreditHandlerClient(ICreditHandlerClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Read from the wrapped client on each access, not cached.
        /// </summary>
        public string StoredValueName => client.StoredValueName;
        public void BatchTransactions(List<TransactionData> transactions) => client.BatchTransactions(transactions);
        public bool IsBarcodePayment(string barcode) => client.IsBarcodePayment(barcode);
        public bool HasBarcodePayment() => client.HasBarcodePayment();
        public void GetCardDataType(CardData cardData) => client.GetCardDataType(cardData);
        public void ProcessTransaction(TransactionData transaction) => client.ProcessTransaction(transaction);
        public void CreditReversal(TransactionData transaction) => client.CreditReversal(transaction);
        public void CreditSale(TransactionData transaction) => client.CreditSale(transaction);
        public bool HasPromotionCodes() => client.HasPromotionCodes();
        public bool HasFingerprint() => client.HasFingerprint();
        public bool HasOfflineCC() => client.HasOfflineCC();
        public bool HasNFC() => client.HasNFC();
        public bool DeviceDriven() => client.DeviceDriven();
        public bool HasAccountManagement() => client.HasAccountManagement();
    }
}
