/*
 * Routes a kiosk's card payments between a stored-value web API and two card processors. Each
 * swipe or barcode is classified as a stored-value card, matched against a configured prefix list
 * or fixed prefixes, or as an ordinary credit card; credit work goes to the heartland object and
 * some USAT card handling to the uSAT object. Stored-value purchases, reloads, account lookups,
 * account creation and updates, PIN resets and terms of service are HTTP calls built by
 * GetClientRequest, which reads the shared isVECard flag to pick the base URI, query string and
 * authorization header. For that reason most API methods set isVECard first. Each call blocks on
 * its task, appends the response status to TransactionResult, sets Status to SUCCESS or FAILURE
 * and saves through the credit handler service.
 */
using DataModel;
using Service.Device;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler.UsConnect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Service.CreditHandler.VeCash;
using DeclinedResponseDto = Service.CreditHandler.VeCash.DeclinedResponseDto;

namespace Service.CreditHandler {
    /// <summary>
    /// Per-transaction state lives in fields and is overwritten by each call: isVECard, isUSATCard,
    /// accountName, is400Error, ResultMessage and isNewCardAddedToAccount. A caller must read these
    /// results before making the next call on the same instance.
    /// </summary>
    public class VeCashCard : ICreditHandlerClient {
        private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read once from settings in the constructor. The private setter keeps callers from
        /// changing it.
        /// </summary>
        public string StoredValueName { get; private set; }
        private ICreditHandlerService creditHandlerService;
        private IConfigurationService configurationService;
        /// <summary>
        /// Receives credit sales, reversals, token registration and the classification of non-USAT
        /// swipes. Its isVECard flag is set to true before each of those calls.
        /// </summary>
        private Heartland heartland;
        /// <summary>
        /// Receives classification of USAT swipes, plain credit sales and the account lookup for an
        /// unregistered USAT card.
        /// </summary>
        private USAT uSAT;
        /// <summary>
        /// Created on the first GetClientRequest call and then reused. Every method calls
        /// client.SendAsync only after GetClientRequest, so the client exists by the time it is
        /// used.
        /// </summary>
        HttpClient client;
        /// <summary>
        /// From the offline credit card sales setting. It matters only in reloads: when the
        /// dependent credit sale has neither succeeded nor failed, the reload transaction is marked
        /// Offline instead of being sent.
        /// </summary>
        bool offlineCC;
        /// <summary>
        /// Chooses the stored-value API in GetClientRequest. IsVeCashCard, GetCardDataType and most
        /// API methods set it, and HasAccountManagement reports it.
        /// </summary>
        bool isVECard;
        /// <summary>
        /// True when a barcode or swipe matched the fixed StoredValuePrefixes. It is passed to
        /// GetStoredValueVeCashCardNumber and lets Sale, Account and Load requests route to the
        /// stored-value methods.
        /// </summary>
        bool isUSATCard;

        /// <summary>
        /// The kiosk's NAME setting, used as the equipment id in several request paths and query
        /// strings.
        /// </summary>
        string kioskName;
        /// <summary>
        /// Base address of the last request built. GetClientRequest overwrites it on every call,
        /// and its catch block logs it.
        /// </summary>
        string uri;
        /// <summary>
        /// Rebuilt from the comma-separated prefix setting on each check. Entries are trimmed and
        /// blanks are dropped, so " 12, ,ab" becomes ["12", "ab"].
        /// </summary>
        List<string> veCardPrefix = null;
        /// <summary>
        /// Card number resolved at the start of ProcessTransaction. It is used by the prefix checks
        /// in the Sale, Account and Load branches.
        /// </summary>
        string accountName;
        /// <summary>
        /// Set by a caller before StoredValueSearchAccount. That method resets it to false after
        /// handling any response, but not when an exception is thrown.
        /// </summary>
        public bool isAddingNewCard = false;
        /// <summary>
        /// Cleared by each API call and set when the response is 400 or 401. It gives callers a way
        /// to tell a credentials or request error from other failures.
        /// </summary>
        public bool is400Error = false;
        /// <summary>
        /// Cleared before each response check in StoredValueAddNewCardToAccount and set only when
        /// that call succeeds.
        /// </summary>
        public bool isNewCardAddedToAccount = false;
        /// <summary>
        /// While true, GetCardDataType skips the USAT prefix test and sends every swipe to the
        /// heartland object.
        /// </summary>
        public bool isConvertingBarcode = false;
        /// <summary>
        /// Sent as a Bearer token on every stored-value request.
        /// </summary>
        public string webToken;
        /// <summary>
        /// Cleared by several methods before they check the response. On a 403 it is filled from
        /// the body's "detail" field or with the status code digits, for example "403".
        /// </summary>
        public string ResultMessage;

        /// <summary>
        /// Fixed prefixes tested after the configured ones. A match marks the card as both
        /// stored-value and USAT.
        /// </summary>
        private List<string> StoredValuePrefixes;

        /// <summary>
        /// The settings reads must come before RequiredFields, because that call builds its URL
        /// from kioskName and authorizes with webToken. Construction therefore makes one blocking
        /// HTTP request.
        /// </summary>
        public VeCashCard(ICreditHandlerService creditHandlerService, Heartland heartland, USAT uSAT, IConfigurationService configurationService) {
            this.heartland = heartland;
            this.uSAT = uSAT;
            this.configurationService = configurationService;
            this.creditHandlerService = creditHandlerService;

            StoredValueName = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_STOREDVALUENAME);
            kioskName = configurationService.GetValue(SettingNames.NAME);
            offlineCC = configurationService.GetValue(SettingNames.CREDITHANDLER_OFFLINECREDITCARDSALES, false);
            webToken = configurationService.GetValue(SettingNames.STOREDVALUECARD_WEBTOKEN);

            RequiredFields();

            StoredValuePrefixes = new List<string> { "639621", "639600", "6396**" };


        }

        /// <summary>
        /// Does nothing; transactions passed here are neither sent nor saved.
        /// </summary>
        public void BatchTransactions(List<TransactionData> transactions) {


        }

        /// <summary>
        /// Returns true only for a non-empty barcode that IsVeCashCard accepts. isVECard is cleared
        /// first, so an empty barcode leaves it false and returns false.
        /// </summary>
        public bool IsBarcodePayment(string barcode) {
            var result = false;
            isVECard = false;
            veCardPrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            if (string.IsNullOrEmpty(barcode) == false) {
                if (IsVeCashCard(barcode)) {
                    logger.Info("IsBarcodePayment = True " + barcode + " is correct length for VECARD");
                    result = true;
                } else {
                    logger.Warn("GetStoredValueCardNumber Barcode detected " + barcode + " is not VeCashcard");
                }
            }

            return result;
        }

        /// <summary>
        /// Validate the Card Prefix filter checkbox to determine filtering case etc
        /// </summary>
        public bool IsVeCashCard(string barcode) {
            // Cleared on every call, even for an empty barcode. Any caller that needs the value
            // from an earlier swipe classification must read it before calling this.
            isUSATCard = false;
            // Defaults to false, so prefixes match without regard to case unless the setting is
            // turned on.
            var ckCaseSensitive = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_CASESENSITIVE, false);
            veCardPrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            // An empty barcode changes nothing, and the method returns isVECard as the previous
            // call left it.
            if (!string.IsNullOrEmpty(barcode)) {
                if (!ckCaseSensitive) {
                    // The lower- and upper-case forms of the barcode are both tested against the
                    // prefixes as configured. With prefix "ab", the barcode "ABC1" lowers to
                    // "abc1" and matches.
                    if (veCardPrefix != null && (veCardPrefix.Any(barcode.ToLower().StartsWith) || veCardPrefix.Any(barcode.ToUpper().StartsWith))) {
                        isVECard = true;
                    }
                    else if (StoredValuePrefixes.Any(barcode.StartsWith)) {
                        isVECard = true;
                        isUSATCard = true;
                    } else {
                        isVECard = false;
                    }
                } else {
                    // Case-sensitive path: the barcode is compared exactly as given, with the same
                    // fallback to the fixed prefixes.
                    if (veCardPrefix != null && veCardPrefix.Any(barcode.StartsWith)) {
                        isVECard = true;
                    } else if (StoredValuePrefixes.Any(barcode.StartsWith)) {
                        isVECard = true;
                        isUSATCard = true;
                    } else {
                        isVECard = false;
                    }
                }
            }
 
            return isVECard;
        }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool HasBarcodePayment() {
            return false;
        }

        /// <summary>
        /// Classification is chosen by the six characters after the first character of
        /// Track2Masked. A null Track2Masked yields an empty string, which matches no prefix and
        /// goes to the heartland object.
        /// </summary>
        public void GetCardDataType(CardData cardData) {
            // The comparison is an exact list match, not a prefix test. For Track2Masked
            // ";123456789", the candidate is "123456", and it routes to uSAT only if that exact
            // string is in StoredValuePrefixes.
            if (!isConvertingBarcode && StoredValuePrefixes.Contains(new string(cardData.Track2Masked?.Substring(1).Take(6).ToArray()))) {
                isVECard = true;
                isUSATCard = true;
                // Both flags are set before delegating, so later GetClientRequest calls use the
                // stored-value API.
                uSAT.GetCardDataType(cardData);
            }
            else {
                isUSATCard = false;
                // isUSATCard is cleared but isVECard is left as it was.
                heartland.GetCardDataType(cardData);
            }

        }

        public void ProcessTransaction(TransactionData transaction) {

            //This is to check if the API is returning the 400 Error - Bad Credentials while sending the Transaction
            is400Error = false;

            // Read with isUSATCard as earlier calls left it. This call's swipes are classified
            // only later, inside the Sale and Reversal branches.
            accountName = transaction.GetStoredValueVeCashCardNumber(isUSATCard);

            // Called before any branch, so every transaction type, including unknown ones, is
            // registered as a new attempt.
            creditHandlerService.NewAttempt(transaction);
            switch (transaction.TransactionType) {
                case TransactionType.Sale:
                    // Every swipe is classified in turn. When there are several swipes, isUSATCard
                    // ends up as the last swipe set it.
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    if (transaction.IsStoredValue()) {
                        // Either test routes the transaction to the provider. isUSATCard, set by
                        // the swipe classification, is read first because IsVeCashCard clears
                        // it, so a USAT swipe routes even when the account number fails the
                        // prefix check.
                        if (isUSATCard || IsVeCashCard(accountName)) {
                            StoredValueVECardPurchase(transaction);
                        }
                    } else
                      if (transaction.GetGrandTotal() > 0) {
                        CreditSale(transaction);
                    } else {
                        // The id is the local clock in Unix seconds, so a clock reading
                        // 1,700,000,000 seconds after the epoch gives "1700000000".
                        transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        // Sales rows are saved only when there is no reload amount. The
                        // transaction record itself is always saved.
                        if (transaction.ReloadAmount == 0 ) {
                            creditHandlerService.SaveSalesToDB(transaction);
                        }
                        
                        creditHandlerService.SaveToDB(transaction);
                    }

                    break;

                case TransactionType.Account:
                    // When neither test passes, nothing is sent, and Status falls through to the
                    // PROCESSING check at the end.
                    if (IsVeCashCard(accountName) || isUSATCard) {
                        StoredValueVECardAccountDetails(transaction);
                    }
                    break;

                case TransactionType.Register:
                    // The flag on the heartland object is set before each delegated call, as in
                    // CreditSale and CreditReversal.
                    heartland.isVECard = true;
                    heartland.RegisterToken(transaction);
                    break;
                case TransactionType.Unregister:
                    heartland.isVECard = true;
                    heartland.UnregisterToken(transaction);
                    break;
                case TransactionType.Load:
                    // Reloads go through StoredValueVeCardReLoad, which may first run a dependent
                    // credit sale.
                    if (IsVeCashCard(accountName) || isUSATCard) {
                        StoredValueVeCardReLoad(transaction);
                    }
                    break;
                case TransactionType.Reversal:
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    // Stored-value reversals are refused and saved as FAILURE. All other reversals
                    // go to the heartland object.
                    if (transaction.IsStoredValue()) {
                        logger.Error($"OneCard - Transaction Type: {transaction.TransactionType.ToString()} - is not supported for OneCard");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    } else {
                        heartland.isVECard = true;
                        heartland.CreditReversal(transaction);
                    }

                    break;

                default:
                    // Unknown transaction types are saved as FAILURE and nothing is sent.
                    logger.Error($"VeCashCard - Transaction Type: {transaction.TransactionType.ToString()} - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;
            }

            // Only a branch that left Status as PROCESSING is promoted to SUBMITTED and saved.
            // Branches that set SUCCESS or FAILURE are left as they are.
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING) {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Null becomes an empty string before percent-encoding, so "a b@c" becomes "a%20b%40c" and
        /// null becomes "".
        /// </summary>
        private static string EscapeQueryValue(string value) {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// Returns a request with headers but no body; callers attach Content themselves. Both the
        /// URL and the header scheme depend on isVECard at the moment of the call.
        /// </summary>
        public HttpRequestMessage GetClientRequest(HttpMethod method, string action, Dictionary<string, string> queryString = null) {

            HttpRequestMessage request = null;

            Uri url;
            StringBuilder sb = new StringBuilder();

            if (isVECard == false) {

                // The processor path uses its own base address plus action. Any queryString
                // argument is ignored here.
                uri = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTURI);
                url = new Uri(uri + action);

            }
            else {
                uri = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_URI);


                // The api-version pair is added only when queryString is non-null. With null, sb
                // stays empty and the URL is just base plus action, so callers embed their own
                // query text in action.
                var qs = new Dictionary<string, string>() {
                    { "api-version", "3.1" }
                };

                if (queryString != null) {
                    // A queryString that repeats "api-version" makes ToDictionary throw. This
                    // happens before the try block, so the exception reaches the caller's own
                    // catch.
                    qs = qs.Concat(queryString).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                    bool first = true;
                    // The first pair gets "?" and the rest get "&", with keys and values escaped.
                    // {api-version: 3.1, page: 2} becomes "?api-version=3.1&page=2".
                    foreach (var item in qs) {
                        if (!first) {
                            sb.Append("&");
                        } else {
                            sb.Append("?");
                        }
                        sb.AppendFormat("{0}={1}", Uri.EscapeDataString(item.Key), Uri.EscapeDataString(item.Value));

                        first = false;
                    }
                }

                url = new Uri(uri + action + sb.ToString());
            }

            try {
                // Read on every call but used only for the processor path's Authorization header.
                var token = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTTOKEN);
                if (client == null) {
                    // These ServicePointManager settings are process-wide and are applied only
                    // when the client is first created: TLS 1.2, and a DNS refresh of 60000 ms,
                    // which is one minute in milliseconds.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                    // Responses compressed with gzip or deflate are decompressed before callers
                    // read the content as a string.
                    client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });

                }

                if (!uri.EndsWith("/")) {
                    uri += ("/");
                }

                request = new HttpRequestMessage(method, url);

                // The processor gets the raw token and a JSON Accept header. The stored-value API
                // gets "Bearer " followed by webToken.
                if (isVECard == false) {
                    request.Headers.Add("Authorization", token);
                    request.Headers.Add("Accept", "application/json");
                } else {
                    request.Headers.Add("Authorization", "Bearer " + webToken);
                }

                // Limits how long a pooled connection to this host is kept to 60000 ms, after
                // which the connection is closed and a new one is opened.
                ServicePointManager.FindServicePoint(url).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            }
            catch (Exception ex) {
                // When something here throws, the error is logged and the request is returned as
                // far as it got, possibly null. Every caller uses it inside its own try block, so
                // a null surfaces there as a logged exception.
                logger.Error(ex, "An unhandled exception occurred while creating a request " + uri + action);
            }

            return request;
        }



        public void RequiredFields() {
            // Forces the stored-value API, because the constructor calls this before any card has
            // been classified.
            isVECard = true;

            try {
                var request = GetClientRequest(HttpMethod.Get, $"/Equipment/{kioskName}/RequiredFields");
                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();

                // On success the four values are joined with commas and stored. If the body
                // deserializes to null, the ?. operators give ",,,". On failure the setting is
                // left unchanged.
                if (response.Result.IsSuccessStatusCode) {
                    var requiredFields = JsonConvert.DeserializeObject<VeCashCardRequiredFields>(data.Result);
                    string result = requiredFields?.FirstName + "," + requiredFields?.LastName + "," + requiredFields?.Email + "," + requiredFields?.PhoneNumber;
                    configurationService.SetValue(SettingNames.STOREDVALUE_REQUIRED_FIELDS, result);
                }

            }
            catch (Exception e) {
                logger.Error(e, $"VeCashCard an unhandled exception has occurred while attempting to getting RequiredFields");
            }
        }

        #region Credit functions

        public void CreditSalePlain(TransactionData transaction) {
            // Delegated unchanged to the uSAT object.
            uSAT.CreditSalePlain(transaction);

        }

        public void CreditSale(TransactionData transaction) {
            // Sets the flag on the heartland object before the sale, as the other delegated credit
            // calls do.
            heartland.isVECard = true;
            heartland.CreditSale(transaction);

        }
        #endregion

        #region Stored Value functions

        /// <summary>
        /// Increase the balance in a stored value card with a credit card sale.
        /// 
        /// 1) Create a credit sale to make the funds available
        /// 2) If the credit sale fails then the STORED VALUE card transaction fails, reload is aborted
        /// 
        /// </summary>
        public void StoredValueVeCardReLoad(TransactionData transaction) {
            // The credit sale is created only once: when ReloadTransaction is already set, no
            // second sale is made, and its stored Status decides below whether the load is sent.
            isVECard = true;
            try {
                if (transaction.ReloadAmount > 0) {
                    if (transaction.ReloadTransaction == null) {
                        // Only a transaction with at least one credit swipe gets a dependent
                        // credit sale. A cash load skips it.
                        if (transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).Any()) {
                            transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                            // The credit sale carries a single item priced at ReloadAmount, so a
                            // reload of 20 gives GrandTotal 20 and one item at 20 with quantity 1.
                            transaction.ReloadTransaction = new TransactionData() {
                                CardSwipes = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).ToList(),
                                Status = CreditHandlerTransactionStatus.SUBMITTED,
                                TransactionMethod = TransactionMethod.CreditSale,
                                Sale = new Sale() {
                                    TransactionDate = DateTime.Now,
                                    PaymentTypeId = PaymentTypes.Loaded_Card,
                                    GrandTotal = transaction.ReloadAmount,
                                    SaleItems = new List<SaleItem>() {
                                        new SaleItem(){
                                            Price = transaction.ReloadAmount,
                                            Quantity = 1,
                                            ProductName = "Heartland - Stored Value Reload",
                                            ProductCode = "StoredValueReload"
                                        }
                                    }
                                },
                                TransactionType = TransactionType.Sale,
                                ReloadAmount = transaction.ReloadAmount,
                                Offline = transaction.Offline,
                                Id = transaction.Id
                            };
                            creditHandlerService.SaveToDB(transaction.ReloadTransaction);
                            // ReloadTransactionId is read after SaveToDB, so it holds whatever Id
                            // the saved reload transaction carries at that point.
                            transaction.ReloadTransactionId = transaction.ReloadTransaction.Id;
                            // The original transaction's Sale is replaced by the reload sale.
                            transaction.Sale = transaction.ReloadTransaction.Sale;
                            // The status checks below read ReloadTransaction.Status as it stands
                            // after this call returns.
                            creditHandlerService.SubmitTransaction(transaction.ReloadTransaction);
                        }
                    }
                    var sendTransaction = false;
                    if (string.IsNullOrEmpty(transaction.TransactionId2)) {
                        // Assigned once, and a retry keeps it as the request's id.
                        transaction.TransactionId2 = Guid.NewGuid().ToString();
                    }
                    // accountToken comes from StoredValueInfo.Barcode. If StoredValueInfo is null
                    // this throws, and the outer catch only logs it, leaving Status unchanged.
                    ReloadCashCardDto requestData = new ReloadCashCardDto() {
                        id = Guid.Parse(transaction.TransactionId2),
                        accountToken = transaction.StoredValueInfo.Barcode,
                        equipmentId = configurationService.GetValue(SettingNames.NAME),
                        saleType = "LOAD",
                        fundingUnit = "usd",
                        totalAmount = (double)transaction.ReloadAmount,
                        transactionDate = transaction.TransactionDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    };

                    // A cash load is always sent; no credit sale is involved.
                    if (transaction.TransactionMethod == TransactionMethod.CashLoad) {
                        requestData.load_type = "cash";
                        sendTransaction = true;
                    }
                    else if (transaction.ReloadTransaction?.Status != CreditHandlerTransactionStatus.FAILURE) {
                        requestData.load_type = "card";
                        if (transaction.ReloadTransaction?.Status == CreditHandlerTransactionStatus.SUCCESS) {
                            sendTransaction = true;
                            logger.Info(string.Format("Heartland Reload: ID:{0} Dependent Credit Card Transaction has been approved ID:{1} Amount:{2:c}", transaction.Id, transaction.ReloadTransactionId, transaction.ReloadTransaction.ReloadAmount));
                        }
                        else if (offlineCC && transaction.ReloadTransaction != null) {
                            transaction.ReloadTransaction.Offline = true;
                        }
                    }
                    else {
                        // A failed credit sale fails the reload, and its id is appended to
                        // TransactionResult.
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.TransactionResult += string.Format("Heartland Reload Failure: Dependent CreditSale transaction ID:({0}) failure", transaction.ReloadTransaction.Id);
                        creditHandlerService.SaveToDB(transaction);
                    }

                    if (sendTransaction) {

                        SendReload(transaction, requestData);
                    }
                }
                else {
                    // A zero or negative ReloadAmount fails immediately without any request.
                    logger.Error("StoredValueLoad Error - No Reload Amount specified");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "StoredValueLoad Error - An unhandled exception has occurred while trying to reload a stored value card");
            }
        }

        /// <summary>
        /// Sends the reload to the VECASH API and logs the results
        /// </summary>
        public void SendReload(TransactionData transaction, ReloadCashCardDto reloadCashCardDto) {
            try {
                var request = GetClientRequest(HttpMethod.Post, $"/sales");
                is400Error = false;
                // The body is serialized before card_number is set. The placeholder text therefore
                // appears only in the TransactionRequest copy, never in what is sent.
                request.Content = new StringContent(JsonConvert.SerializeObject(reloadCashCardDto), Encoding.UTF8,"application/json");
                // A non-empty Barcode gives "**** BARCODE ****"; a null or empty one gives "****
                // CARD_SWIPE ****".
                reloadCashCardDto.card_number = transaction.Barcode?.Length > 0 ? "**** BARCODE ****" : "**** CARD_SWIPE ****";
                transaction.TransactionRequest = JsonConvert.SerializeObject(reloadCashCardDto);

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                // Appends the status and the whole body, for example "(200 OK) {...}", so
                // TransactionResult keeps text from earlier steps.
                transaction.TransactionResult += string.Format("({0} {1}) {2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result);

                if (response.Result.IsSuccessStatusCode) {
                    // Parsing starts at the first "{" and skips any leading text. A body with no
                    // "{" makes Substring(-1) throw, and the catch logs it.
                    var reloadResult = JsonConvert.DeserializeObject<PurchaseResponseVECASHDto>(data.Result.Substring(data.Result.IndexOf("{")));
                    
                    logger.Info(string.Format("Heartland Reload Success: AccountId: {0} New Available Balance: {1} ", reloadResult.id, reloadResult.currentBalance));
                    // The response id becomes both the account id and the TransactionId.
                    transaction.StoredValueInfo.AccountId = reloadResult.id.ToString();
                    transaction.StoredValueInfo.Balance = (decimal)reloadResult.currentBalance;
                    transaction.TransactionId = reloadResult.id.ToString();
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    // The reload row is saved before the transaction record.
                    creditHandlerService.SaveReloadToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else if (response.Result.StatusCode == HttpStatusCode.BadRequest || response.Result.StatusCode == HttpStatusCode.Unauthorized) {
                    is400Error = true;
                    logger.Error(string.Format("UsConnect GetAccountInfo Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
                else {
                    // Other failures are expected to carry a JSON code and message; a body without
                    // one is logged as it is.
                    var errorMsg = data.Result.Contains("{") ? JsonConvert.DeserializeObject<DeclinedResponseDto>(data.Result.Substring(data.Result.IndexOf("{"))) : new DeclinedResponseDto() { message = data.Result };
                    logger.Error(string.Format("Heartland Reload Failure: ({0} {1})  {2}: {3}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, errorMsg.code, errorMsg.message));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "An unhandled exception has occurred");
            }

        }

        public void StoredValueVECardAccountDetails(TransactionData transaction) {
            isVECard = true; 
            try {
                // GET on the account's holder, using the card number chosen by isUSATCard.
                var request = GetClientRequest(HttpMethod.Get,
                                               "/Accounts/" + transaction.GetStoredValueVeCashCardNumber(isUSATCard) +
                                               "/AccountHolder");

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();
                is400Error = false;
                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                // Only the body length is recorded in TransactionResult, not the account data
                // itself.
                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result.Length);
                if (response.Result.IsSuccessStatusCode) {
                    var account = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(data.Result);
                    // A new AccountInfo replaces the old one. Barcode is re-read from the card
                    // number, and contact preferences are copied from the response.
                    transaction.StoredValueInfo = new AccountInfo() {
                        AccountHolderId = account.Id.ToString(),
                        Barcode = transaction.GetStoredValueVeCashCardNumber(isUSATCard),
                        Balance = (decimal)account.CurrentBalance,
                        FirstName = account.FirstName,
                        LastName = account.LastName,
                        Email = account.Email,
                        PhoneNumber = account.PhoneNumber,
                        isSMSChecked = account.UsePhone,
                        isEmailChecked = account.UseEmail
                    };
                    logger.Info(string
                                    .Format("UsConnect GetAccountInfo Success: AccountHolderId: {0} Balance: {1}",
                                            transaction.GetStoredValueVeCashCardNumber(isUSATCard), account.CurrentBalance));
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                }
                else if (response.Result.StatusCode == HttpStatusCode.NotFound) {
                    if (isUSATCard) {
                        // Defaults to true, so unless turned off, an unregistered USAT card falls
                        // through to the uSAT balance lookup.
                        var checkBalanceUSAT = configurationService.GetValue(SettingNames.CHECK_BALANCE_USAT, true);
                        if (checkBalanceUSAT) {
                            // The unregistered-card flow needs the card number without expiry.
                            // This takes the Track2 text between ";" and "=", which assumes the first swipe
                            // carries Track2.
                            transaction.Barcode = transaction.CardSwipes[0].Track2.Split('=')[0].TrimStart(';');
                            transaction.Message = "IsUsatCardNotRegistered";
                            transaction.StoredValueInfo = new AccountInfo();
                            // Cleared before the uSAT lookup. Nothing is saved in this branch; the
                            // Status of this transaction is left to GetAccountInfoPlain.
                            isConvertingBarcode = false;
                            uSAT.GetAccountInfoPlain(transaction);

                        }
                        else {
                            // With the USAT balance check turned off, the card is marked for
                            // registration and saved as FAILURE.
                            transaction.StoredValueInfo = new AccountInfo() { StoredValueTransactionType = StoredValueTransactionType.REGISTER };
                            transaction.Barcode = transaction.CardSwipes[0].Track2.Split('=')[0].TrimStart(';');
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            creditHandlerService.SaveToDB(transaction);

                        }

                    }
                    else {
                        // A non-USAT 404 keeps the scanned Barcode as AccountId so the
                        // registration flow can use it.
                        transaction.StoredValueInfo = new AccountInfo() {
                            AccountId = transaction.Barcode,
                            StoredValueTransactionType = StoredValueTransactionType.REGISTER
                        };
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    }

                }
                else if (response.Result.StatusCode == HttpStatusCode.BadRequest || response.Result.StatusCode == HttpStatusCode.Unauthorized) {
                    is400Error = true;
                    logger.Error(string.Format("VeCashCard GetAccountInfo Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);

                } else {
                    logger.Error(string.Format("VeCashCard GetAccountInfo Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "VeCashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        public void StoredValueVECardAccountInfoDetails(TransactionData transaction) {
            isVECard = true;
            try {
                // The PIN goes in the query string and is escaped. The holder id is inserted as
                // given.
                var request = GetClientRequest(HttpMethod.Get, "/AccountHolders/" + transaction.StoredValueInfo.AccountHolderId + "?PIN=" + EscapeQueryValue(transaction.StoredValueInfo.PinNumber));

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();
                is400Error = false;
                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result.Length);
                // Success only confirms the holder and PIN; the body is not parsed, and
                // StoredValueInfo is left as it was.
                if (response.Result.IsSuccessStatusCode) {
                    logger.Info("UsConnect GetAccountInfo Success: AccountId: " + transaction.GetStoredValueVeCashCardNumber(isUSATCard));
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.TransactionMethod = TransactionMethod.Manual;
                    creditHandlerService.SaveToDB(transaction);

                } else if (response.Result.StatusCode == HttpStatusCode.BadRequest || response.Result.StatusCode == HttpStatusCode.Unauthorized) {
                    is400Error = true;
                    logger.Error(string.Format("VeCashCard GetAccountInfo Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);

                } else {
                    logger.Error(string.Format("VeCashCard GetAccountInfo Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "UsConnect an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        public void StoredValueVECardCreateAccount(TransactionData transactionData) {
            isVECard = true;
            try {
                // POST creating a holder for the scanned Barcode, with the kiosk as equipment id.
                var request = GetClientRequest(HttpMethod.Post,
                                               "/AccountHolders?equipmentId=" + kioskName);

                is400Error = false;
                // The body carries the holder's details, PIN and notification choices from
                // StoredValueInfo, plus the current Balance.
                VECashAccountDetailsDto account = new VECashAccountDetailsDto() {
                    Token = transactionData.Barcode,
                    FirstName = transactionData.StoredValueInfo.FirstName,
                    LastName = transactionData.StoredValueInfo.LastName,
                    Email = transactionData.StoredValueInfo.Email,
                    PhoneNumber = transactionData.StoredValueInfo.PhoneNumber,
                    Password = transactionData.StoredValueInfo.PinNumber,
                    UseEmail = transactionData.StoredValueInfo.isEmailChecked,
                    UsePhone = transactionData.StoredValueInfo.isSMSChecked,
                    CurrentBalance = (double)transactionData.StoredValueInfo.Balance

                };
                request.Content = new StringContent(JsonConvert.SerializeObject(account), Encoding.UTF8, "application/json");
                transactionData.TransactionRequest = JsonConvert.SerializeObject(account);

                logger.Debug($"VeCashCard_CreateAccount{account.Token} - **** -  {account.CurrentBalance}");
                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result.Length);
                logger.Debug($"VeCashCard_CreateAccount{(int)response.Result.StatusCode} - {response.Result.ReasonPhrase} -  {data.Result.Length}");
                // Cleared so that only a 403 in this call leaves a message.
                ResultMessage = string.Empty;
                if (response.Result.IsSuccessStatusCode) {
                    var createdAccount = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(data.Result);
                    transactionData.StoredValueInfo = new AccountInfo() {
                        AccountHolderId = createdAccount.Id.ToString(),
                        Barcode = transactionData.Barcode,
                        Balance = (decimal)createdAccount.CurrentBalance,
                        FirstName = createdAccount.FirstName,
                        LastName = createdAccount.LastName,
                        Email = createdAccount.Email,
                        PhoneNumber = createdAccount.PhoneNumber,
                        isSMSChecked = createdAccount.UsePhone,
                        isEmailChecked = createdAccount.UseEmail,
                        TermsDTO = createdAccount.Terms
                    };
                    // With several accounts, the one whose Token equals the scanned Barcode is
                    // chosen, and First throws when none matches. An empty Accounts array throws
                    // on index 0. Either exception is caught and logged without saving.
                    if (createdAccount.Accounts.Length > 1) {
                        transactionData.StoredValueInfo.AccountId = createdAccount.Accounts.Where(x => x.Token == transactionData.Barcode).First().Id;
                    }
                    else {
                        transactionData.StoredValueInfo.AccountId = createdAccount.Accounts[0].Id.ToString();
                    }

                    transactionData.Token = createdAccount.Accounts[0].Token;
                    transactionData.TransactionMethod = TransactionMethod.Manual;
                    transactionData.StoredValueInfo.StoredValueTransactionType = StoredValueTransactionType.REGISTER;
                    logger
                        .Info(string
                                  .Format("VECashCard GetAccountInfo Success: AccountId: {0} Balance: {1}",
                                          transactionData.GetStoredValueVeCashCardNumber(isUSATCard), createdAccount.Accounts[0].CurrentBalance));
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (response.Result.StatusCode == HttpStatusCode.Forbidden) {
                    // A 403 means the holder already exists. The body's "detail" text goes to
                    // ResultMessage and the type becomes EXISTINGACCOUNT.
                    ResultMessage = JObject.Parse(data.Result)["detail"].ToString();
                    transactionData.StoredValueInfo.StoredValueTransactionType = StoredValueTransactionType.EXISTINGACCOUNT;
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (response.Result.StatusCode == HttpStatusCode.BadRequest || response.Result.StatusCode == HttpStatusCode.Unauthorized) {
                    is400Error = true;
                    logger.Error(string.Format("VeCashCard Create Account Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);

                } else {
                    logger.Error(string.Format("VeCashCard Create Account Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        public void StoredValueVECardUpdateInfo(TransactionData transactionData) {
            isVECard = true;
            try {
                var request = GetClientRequest(HttpMethod.Put,
                                               "/AccountHolders/" + transactionData.StoredValueInfo.AccountHolderId);

                is400Error = false;
                // Id and Active = true are sent with the holder's details. Balance is not part of
                // this update.
                VECashAccountDetailsDto account = new VECashAccountDetailsDto() {
                    Token = transactionData.StoredValueInfo.Barcode,
                    FirstName = transactionData.StoredValueInfo.FirstName,
                    LastName = transactionData.StoredValueInfo.LastName,
                    Email = transactionData.StoredValueInfo.Email,
                    PhoneNumber = transactionData.StoredValueInfo.PhoneNumber,
                    Password = transactionData.StoredValueInfo.PinNumber,
                    Id = transactionData.StoredValueInfo.AccountHolderId,
                    UseEmail = transactionData.StoredValueInfo.isEmailChecked,
                    UsePhone = transactionData.StoredValueInfo.isSMSChecked,
                    Active = true
                };
                request.Content = new StringContent(JsonConvert.SerializeObject(account), Encoding.UTF8, "application/json");
                transactionData.TransactionRequest = JsonConvert.SerializeObject(account);

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result.Length);
                ResultMessage = string.Empty;
                // Success changes only Status; StoredValueInfo is not refreshed from the response.
                if (response.Result.IsSuccessStatusCode) {
                    logger.Info("VECashCard Info Update Success: AccountId: " + transactionData.GetStoredValueVeCashCardNumber(isUSATCard));
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (response.Result.StatusCode == HttpStatusCode.BadRequest || response.Result.StatusCode == HttpStatusCode.Unauthorized) {
                    is400Error = true;
                    logger.Error(string.Format("VECashCard Info Update Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);

                } else {
                    logger.Error(string.Format("VECashCard Info Update Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        public void StoredValueSearchAccount(TransactionData transaction) {
            isVECard = true;
            try {
                is400Error = false;
                HttpRequestMessage request;
                // When a card is being added, the search text is Email if set, else PhoneNumber,
                // else SearchEntry. With Email "" and PhoneNumber "555", the search is for "555".
                // Otherwise SearchEntry is always used.
                if (isAddingNewCard) {
                    if (!string.IsNullOrEmpty(transaction.StoredValueInfo.Email)) {
                        request = GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeQueryValue(transaction.StoredValueInfo.Email) + "&PIN=" + EscapeQueryValue(transaction.StoredValueInfo.PinNumber));
                    } else if (!string.IsNullOrEmpty(transaction.StoredValueInfo.PhoneNumber)) {
                        request = GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeQueryValue(transaction.StoredValueInfo.PhoneNumber) + "&PIN=" + EscapeQueryValue(transaction.StoredValueInfo.PinNumber));
                    } else {
                        request = GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeQueryValue(transaction.StoredValueInfo.SearchEntry) + "&PIN=" + EscapeQueryValue(transaction.StoredValueInfo.PinNumber));

                    }
                } else {
                    request = GetClientRequest(HttpMethod.Get, "/AccountHolders/search?searchString=" + EscapeQueryValue(transaction.StoredValueInfo.SearchEntry) + "&PIN=" + EscapeQueryValue(transaction.StoredValueInfo.PinNumber));

                }
                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();
                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result.Length);
                if (response.Result.IsSuccessStatusCode) {
                    var account = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(data.Result);
                    // StoredValueInfo.Barcode keeps the new card before transaction.Barcode is
                    // replaced by the holder's first token. StoredValueAddNewCardToAccount then
                    // posts that new card and sets Status and saves itself.
                    if (isAddingNewCard) {
                        transaction.StoredValueInfo = new AccountInfo() {
                            AccountId = account.Accounts[0].Id,
                            Balance = (decimal)account.CurrentBalance,
                            Barcode = transaction.Barcode,
                            FirstName = account.FirstName,
                            LastName = account.LastName,
                            PhoneNumber = account.PhoneNumber,
                            Email = account.Email,
                            isSMSChecked = account.UsePhone,
                            isEmailChecked = account.UseEmail
                        };
                        transaction.StoredValueInfo.AccountHolderId = account.Id.ToString();
                        transaction.Barcode = account.Accounts[0].Token;
                        transaction.TransactionMethod = TransactionMethod.Manual;
                        StoredValueAddNewCardToAccount(transaction);
                    } else {

                        // The initializer reads the old StoredValueTransactionType before the new
                        // AccountInfo is assigned, so the type carries over.
                        transaction.StoredValueInfo = new AccountInfo() {
                            AccountHolderId = account.Id.ToString(),
                            Barcode = account.Accounts[0].Token,
                            Balance = (decimal)account.CurrentBalance,
                            FirstName = account.FirstName,
                            LastName = account.LastName,
                            PhoneNumber = account.PhoneNumber,
                            Email = account.Email,
                            isSMSChecked = account.UsePhone,
                            isEmailChecked = account.UseEmail,
                            StoredValueTransactionType = transaction.StoredValueInfo.StoredValueTransactionType
                        };
                        transaction.Barcode = account.Accounts[0].Token;
                        transaction.TransactionMethod = TransactionMethod.Manual;
                        logger
                            .Info(string
                                      .Format("VECashCard GetAccountInfo Success: AccountId: {0} Balance: {1}",
                                              transaction.GetStoredValueVeCashCardNumber(isUSATCard),
                                              account.Accounts[0].CurrentBalance));
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
                else if (response.Result.StatusCode == HttpStatusCode.Forbidden) {
                    // ResultMessage holds the status digits, "403" here, or for example "404" in
                    // the last branch. The 400/401 branch leaves it unchanged.
                    ResultMessage = ((int)response.Result.StatusCode).ToString();
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
                else if (response.Result.StatusCode == HttpStatusCode.BadRequest || response.Result.StatusCode == HttpStatusCode.Unauthorized) {
                    is400Error = true;
                    logger.Error(string.Format("VECashCard GetAccountInfo Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                } else {
                    ResultMessage = ((int)response.Result.StatusCode).ToString();
                    logger.Error(string.Format("VECashCard GetAccountInfo Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }

                // Reached after any handled response, so the next search uses SearchEntry unless a
                // caller sets the flag again.
                isAddingNewCard = false;
            }
            catch (Exception ex) {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        public void StoredValueAddNewCardToAccount(TransactionData transactionData) {
            isVECard = true;

            try {
                // POST with no body; the new card token and kiosk go in the query string.
                var request = GetClientRequest(HttpMethod.Post,
                                               "/AccountHolders/" + transactionData.StoredValueInfo.AccountHolderId + "/accounts?token=" + EscapeQueryValue(transactionData.StoredValueInfo.Barcode) + "&equipmentId=" + kioskName);

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();
                is400Error = false;
                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result.Length);
                ResultMessage = string.Empty;
                isNewCardAddedToAccount = false;
                if (response.Result.IsSuccessStatusCode) {
                    isNewCardAddedToAccount = true;
                    var account = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(data.Result);
                    transactionData.StoredValueInfo = new AccountInfo() {
                        AccountHolderId = account.Id.ToString(),

                        Barcode = transactionData.StoredValueInfo.Barcode,
                        Balance = (decimal)account.CurrentBalance,

                    };
                    // AccountId comes from the account whose Token equals the new card. If none
                    // matches, FirstOrDefault returns null, the .Id access throws, and the catch
                    // logs it.
                    transactionData.StoredValueInfo.AccountId = account.Accounts.Where(x => x.Token == transactionData.StoredValueInfo.Barcode).FirstOrDefault().Id.ToString();
                    transactionData.Token = account.Accounts[0].Token;
                    logger
                        .Info(string
                                  .Format("VECashCard GetAccountInfo Success: AccountId: {0} Balance: {1}",
                                          transactionData.GetStoredValueVeCashCardNumber(isUSATCard), account.Accounts[0].CurrentBalance));
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (response.Result.StatusCode == HttpStatusCode.Forbidden) {
                    // A 403 body's "detail" text is passed to ResultMessage for display.
                    ResultMessage = JObject.Parse(data.Result)["detail"].ToString();
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (response.Result.StatusCode == HttpStatusCode.BadRequest || response.Result.StatusCode == HttpStatusCode.Unauthorized) {
                    is400Error = true;
                    logger.Error(string.Format("VeCashCard Adding New Card Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);

                } else {
                    logger.Error(string.Format("VeCashCard Adding New Card Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        public void StoredValuePinRecover(TransactionData transactionData) {
            isVECard = true;
            try {
                // Asks for a PIN reset for the holder found by SearchEntry. Success only means the
                // request was accepted.
                var request = GetClientRequest(HttpMethod.Get,
                                               "/AccountHolders/createReset?searchString=" + EscapeQueryValue(transactionData.StoredValueInfo.SearchEntry));
                is400Error = false;
                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transactionData.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result.Length);
                ResultMessage = string.Empty;
                if (response.Result.IsSuccessStatusCode) {
                    logger.Info("VECashCard Reset Pin- success. Search entry: " + transactionData.StoredValueInfo.SearchEntry);
                    transactionData.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else if (response.Result.StatusCode == HttpStatusCode.BadRequest || response.Result.StatusCode == HttpStatusCode.Unauthorized) {
                    is400Error = true;
                    logger.Error(string.Format("VeCashCard Reset Pin- Error: ({0} {1})", data.Result, (int)response.Result.StatusCode));
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
                else {
                    logger.Error("VECashCard Reset Pin- Error. Search entry: " + transactionData.StoredValueInfo.SearchEntry);
                    transactionData.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transactionData);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "VECashCard an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transactionData.TransactionId);
            }
        }

        /// <summary>
        /// Handles the VeCashCard purchase functions
        /// </summary>
        public void StoredValueVECardPurchase(TransactionData transaction) {
            isVECard = true;
            try {
                var request = GetClientRequest(HttpMethod.Post,
                                               $"/sales");
                // Assigned once per transaction. ApprovedTermsOfService calls this method again
                // with the same transaction, so the retried sale keeps the same id.
                if (string.IsNullOrEmpty(transaction.TransactionId2)) {
                    transaction.TransactionId2 = Guid.NewGuid().ToString();
                }

                // totalAmount is sent as Sale.GrandTotal. The id is TransactionId2, so a retry is
                // the same sale as far as the request id goes.
                PurchaseVECashDto purchase = new PurchaseVECashDto() {
                    id = Guid.Parse(transaction.TransactionId2),
                    accountToken = transaction.GetStoredValueVeCashCardNumber(isUSATCard),
                    equipmentId = configurationService.GetValue(SettingNames.NAME),
                    saleType = "SALE",

                    totalAmount = transaction.Sale.GrandTotal,
                    transactionDate = transaction.TransactionDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };
                request.Content = new StringContent(JsonConvert.SerializeObject(purchase), Encoding.UTF8, "application/json");
                transaction.TransactionRequest = JsonConvert.SerializeObject(purchase);
                
                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();
                is400Error = false;
                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();

                transaction.TransactionResult += string.Format("({0} {1}) {2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result);
                if (response.Result.IsSuccessStatusCode) {
                    // TransactionId comes from the sale id and BadgeNum from the returned account
                    // token. StoredValueInfo is replaced with the new balance and contact
                    // settings.
                    var result = JsonConvert.DeserializeObject<PurchaseResponseVECASHDto>(data.Result);
                    transaction.TransactionId = result.id.ToString();
                    transaction.BadgeNum = result.accountToken;
                    transaction.StoredValueInfo = new AccountInfo() {
                        Balance = Convert.ToDecimal(result.currentBalance),
                        Email = result.accountHolder.Email,
                        PhoneNumber = result.accountHolder.PhoneNumber,
                        isEmailChecked = result.accountHolder.UseEmail,
                        isSMSChecked = result.accountHolder.UsePhone
                    };
                    logger
                        .Info(string
                                  .Format("StoredValuePurchase Success: New Available Balance: {0}", result.totalAmount));
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    // The sale rows are saved before the transaction record.
                    creditHandlerService.SaveSalesToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);
                }
                else {
                    
                    logger.Error("StoredVECASHCardPurchase Error: " + data.Result);
                    // The phrases are searched in TransactionResult, which also holds text
                    // appended earlier on this transaction. The first match wins, and the 400/401
                    // flag is set only when no phrase matched.
                    if (transaction.TransactionResult.Contains("Insufficient funds")) {
                        transaction.InsufficientFunds = true;
                    }
                    else if (transaction.TransactionResult.Contains("Invalid account token")) {
                        transaction.IsNotRegistered = true;
                    }
                    else if (transaction.TransactionResult.Contains("Terms of Service")) {
                        transaction.IsToSRequired = true;
                        // The terms are fetched before the FAILURE save below, so the saved record
                        // already holds them in StoredValueInfo.TermsDTO.
                        GetTermsOfService(transaction);
                    }
                    else if (response.Result.StatusCode == HttpStatusCode.BadRequest || response.Result.StatusCode == HttpStatusCode.Unauthorized) {
                        is400Error = true;
                        logger.Error(string.Format("VeCashCard Reset Pin- Error: ({0} {1})", response.Result, (int)response.Result.StatusCode));
                    }

                    if (isUSATCard) {
                        transaction.Message = "This is a USATCard";
                    }
                    
                    // Every non-success response ends as FAILURE. The flags set above tell the
                    // caller which kind it was.
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");
            }
            
        }

        /// <summary>
        /// Does not set isVECard; it runs from StoredValueVECardPurchase after that method has set
        /// it.
        /// </summary>
        private void GetTermsOfService(TransactionData transaction) {
            try {
                var request = GetClientRequest(HttpMethod.Get, $"/Terms/Equipment/{kioskName}");
                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transaction.TransactionResult += string.Format("({0} {1}) Length:{2}", (int)response.Result.StatusCode, response.Result.ReasonPhrase, data.Result.Length);


                if (response.Result.IsSuccessStatusCode) {
                    TermsDTO terms = JsonConvert.DeserializeObject<TermsDTO>(data.Result);
                    // StoredValueInfo is created when missing, and the single terms object is
                    // stored as a one-element array. A failed response changes nothing but
                    // TransactionResult.
                    if (transaction.StoredValueInfo == null) {
                        transaction.StoredValueInfo = new AccountInfo();
                    }
                    transaction.StoredValueInfo.TermsDTO = new TermsDTO[] { terms };



                }
            }
            catch (Exception ex) {
                logger.Error(ex, "GetTermsOfService Error - An unhandled exception has occurred while attempting GetTermsOfService");
            }
        }

        /// <summary>
        /// isVECard must already be true, as it is after a stored-value purchase, for the request
        /// to reach the stored-value API. TermsDTO must hold at least one entry, or index 0 throws
        /// and is logged.
        /// </summary>
        public void ApprovedTermsOfService(TransactionData transaction) {
            try {


                var request = GetClientRequest(HttpMethod.Post, $"/Terms/Accept");
                AccountHolderTermsDTO account = new AccountHolderTermsDTO() {
                    token = transaction.Barcode,
                    termsId = transaction.StoredValueInfo.TermsDTO[0].id,

                };
                request.Content = new StringContent(JsonConvert.SerializeObject(account), Encoding.UTF8, "application/json");
                transaction.TransactionRequest = JsonConvert.SerializeObject(account);

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                // Assigning rather than appending clears earlier text. A purchase retried below
                // then checks only this response's text and its own for the decline phrases.
                transaction.TransactionResult = string.Format("({0} {1})", (int)response.Result.StatusCode, response.Result.ReasonPhrase);


                if (response.Result.IsSuccessStatusCode) {
                    // For account flows the terms are cleared and the type is set to REGISTER with
                    // SUCCESS, but nothing is saved here. Other types retry the purchase, which
                    // saves its own result.
                    if (transaction.TransactionType == TransactionType.Account) {
                        transaction.StoredValueInfo.TermsDTO = new TermsDTO[0];
                        transaction.StoredValueInfo.StoredValueTransactionType = StoredValueTransactionType.REGISTER;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    } else {
                        StoredValueVECardPurchase(transaction);
                    }
                }
            }
            catch (Exception ex) {
                logger.Error(ex, "GetTermsOfService Error - An unhandled exception has occurred while attempting GetTermsOfService");
            }
        }

        /// <summary>
        /// Instructs Heartland to submit a credit reversal or financial reversal.
        /// </summary>
        public void CreditReversal(TransactionData transaction) {
            // Sets the flag on the heartland object before delegating, like the Reversal branch of
            // ProcessTransaction.
            heartland.isVECard = true;
            heartland.CreditReversal(transaction);
        }

        /// <summary>
        /// These capability answers are constant and do not depend on configuration or card state.
        /// </summary>
        public bool HasPromotionCodes() {
            return false;
        }

        public bool HasFingerprint() {
            return true;
        }

        public bool HasOfflineCC() {
            return true;
        }

        public bool HasNFC() {
            return true;
        }

        public bool DeviceDriven() {
            return false;
        }

        /// <summary>
        /// Reports isVECard as the last classification or API call left it, so the answer changes
        /// from call to call.
        /// </summary>
        public bool HasAccountManagement() {
            if (isVECard) {
                return true;
            }
            return false;
        }
        #endregion
    }
}
