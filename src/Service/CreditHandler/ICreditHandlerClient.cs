/*
 * Declares what the kiosk calls on a payment client: transaction entry points, batching, reversal,
 * card typing and capability checks. USAT implements it with ProcessTransaction dispatching by
 * transaction type and the capability checks as fixed answers.
 */
using System.Collections.Generic;
using Service.Device;

namespace Service.CreditHandler
{
    /// <summary>
    /// A payment client as the kiosk calls it.
    /// </summary>
    public interface ICreditHandlerClient
    {
        string StoredValueName { get; }
        void BatchTransactions(List<TransactionData> transactions);
        bool IsBarcodePayment(string barcode);
        bool HasBarcodePayment();
        void GetCardDataType(CardData cardData);
        /// <summary>
        /// Returns nothing, so results come back through fields set on the transaction object.
        /// </summary>
        void ProcessTransaction(TransactionData transaction);
        void CreditReversal(TransactionData transaction);
        void CreditSale(TransactionData transaction);
        bool HasPromotionCodes();
        bool HasFingerprint();
        bool HasOfflineCC();
        bool HasNFC();
        bool DeviceDriven();
        bool HasAccountManagement();
    }
}
