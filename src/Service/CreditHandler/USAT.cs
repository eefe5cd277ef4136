/*
 * Runs card sales and prepaid balance lookups against ePort Connect for the kiosk.
 * ProcessTransaction is the entry: it registers a new attempt, then either types each swipe by its
 * masked prefix and charges the grand total, records a zero-amount sale without a remote call, or
 * fetches account info. Each remote call builds a new SOAP 1.2 over HTTPS client from
 * configuration and reads the user name, password and serial number settings on each call.
 * Results, including failures and caught exceptions, are written onto the TransactionData and
 * saved through the kiosk's credit handler service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using NLog;
using DataModel;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler.EPortConnect;
using Service.Device;

namespace Service.CreditHandler
{
    /// <summary>
    /// Card sales and prepaid card balances through USAT's ePort Connect service.
    /// </summary>
    public class USAT : ICreditHandlerClient
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private IMagneticStripeReader msr;
        private ICreditHandlerService creditHandlerService;
        private IConfigurationService configurationService;

        /// <summary>
        /// The same prepaid card prefixes as VeCashCard's, compared as literal text.
        /// </summary>
        private List<string> usatCardPrefixes = new List<string> { "639621", "639600", "6396**" };

        public string StoredValueName { get; private set; }

        /// <summary>
        /// StoredValueName is fixed to USAT; the services passed in are kept for every call below.
        /// </summary>
        public USAT(IMagneticStripeReader msr, ICreditHandlerService creditHandlerService, IConfigurationService configurationService)
        {
            StoredValueName = "USAT";
            this.msr = msr;
            this.creditHandlerService = creditHandlerService;
            this.configurationService = configurationService;
        }

        /// <summary>
        /// Returns null when no address is configured; the callers' catch then ends the
        /// transaction as a failure.
        /// </summary>
        private EC2ServiceClient GetClient()
        {
            EC2ServiceClient client = null;
            string endpoint = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_URI);
            if (!string.IsNullOrEmpty(endpoint))
            {
                // Raising MaxBufferSize and MaxReceivedMessageSize to Int32.MaxValue keeps the
                // transport's default size limit from rejecting large replies.
                var https = new HttpsTransportBindingElement();
                https.MaxBufferSize = Int32.MaxValue;
                https.MaxReceivedMessageSize = Int32.MaxValue;
                var encoding = new TextMessageEncodingBindingElement() { MessageVersion = MessageVersion.Soap12 };

                // ServicePointManager is process-wide, so this sets TLS 1.2 for every connection
                // the process makes, not only this client.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // A new client is built on each call, so a changed URI setting takes effect on the
                // next call.
                client = new EC2ServiceClient(new CustomBinding(encoding, https), new EndpointAddress(endpoint));
            }
            else
            {
                logger.Warn("USAT missing the address necessary to connect to ePort Connect");
            }

            return client;
        }

        /// <summary>
        /// Charges the first swipe for the grand total and records the reply; SaveSalesToDB runs
        /// only on approval, and SaveToDB runs once at the end on every path.
        /// </summary>
        public void CreditSalePlain(TransactionData transaction)
        {
            try
            {
                var startTime = DateTime.Now;
                // FirstOrDefault yields null with no swipes; reading card.Track2 then throws and
                // the catch ends the sale as FAILURE.
                CardData card = transaction.CardSwipes.FirstOrDefault();
                long tranId = transaction.GetUSATTransactionID();
                // ToIntegerCurrency turns the decimal grand total into the long that charge takes.
                long amount = transaction.GetGrandTotal().ToIntegerCurrency();

                // The card data is sent but not kept in the request text.
                transaction.TransactionRequest = $"charge tranId:{tranId} amount:{amount}";
                // Credentials and serial number are read from configuration on each call.
                EC2AuthResponse response = GetClient().charge(
                    configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_USERNAME),
                    configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_PASSWORD),
                    configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_SERIALNUMBER),
                    tranId, amount, card.Track2);

                // Milliseconds from before the request text to the reply, converted to an int with
                // rounding.
                transaction.Duration = Convert.ToInt32((DateTime.Now - startTime).TotalMilliseconds);
                // += appends the reply XML after any earlier result text on this transaction.
                transaction.TransactionResult += response.ToXml();

                // Only returnCode 1 approves; AuthorizationCode and the sales record are set only
                // then.
                if (response.returnCode == 1)
                {
                    transaction.AuthorizationCode = response.authCode;
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    logger.Info($"USAT Credit Sale: Transaction - Success: {transaction.TransactionId} Amount: {response.approvedAmount} AuthCode: {response.authCode}");
                    creditHandlerService.SaveSalesToDB(transaction);
                }
                else
                {
                    // A null message becomes empty text.
                    transaction.Message = response.returnMessage ?? "";
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    logger.Info($"USAT Credit Sale: Transaction - Error: {transaction.TransactionId} {response.returnCode}-{response.returnMessage}");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "USAT Error: an unhandled exception has occurred while attempting a CreditSale on Transaction:" + transaction.TransactionId);
                // Message is left unchanged on an exception; only Status records the failure.
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }

            // Outside the try, so it runs after approval, refusal and exception alike.
            creditHandlerService.SaveToDB(transaction);
        }

        /// <summary>
        /// Looks up a prepaid card's id, balance and attributes; unlike the sale, a refusal sets no
        /// Message.
        /// </summary>
        public void GetAccountInfoPlain(TransactionData transaction)
        {
            try
            {
                // The Barcode wins when set; otherwise the first swipe's Track2 up to '=' without
                // ';' is used, e.g. ;4111111111111111=3012... gives 4111111111111111.
                string cardNumber = string.IsNullOrEmpty(transaction.Barcode) ? transaction.GetStoredValueVeCashCardNumber(true) : transaction.Barcode;
                EC2CardInfo response = GetClient().getCardInfo(
                    configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_USERNAME),
                    configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_PASSWORD),
                    configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_SERIALNUMBER),
                    cardNumber);

                transaction.TransactionResult += response.ToXml();

                if (response.returnCode == 1)
                {
                    // A new AccountInfo replaces any earlier one, with only AccountId, Balance and
                    // Attributes filled.
                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = response.cardId.ToString(),
                        Balance = response.balanceAmount.ToCurrency(),
                        Attributes = response.attributes.USATAttributesToDictionary()
                    };
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    logger.Info($"USAT GetAccountInfo Success: AccountId: {response.cardId} Balance: {transaction.StoredValueInfo.Balance}");
                }
                else
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    logger.Error($"USAT GetAccountInfo Error: {response.returnCode}-{response.returnMessage}");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "USAT an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }

            creditHandlerService.SaveToDB(transaction);
        }

        /// <summary>
        /// Dispatches by transaction type after registering the attempt; each branch saves the
        /// transaction itself.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            creditHandlerService.NewAttempt(transaction);

            switch (transaction.TransactionType)
            {
                case TransactionType.Sale:
                    // Every swipe is typed here, though CreditSalePlain charges only the first.
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    // A total of 0 or less skips ePort Connect: e.g. GrandTotal 0 ends as SUCCESS
                    // with an id from the current Unix time in seconds.
                    if (transaction.GetGrandTotal() > 0)
                    {
                        CreditSalePlain(transaction);
                    }
                    else
                    {
                        transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        // The sales record is skipped when the sale also carries a reload amount;
                        // the transaction record is saved either way.
                        if (transaction.ReloadAmount == 0)
                        {
                            creditHandlerService.SaveSalesToDB(transaction);
                        }
                        creditHandlerService.SaveToDB(transaction);
                    }
                    break;
                case TransactionType.Account:
                    GetAccountInfoPlain(transaction);
                    break;
                // Types such as Reversal or EndOfDay end as FAILURE, and the failure is saved.
                default:
                    logger.Error("USAT - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;
            }

            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// The six characters after the masked track's first one name a prepaid card; anything
        /// else is Credit.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            // e.g. ;639621******1234 gives 639621, StoredValue, and ;411111******1111=3012? gives
            // 411111, Credit; a null masked track reads as empty and is Credit.
            if (usatCardPrefixes.Contains(new string((cardData.Track2Masked ?? string.Empty).Skip(1).Take(6).ToArray())))
            {
                cardData.CardType = CardType.StoredValue;
            }
            else
            {
                cardData.CardType = CardType.Credit;
            }
        }

        /// <summary>
        /// Goes straight to the charge, without NewAttempt or swipe typing.
        /// </summary>
        public void CreditSale(TransactionData transaction)
        {
            CreditSalePlain(transaction);
        }

        public void BatchTransactions(List<TransactionData> transactions)
        {
            // Not Supported
        }

        public void CreditReversal(TransactionData transaction)
        {
            // Not Supported
        }

        /// <summary>
        /// Fixed answers: HasFingerprint, HasOfflineCC and HasNFC report true, the rest false.
        /// </summary>
        public bool IsBarcodePayment(string barcode) => false;
        public bool HasBarcodePayment() => false;
        public bool HasPromotionCodes() => false;
        public bool HasFingerprint() => true;
        public bool HasOfflineCC() => true;
        public bool HasNFC() => true;
        public bool DeviceDriven() => false;
        public bool HasAccountManagement() => false;
    }
}
