/*
 * Stands in for a real credit handler without doing any card processing. Each transaction is set
 * to PROCESSING and saved, then held for about half a second. It then gets a preset final status,
 * which is SUCCESS until SetTransactionOutputStatus changes it. Card data is always marked as
 * credit and the batch, reversal and sale calls do nothing.
 */
using Service.Device;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Service.CreditHandler
{
    public class MockCreditHandlerClient : ICreditHandlerClient
    {
        public string StoredValueName { get; private set; }
        /// <summary>
        /// One status is shared by every later call, so set it before ProcessTransaction to test
        /// failure paths.
        /// </summary>
        CreditHandlerTransactionStatus outputStatus;
        private IMagneticStripeReader msr;
        private ICreditHandlerService creditHandlerService;

        public MockCreditHandlerClient(IMagneticStripeReader msr, ICreditHandlerService creditHandlerService)
        {
            StoredValueName = "Mock Stored Value";
            this.outputStatus = CreditHandlerTransactionStatus.SUCCESS;
            this.msr = msr;
            this.creditHandlerService = creditHandlerService;
        }

        public void SetTransactionOutputStatus(CreditHandlerTransactionStatus outputStatus)
        {
            this.outputStatus = outputStatus;
        }

        public void ProcessTransaction(TransactionData transaction)
        {
            // flow through PROCESSING state
            transaction.Status = CreditHandlerTransactionStatus.PROCESSING;
            // Only the PROCESSING state is saved here; the final status is set on the object but
            // not saved by this method.
            creditHandlerService.SaveToDB(transaction); // so other clients know this transaction is processing.

            // Blocks the calling thread, not just the task, for about 500 ms.
            Task.Delay(500).Wait(); // simulate processing delay

            transaction.Status = outputStatus;
        }

        public void GetCardDataType(CardData cardData)
        {
            cardData.CardType = CardType.Credit; // always CREDIT
        }

        public bool IsBarcodePayment(string barcode) => false;
        public void BatchTransactions(List<TransactionData> transactions) { }
        public void CreditReversal(TransactionData transaction) { }
        public void CreditSale(TransactionData transaction) { }

        public bool HasBarcodePayment() => false;
        public bool HasPromotionCodes() => false;
        public bool HasFingerprint() => false;
        public bool HasOfflineCC() => false;
        public bool HasNFC() => false;
        public bool DeviceDriven() => false;
        /// <summary>
        /// Account management is the only capability this client reports as supported.
        /// </summary>
        public bool HasAccountManagement() => true;
    }
}
