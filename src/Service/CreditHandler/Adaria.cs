/*
 * Connects the credit handler service to a card terminal reached through ICastlesTerminal.
 * Construction submits a serial-number query. Its completion handler stores the trimmed serial and
 * raises both timeout settings to at least 120, reporting each change. ProcessTransaction records
 * an attempt, then either runs CreditSale, which submits a SaleTransactionCommand and reads its
 * parsed result, or settles zero-total sales and other transaction types locally. Outcomes are
 * written back to the transaction and saved through ICreditHandlerService.
 */
using System;
using System.Collections.Generic;

using NLog;

using CreditHandler.Commands.Adaria;
using DataModel;
using Service.Configuration.Enums;
using Service.Device;
using Service.Device.Helpers;

namespace Service.CreditHandler
{
    public class Adaria : ICreditHandlerClient
    {
        private ICastlesTerminal castlesTerminal;
        private ICreditHandlerService creditHandlerService;
        private Configuration.IConfigurationService configurationService;

        /// <summary>
        /// Minimum written to either timeout setting when its configured value is lower.
        /// </summary>
        private const int PURCHASE_TRANSACTION_TIMEOUT = 120;

        public event EventHandler<CardData> CardSwiped;

        public string StoredValueName { get; private set; }

        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        public Adaria(ICastlesTerminal castlesTerminal, ICreditHandlerService creditHandlerService, Configuration.IConfigurationService configurationService)
        {
            StoredValueName = "Swipe";
            this.castlesTerminal = castlesTerminal;
            this.creditHandlerService = creditHandlerService;
            this.configurationService = configurationService;

            // The serial query is sent from the constructor, so the timeout checks in its
            // completion handler run once per instance, after the command completes with either
            // outcome.
            Init();
        }

        private void Init()
        {
            GetSerialNumberCommand serialNumberCommand = new GetSerialNumberCommand();
            serialNumberCommand.CommandComplete += GetSerialNumberCommand_CommandComplete;
            this.castlesTerminal.SubmitCommand(serialNumberCommand);
        }

        private void GetSerialNumberCommand_CommandComplete(object sender, bool success)
        {
            GetSerialNumberCommand serialNumberCommand = (GetSerialNumberCommand)sender;

            if (success)
            {
                // Leading zeros are stripped, so a padded serial such as 0000000012345678 is
                // stored as 12345678.
                this.castlesTerminal.SerialNumber = serialNumberCommand.SerialNumber.TrimStart('0');
                this.logger.Info("Swipe - GetSerialNumber Success!  S/N#: " + serialNumberCommand.SerialNumber + " Version: " + serialNumberCommand.SwVersion);
            }
            else
            {
                this.logger.Error("Swipe - GetSerialNumber Failure!");
            }

            // Unsubscribes so this handler runs once for the command object.
            serialNumberCommand.CommandComplete -= GetSerialNumberCommand_CommandComplete;

            // if below min, save new min to DB
            var transTimeout = configurationService.GetValue(SettingNames.CREDITHANDLER_TRANSACTIONTIMEOUTSECONDS, 0);
            var sessionTimeout = configurationService.GetValue(SettingNames.SESSIONTIMEOUT, 0);

            // Runs whether or not the query succeeded; a configured 60, for example, is reported
            // as a failure and replaced by 120 in the database.
            if (transTimeout < PURCHASE_TRANSACTION_TIMEOUT)
            {
                creditHandlerService.OnClientFailure($"Current Credit Handler Timeout: {transTimeout} is less than SWIPE minimum: {PURCHASE_TRANSACTION_TIMEOUT}");
                configurationService.SaveToDB(SettingNames.CREDITHANDLER_TRANSACTIONTIMEOUTSECONDS, PURCHASE_TRANSACTION_TIMEOUT.ToString(), false, false);
            }

            if (sessionTimeout < PURCHASE_TRANSACTION_TIMEOUT)
            {
                creditHandlerService.OnClientFailure($"Current Session Timeout: {sessionTimeout} is less than SWIPE minimum: {PURCHASE_TRANSACTION_TIMEOUT}");
                configurationService.SaveToDB(SettingNames.SESSIONTIMEOUT, PURCHASE_TRANSACTION_TIMEOUT.ToString(), false, false);
            }
        }

        public void BatchTransactions(List<TransactionData> transactions)
        {
            // Not Supported
        }

        public bool IsBarcodePayment(string barcode)
        {
            return false;
        }

        public bool HasBarcodePayment()
        {
            return true;
        }

        public void GetCardDataType(CardData cardData)
        {
            // Not Supported
        }

        /// <summary>
        /// Every transaction is marked Offline before any branch, including those that fail.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            this.creditHandlerService.NewAttempt(transaction);

            transaction.Offline = true;

            if (transaction.TransactionType == (TransactionType.Sale))
            {
                // Only a positive grand total reaches the terminal; zero or negative totals
                // succeed locally with the current Unix time in seconds as the id.
                if (transaction.GetGrandTotal() > 0M)
                {
                    CreditSale(transaction);
                    return;
                }

                transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                // Let's not save Reload Sales Transactions to the DEX file. They cause problems with the inventory update because we don't increment stock
                // Now in the minimal situation where there is a transaction of 100% discount, and it would be logged, the impact
                // would cause the quantity to be incorrectly marked down; since we don't increment stock we say FALSE
                if (transaction.ReloadAmount == 0M)
                    this.creditHandlerService.SaveSalesToDB(transaction);

                // Runs for every sale settled here, whether or not sales rows were saved.
                this.creditHandlerService.SaveToDB(transaction);
            }
            else
            {
                // Any type other than Sale is saved as a failure without contacting the terminal.
                this.logger.Error("Swipe - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                this.creditHandlerService.SaveToDB(transaction);
            }
        }

        public void CreditReversal(TransactionData transaction)
        {
            // Not Supported
        }

        public void CreditSale(TransactionData transaction)
        {
            // Duration spans submitting the command and GetResponse, in milliseconds.
            var t_before = DateTime.Now;
            var total = transaction.GetSaleTotal();

            // The amount is the grand total, while the item count comes from the sale total; the
            // command's one-byte BCD field holds counts up to 99.
            SaleTransactionCommand saleTransactionCommand = new SaleTransactionCommand(transaction.GetGrandTotal(), total.TotalItems);
            this.castlesTerminal.SubmitCommand(saleTransactionCommand);
            byte[] response = saleTransactionCommand.GetResponse();
            var t_after = DateTime.Now;

            transaction.Duration = Convert.ToInt32(t_after.Subtract(t_before).TotalMilliseconds);

            this.logger.Info(SerialCommandRunner.PrintByteArray(response));

            // Only SUCCESS counts as paid; DECLINED, TIMEOUT, CANCELLED and ERROR take the failure
            // branch. Reply fields that were never parsed are null and concatenate as empty text.
            if (saleTransactionCommand.Result.TransactionResult == AdariaTransactionResult.SUCCESS)
            {
                transaction.TransactionId = transaction.GenerateTimestamp().ToString();
                transaction.TransactionResult = "SUCCESS " + transaction.GetGrandTotal().ToString("c") +
                    " CARD TYPE:" + saleTransactionCommand.Result.CardBrand +
                    " STAN:" + saleTransactionCommand.Result.Stan +
                    " CARD(LAST4):" + saleTransactionCommand.Result.CardNumber;

                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                // Sales rows are written only for approved payments; SaveToDB below runs for both
                // outcomes.
                this.creditHandlerService.SaveSalesToDB(transaction);
            }
            else
            {
                // The text names the result value, such as DECLINED, so declines, cancels and
                // timeouts stay distinguishable in stored records.
                transaction.TransactionResult = "FAILURE " + saleTransactionCommand.Result.TransactionResult.ToString() + " " + transaction.GetGrandTotal().ToString("c") +
                    " CARD TYPE:" + saleTransactionCommand.Result.CardBrand +
                    " STAN:" + saleTransactionCommand.Result.Stan +
                    " CARD(LAST4):" + saleTransactionCommand.Result.CardNumber;
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }

            this.creditHandlerService.SaveToDB(transaction);
        }

        /// <summary>
        /// Among the capability queries in this class, only HasBarcodePayment and DeviceDriven
        /// return true.
        /// </summary>
        public bool HasPromotionCodes()
        {
            return false;
        }

        public bool HasFingerprint()
        {
            return false;
        }

        public bool HasOfflineCC()
        {
            return false;
        }

        public bool HasNFC()
        {
            return false;
        }

        public bool DeviceDriven()
        {
            return true;
        }

        public bool HasAccountManagement()
        {
            return false;
        }

    }
}
