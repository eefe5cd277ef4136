/*
 * Routes kiosk payment transactions by TransactionType to one of two back ends. Card work (verify,
 * auth, sale, add-to-batch, reversal, batch close, credential test) goes to a SOAP gateway, and
 * stored value work goes to one of two REST services chosen by the isVECard field.
 * ProcessTransaction is the entry point: it adjusts the method, reloads the prefix list, records
 * an attempt and dispatches. Each operation builds a request, blocks on the call, appends the raw
 * reply to TransactionResult, sets Status and persists through ICreditHandlerService.
 * GetClientRequest reads isVECard and creates the shared HttpClient, so the flag must be set
 * before a REST request is built.
 */
using Newtonsoft.Json;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler.HeartlandPortico;
using DataModel;
using Service.CreditHandler.UsConnect;
using Service.CreditHandler.VeCash;
using Service.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using DeclinedResponseDto = Service.CreditHandler.UsConnect.DeclinedResponseDto;

namespace Service.CreditHandler
{
    /// <summary>
    /// Fields such as isVECard, isUSAT, uri and veCardPrefix are overwritten by calls and keep
    /// their values afterwards, so a value set by one call is seen by the next call on the same
    /// instance.
    /// </summary>
    public class Heartland : ICreditHandlerClient
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read once in the constructor from the NAME setting and sent as device_serial_number in
        /// the purchase, reload and reversal bodies.
        /// </summary>
        private string kioskName;
        /// <summary>
        /// Read once at construction, defaulting to false; StoredValueLoad uses it to mark a
        /// still-pending dependent credit sale as Offline.
        /// </summary>
        private bool offlineCC;
        private CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Six-character prefix compared with the first six characters of the stored value number.
        /// On a match, purchase and account lookups send "quadbb~" plus the first 15 characters
        /// instead of the plain number. GetCardDataType also treats swiped cards with this prefix
        /// as stored value.
        /// </summary>
        private static string QUADPREFIX = "585710";
        /// <summary>
        /// Selects the service in GetClientRequest: false uses the non-VE URI with the raw token
        /// header, true uses the cash card URI with the bearer webToken. IsBarcodePayment and the
        /// Sale and Account branches of ProcessTransaction set it; other branches reuse whatever
        /// value was left.
        /// </summary>
        public bool isVECard = false;
        /// <summary>
        /// When true at an approved CreditSale, the approval is recorded on a new ReloadTransaction
        /// with SUCCESS instead of on the sale's own Status. The flag is then cleared, so it
        /// applies to one approved sale only.
        /// </summary>
        public bool isUSAT;
        private string uri;
        /// <summary>
        /// Bearer token for VE requests, read once in the constructor. The non-VE token is read on
        /// every request, so only that one picks up setting changes without a new instance.
        /// </summary>
        private string webToken;
        /// <summary>
        /// Rebuilt from the comma-separated prefix setting on every IsBarcodePayment and
        /// ProcessTransaction call.
        /// </summary>
        List<string> veCardPrefix;
        public string StoredValueName { get; private set; }

        /// <summary>
        /// Created on the first GetClientRequest call and reused for all later REST requests. Every
        /// REST method calls GetClientRequest before SendAsync, which is what creates it.
        /// </summary>
        private HttpClient client = null;
        private Configuration.IConfigurationService configurationService;
        ICreditHandlerService creditHandlerService;

        /// <summary>
        /// Only these four settings are cached. Every other setting (endpoints, credentials,
        /// prefixes, encryption version, non-VE token) is read again at the point of use.
        /// </summary>
        public Heartland(Configuration.IConfigurationService configurationService, ICreditHandlerService creditHandlerService)
        {
            StoredValueName = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_STOREDVALUENAME);
            kioskName = configurationService.GetValue(Configuration.Enums.SettingNames.NAME);
            offlineCC = configurationService.GetValue(Configuration.Enums.SettingNames.CREDITHANDLER_OFFLINECREDITCARDSALES, false);
            webToken = configurationService.GetValue(SettingNames.STOREDVALUECARD_WEBTOKEN);
            this.configurationService = configurationService;
            this.creditHandlerService = creditHandlerService;
        }

        #region VE Card Payment Methods
        /// <summary>
        /// Builds a new SOAP client on each call, using SOAP 1.2 text encoding over HTTPS. Buffer
        /// and message limits are raised to Int32.MaxValue so large replies are not rejected for
        /// size. It returns null when the endpoint setting is empty or construction throws;
        /// SendMessage then returns null, and callers that read the reply throw into their own
        /// catch.
        /// </summary>
        public PosGatewayInterfaceClient GetClient()
        {
            PosGatewayInterfaceClient gatewayClient = null;

            try
            {
                string endpoint = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_URI);
                if (!string.IsNullOrEmpty(endpoint))
                {
                    // Assigning SecurityProtocol makes TLS 1.2 the only enabled protocol for every
                    // ServicePointManager connection in the process, not just this client.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    var httpsBE = new HttpsTransportBindingElement();
                    httpsBE.MaxBufferSize = Int32.MaxValue;
                    httpsBE.MaxReceivedMessageSize = Int32.MaxValue;
                    var textBE = new TextMessageEncodingBindingElement() { MessageVersion = MessageVersion.Soap12 };
                    var customBinding = new CustomBinding(textBE, httpsBE);

                    var endpointAddress = new EndpointAddress(endpoint);
                    gatewayClient = new PosGatewayInterfaceClient(customBinding, endpointAddress);
                }
                else
                {

                    // No client is built, so the null return travels back through SendMessage to
                    // the caller.
                    logger.Error("Heartland missing credentials necessary to connect to service");

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while Creating Heartland client");
            }


            return gatewayClient;

        }

        #endregion
        #region US Connect Methods
        /// <summary>
        /// Builds, but does not send, a request for the service chosen by isVECard, and creates the
        /// shared HttpClient on first use. Non-VE: the URI is the base setting plus action, and any
        /// queryString is ignored. VE: the cash card base plus action gets api-version=3.1 followed
        /// by the caller's escaped pairs; with a null queryString no query string is appended at
        /// all. Example: base "B/", action "sales", pairs {from: "a b"} give
        /// "B/sales?api-version=3.1&amp;from=a%20b".
        /// </summary>
        public HttpRequestMessage GetClientRequest(HttpMethod method, string action, Dictionary<string, string> queryString = null)
        {
            HttpRequestMessage request = null;
            Uri requestURI;
            var sb = new StringBuilder();
            if (!isVECard)
            {
                uri = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTURI);
                requestURI = new Uri(uri + action);
            }
            else
            {
                uri = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_URI);
                var defaultQueryString = new Dictionary<string, string>()
                {
                    { "api-version", "3.1" }
                };
                if (queryString != null)
                {
                    // Concat followed by ToDictionary throws ArgumentException if the caller also
                    // passes an api-version key. This runs before the try block below, so that
                    // exception reaches the calling method.
                    defaultQueryString =
                        defaultQueryString.Concat(queryString)
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                    var first = true;
                    foreach (var kvp in defaultQueryString)
                    {
                        if (!first)
                        {
                            sb.Append("&");
                        }
                        else
                        {
                            sb.Append("?");
                        }
                        sb.AppendFormat("{0}={1}",
                                        Uri.EscapeDataString(kvp.Key),
                                        Uri.EscapeDataString(kvp.Value));

                        first = false;
                    }
                }
                requestURI = new Uri(uri + action + sb.ToString());
            }
            try
            {
                // Read on every call and used as the whole Authorization header value for non-VE
                // requests, with no scheme prefix; VE requests use "Bearer " plus the cached
                // webToken instead.
                string accessToken = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USCONNECTTOKEN);

                if (client == null)
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // The HttpClient lives as long as the instance, so DNS results are refreshed
                    // every minute. Together with the one-minute connection lease set below, this
                    // lets a change in the endpoint's address be picked up. DnsRefreshTimeout is
                    // process-wide.
                    ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                    client = new HttpClient(new HttpClientHandler() { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });                 
                }

                if (!uri.EndsWith("/"))
                {
                    uri += "/";
                }
                request = new HttpRequestMessage(method, requestURI);

                if (!isVECard)
                {
                    request.Headers.Add("Authorization", accessToken);
                    request.Headers.Add("Accept", "application/json");
                }
                else
                {
                    request.Headers.Add("Authorization", "Bearer " + webToken);
                }

                // Limits each pooled connection to this URI's service point to one minute, pairing
                // with the DNS refresh above.
                ServicePointManager.FindServicePoint(requestURI).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception occurred while creating a request " + uri + action);
            }

            // On any exception inside the try the error is logged and null is returned; the
            // caller's SendAsync then throws and lands in the caller's own catch.
            return request;

        }

        /// <summary>
        /// Looks up a non-VE account by GET migrate/account/{number} and appends the status and
        /// body length, not the body, to TransactionResult. On success it fills StoredValueInfo
        /// with the available balance and the Active, Points_Balance and Current_Balance
        /// attributes. A success or a decline sets Status and saves; only an exception leaves
        /// Status untouched.
        /// </summary>
        public void StoredValueAccountDetails(TransactionData transaction)
        {
            try
            {
                var Barcode = transaction.GetStoredValueCardNumber();
                // Substring(0, 6) throws for a number shorter than six characters, and the
                // QUADPREFIX rewrite needs at least 15; either exception is caught below. Example:
                // a 19-character number starting with QUADPREFIX is sent as "quadbb~" plus its
                // first 15 characters.
                if (Barcode.Substring(0, 6) == QUADPREFIX)
                {
                    Barcode = "quadbb~" + Barcode.Substring(0, 15);
                }
                HttpRequestMessage request = GetClientRequest(HttpMethod.Get, "migrate/account/" + Barcode);

                // Wait blocks the calling thread until the reply arrives; network failures surface
                // as AggregateException from Wait or Result and are caught below.
                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) Length:{data.Result.Length}";

                if (response.Result.IsSuccessStatusCode)
                {
                    // Text before the first "{" is skipped before parsing. A body with no "{"
                    // gives IndexOf -1, and Substring(-1) throws ArgumentOutOfRangeException,
                    // which is caught below.
                    AccountDetailsDto account = JsonConvert.DeserializeObject<AccountDetailsDto>(data.Result.Substring(data.Result.IndexOf("{")));
                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = account.account_Id,
                        Balance = account.available_balance,
                        Attributes = new Dictionary<string, string>()
                        {
                            {"Active", account.active.ToString()},
                            {"Points_Balance", account.points_balance.ToString()},
                            {"Current_Balance", account.current_balance.ToString()}
                        }
                    };
                    logger.Info($"UsConnect GetAccountInfo Success: AccountId: {account.account_Id} Balance: {account.available_balance} Active: {account.active.ToString()} Points Balance: {account.points_balance}");
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    DeclinedResponseDto errorMsg = JsonConvert.DeserializeObject<DeclinedResponseDto>(data.Result.Substring(data.Result.IndexOf("{")));
                    logger.Error($"UsConnect GetAccountInfo Error: ({response.Result.StatusCode} {response.Result.ReasonPhrase}) {errorMsg.code}: {errorMsg.message}");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);

                }
            }
            catch (Exception ex)
            {
                // Status is not changed and nothing is saved here; ProcessTransaction's final
                // check turns a transaction still at PROCESSING into SUBMITTED.
                logger.Error(ex, "UsConnect an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// VE counterpart of the account lookup: GET Accounts/{number}/AccountHolder with the
        /// bearer token, so isVECard must already be true, as ProcessTransaction's Account branch
        /// ensures. Only AccountId and Balance are filled; no attributes are added.
        /// </summary>
        public void StoredValueVECardAccountDetails(TransactionData transaction)
        {
            try
            {

                HttpRequestMessage request = GetClientRequest(HttpMethod.Get, "Accounts/" + transaction.GetStoredValueCardNumber() + "/AccountHolder");

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) Length:{data.Result.Length}";

                if (response.Result.IsSuccessStatusCode)
                {
                    // The success body is parsed whole, while the error body below is first
                    // trimmed to its first "{". CurrentBalance is cast to decimal for Balance.
                    VECashAccountDetailsDto account = JsonConvert.DeserializeObject<VECashAccountDetailsDto>(data.Result);
                    transaction.StoredValueInfo = new AccountInfo()
                    {
                        AccountId = account.Id.ToString(),
                        Balance = (decimal)account.CurrentBalance
                    };
                    logger.Info($"UsConnect GetAccountInfo Success: AccountId: {transaction.GetStoredValueCardNumber()} Balance: {account.CurrentBalance}");
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                } 
                else
                {
                    VeCash.DeclinedResponseDto errorMsg = JsonConvert.DeserializeObject<VeCash.DeclinedResponseDto>(data.Result.Substring(data.Result.IndexOf("{")));
                    logger.Error($"UsConnect GetAccountInfo Error: ({response.Result.StatusCode} {response.Result.ReasonPhrase}) {errorMsg.code}: {errorMsg.message}");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "UsConnect an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Serves NetworkCheck: any HTTP reply, including an error status, counts as reachable and
        /// yields a single "Pass" entry. Only an exception yields "False" with a message. Status is
        /// not set and nothing is saved. The base URI comes from whichever isVECard value an
        /// earlier call left.
        /// </summary>
        public Dictionary<string, string> StoredValueAccountDetailsNetwork(TransactionData transaction)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Get, "migrate/account/" + transaction.GetStoredValueCardNumber());

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) Length:{data.Result.Length}";
                result.Add("Pass", "Pass");
            }
            catch (Exception ex)
            {
                // Reports the message from at most two inner levels down. Example: an
                // AggregateException wrapping an HttpRequestException that wraps a WebException
                // reports the WebException's message; an exception with no inner one reports its
                // own.
                result.Add("False", (ex.InnerException?.InnerException ?? ex.InnerException ?? ex).Message);
            }
            return result;
        }

        /// <summary>
        /// Sends a non-VE purchase as POST migrate/purchase, with one ItemDto per sale item. On
        /// success TransactionId becomes the service's transaction_id, StoredValueInfo gets the new
        /// balances, and both sales and transaction rows are saved. On a decline Status becomes
        /// FAILURE and InsufficientFunds may be set.
        /// </summary>
        public void StoredValuePurchase(TransactionData transaction)
        {
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/purchase");

                // Per item, price is Price + Deposit - Discount + Fee, not multiplied by quantity.
                // Tax is that price times the sum of the four rates, rounded to cents away from
                // zero, or 0 when the rates sum to 0 or less. Example: Price 1.00, Deposit 0.05,
                // Discount 0.10, Fee 0 and rates 0.07 and 0.0125 give price 0.95 and tax 0.0665 +
                // 0.011875 = 0.078375, rounded to 0.08.
                ItemDto[] receiptItems = transaction.Sale.SaleItems.Select(x => new ItemDto()
                {
                    barcode = x.ScannedBarcode,
                    price = x.Price + x.Deposit - x.Discount + x.Fee,
                    deposit = x.Deposit,
                    description = x.ProductName,
                    tax = (x.TaxRate1 + x.TaxRate2 + x.TaxRate3 + x.TaxRate4 > 0 ? Math.Round((x.Price + x.Deposit - x.Discount + x.Fee) * x.TaxRate1 + 
                    (x.Price + x.Deposit - x.Discount + x.Fee) * x.TaxRate2 + 
                    (x.Price + x.Deposit - x.Discount + x.Fee) * x.TaxRate3 + 
                    (x.Price + x.Deposit - x.Discount + x.Fee) * x.TaxRate4, 2, MidpointRounding.AwayFromZero) : 0.00M),
                    quantity = x.Quantity

                }).ToArray();

                // Generated only when empty, so a retry of the same transaction sends the same
                // external_reference_id.
                if (string.IsNullOrEmpty(transaction.TransactionId2))
                    transaction.TransactionId2 = Guid.NewGuid().ToString();

                var Barcode = transaction.GetStoredValueCardNumber();
                PurchaseDto purchase = new PurchaseDto()
                {
                   device_serial_number = kioskName,
                   external_reference_id = transaction.TransactionId2,
                };

                // Same QUADPREFIX rule as the account lookup: matching numbers go in account_info,
                // all others in card_number.
                if (Barcode.Substring(0, 6) == QUADPREFIX)
                {
                    purchase.account_info = "quadbb~" + Barcode.Substring(0,15);
                }
                else
                {
                    purchase.card_number = Barcode;
                }

                purchase.items = receiptItems;
                // The body is serialized before card_number is replaced on the next line, so the
                // service receives the real number and only the TransactionRequest copy carries
                // the placeholder. The placeholder says BARCODE when transaction.Barcode is
                // non-empty and CARD_SWIPE otherwise.
                request.Content = new StringContent(JsonConvert.SerializeObject(purchase), Encoding.UTF8, "application/json");

                purchase.card_number = (transaction.Barcode?.Length > 0 ? "**** BARCODE ****" : "**** CARD_SWIPE ****");
                transaction.TransactionRequest = JsonConvert.SerializeObject(purchase);

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                // Unlike the account lookups, the full reply body is appended here, not just its
                // length.
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {data.Result}";
                
               

                if (response.Result.IsSuccessStatusCode)
                {
                    PurchaseResponseDto purchaseResult = JsonConvert.DeserializeObject<PurchaseResponseDto>(data.Result.Substring(data.Result.IndexOf("{")));
                    transaction.TransactionId = purchaseResult.transaction_id.ToString();
                    transaction.StoredValueInfo = new AccountInfo() { 
                        AccountId = purchaseResult.account_id, 
                        Balance = purchaseResult.new_available_balance,
                        Attributes = new Dictionary<string, string>() { { "Points_Balance", purchaseResult.new_points_balance.ToString() } } 
                    };
                    logger.Info($"StoredValuePurchase Success: AccountId: {purchaseResult.account_id} New Available Balance: {purchaseResult.new_available_balance}  New Points Balance: {purchaseResult.new_points_balance}");

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveSalesToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);

                }
                else
                {
                    DeclinedResponseDto errorMsg = JsonConvert.DeserializeObject<DeclinedResponseDto>(data.Result.Substring(data.Result.IndexOf("{")));
                    logger.Error($"StoredValuePurchase Error: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {errorMsg.code}: {errorMsg.message}");

                    // The test runs on the accumulated TransactionResult, which includes the reply
                    // body just appended as well as any text left from earlier attempts.
                    if (transaction.TransactionResult.Contains("Insufficient Funds"))
                    {
                        transaction.InsufficientFunds = true;
                    }

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);

                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");

            }
        }

        /// <summary>
        /// VE purchase: POST /sales with a PurchaseVECashDto carrying the sale's GrandTotal and the
        /// card number as accountToken. isVECard must already be true so GetClientRequest picks the
        /// VE base and bearer header. On success TransactionId and BadgeNum come from the reply,
        /// and both sales and transaction rows are saved.
        /// </summary>
        public void StoredValueVECardPurchase(TransactionData transaction)
        {
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "/sales");


                ItemDto[] receiptItems = transaction.Sale.SaleItems.Select(x => new ItemDto()
                {
                    barcode = x.ScannedBarcode,
                    price = x.Price - x.Discount + x.Fee,
                    deposit = x.Deposit,
                    description = x.ProductName,
                    tax = (x.TaxRate1 + x.TaxRate2 + x.TaxRate3 + x.TaxRate4 > 0 ? Math.Round((x.Price - x.Discount + x.Fee) * x.TaxRate1 + (x.Price - x.Discount + x.Fee) * x.TaxRate2 + (x.Price - x.Discount + x.Fee) * x.TaxRate3 + (x.Price - x.Discount + x.Fee) * x.TaxRate4, 2, MidpointRounding.AwayFromZero) : 0.00M),
                    quantity = x.Quantity

                }).ToArray();

                // Guid.Parse below needs TransactionId2 to hold a GUID string. A non-GUID value
                // left by an earlier step, such as the numeric timestamp CreditSale stores there,
                // makes it throw FormatException, which is caught below.
                if (string.IsNullOrEmpty(transaction.TransactionId2))
                    transaction.TransactionId2 = Guid.NewGuid().ToString();

                // The id is TransactionId2, so a retry of the same transaction sends the same id.
                PurchaseVECashDto purchase = new PurchaseVECashDto()
                {
                    id = Guid.Parse(transaction.TransactionId2),
                    accountToken = transaction.GetStoredValueCardNumber(),
                    equipmentId = configurationService.GetValue(SettingNames.NAME),
                    saleType = "SALE",
                    totalAmount = transaction.Sale.GrandTotal,
                    transactionDate = transaction.TransactionDate.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };

                request.Content = new StringContent(JsonConvert.SerializeObject(purchase), Encoding.UTF8, "application/json");

                transaction.TransactionRequest = JsonConvert.SerializeObject(purchase);

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {data.Result}";
       
                if (response.Result.IsSuccessStatusCode)
                {
                    // The success body is parsed whole, and Balance comes from currentBalance
                    // through Convert.ToDecimal.
                    PurchaseResponseVECASHDto purchaseResult = JsonConvert.DeserializeObject<PurchaseResponseVECASHDto>(data.Result);
                    transaction.TransactionId = purchaseResult.id.ToString();
                    transaction.BadgeNum = purchaseResult.accountToken;
                    transaction.StoredValueInfo = new AccountInfo() { Balance = Convert.ToDecimal(purchaseResult.currentBalance) };
                    logger.Info($"StoredValuePurchase Success: New Available Balance: {purchaseResult.totalAmount}");

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveSalesToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);

                }
                else
                {
                    // The raw error body is logged without parsing, so a non-JSON error reply does
                    // not throw here the way the non-VE methods' parsing can.
                    logger.Error($"StoredVECASHCardPurchase Error: " + data.Result);


                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");
            }
        }

        /// <summary>
        /// Loads money onto a stored value card in up to two phases. If a credit swipe pays for the
        /// reload and no ReloadTransaction exists yet, a dependent credit sale for ReloadAmount is
        /// created, saved and submitted first. The load itself is sent only for cash loads or once
        /// that dependent sale has status SUCCESS. A failed dependent sale fails this transaction,
        /// and a pending one leaves the load for a later attempt.
        /// </summary>
        public void StoredValueLoad(TransactionData transaction)
        {
            try
            {
                if (transaction.ReloadAmount > 0)
                {

                    // The dependent sale is created only when ReloadTransaction is null, so later
                    // attempts re-check the existing child's status instead of charging the card
                    // again.
                    if (transaction.ReloadTransaction == null &&
                        transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).Any())
                    {
                        // Swipes are classified first so the CardType filters here and in the
                        // child's CardSwipes see current types.
                        transaction.CardSwipes.ForEach(x => GetCardDataType(x));
      
                        // The child is a one-item CreditSale of ReloadAmount that copies the
                        // parent's Id. Its own ReloadAmount is non-zero, which keeps CreditSale
                        // from writing sales rows for it.
                        transaction.ReloadTransaction = new TransactionData()
                        {
                            CardSwipes = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).ToList(),
                            Status = CreditHandlerTransactionStatus.SUBMITTED,
                            TransactionMethod = TransactionMethod.CreditSale,
                            Sale = new Sale()
                            {
                                TransactionDate = DateTime.Now,
                                PaymentTypeId = PaymentTypes.CreditCard,
                                GrandTotal = transaction.ReloadAmount,
                                SaleItems = new List<SaleItem>()
                                {
                                    new SaleItem()
                                    {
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


                        creditHandlerService.SaveToDB(transaction?.ReloadTransaction);
                        // ReloadTransactionId is read only after SaveToDB has run on the child.
                        transaction.ReloadTransactionId = transaction.ReloadTransaction.Id;
                        // The parent's Sale is replaced by the child's one-item reload sale.
                        transaction.Sale = transaction.ReloadTransaction.Sale;
                        // The status check below runs straight after this call, so the load goes
                        // out in this same call only if submission has already set the child to
                        // SUCCESS.
                        creditHandlerService.SubmitTransaction(transaction.ReloadTransaction);
                    }

                    var sendReload = false;
                    if (string.IsNullOrEmpty(transaction.TransactionId2))
                        transaction.TransactionId2 = Guid.NewGuid().ToString();

                    ReloadDto reload = new ReloadDto()
                    {
                        card_number = transaction.GetStoredValueCardNumber(),
                        external_reference_id = transaction.TransactionId2,
                        amount = transaction.ReloadAmount,
                        device_serial_number = kioskName,
                    };

                    if (transaction.TransactionMethod == TransactionMethod.CashLoadServer)
                    {
                        reload.load_type = "cash";
                        sendReload = true;
                    }
                    else if (transaction.ReloadTransaction?.Status != CreditHandlerTransactionStatus.FAILURE)
                    {
                        reload.load_type = "card";

                        if (transaction.ReloadTransaction?.Status == CreditHandlerTransactionStatus.SUCCESS)
                        {
                            sendReload = true;
                            logger.Info($"Heartland Reload: ID:{transaction.Id} Dependent Credit Card Transaction has been approved ID:{transaction.ReloadTransactionId} Amount:{transaction.ReloadTransaction.ReloadAmount:c}");
                        }
                        else if (offlineCC && transaction.ReloadTransaction != null)
                        {
                            // Only the child's Offline flag changes; it is not saved here and the
                            // load is not sent.
                            transaction.ReloadTransaction.Offline = true;
                        }
                    }
                    else
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.TransactionResult += $"Heartland Reload Failure: Dependent CreditSale transaction ID:({transaction.ReloadTransaction.Id}) failure";
                        creditHandlerService.SaveToDB(transaction);
                    }

                    // sendReload is true only for a cash load or a child at SUCCESS.
                    if (sendReload)
                    {
                        SendReload(transaction, reload);
                    }
                }
                else
                {
                    // Reached when ReloadAmount is zero or negative.
                    logger.Error($"StoredValueLoad Error - No Reload Amount specified");

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }



            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValueLoad Error - An unhandled exception has occurred while trying to reload a stored value card");
            }
        }

        /// <summary>
        /// Posts a prebuilt ReloadDto to migrate/load. The base URI follows the current isVECard
        /// value, which the Load branch of ProcessTransaction does not set. On success
        /// StoredValueInfo and TransactionId come from the reply, parsed as a PurchaseResponseDto,
        /// and SaveReloadToDB runs before SaveToDB. A decline sets FAILURE; an exception is only
        /// logged.
        /// </summary>
        public void SendReload(TransactionData transaction, ReloadDto reload)
        {
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/load");

                request.Content = new StringContent(JsonConvert.SerializeObject(reload), Encoding.UTF8, "application/json");

                // The request body already holds the real card number. The placeholder only
                // affects the copy kept in TransactionRequest.
                reload.card_number = (transaction.Barcode?.Length > 0 ? "**** BARCODE ****" : "**** CARD_SWIPE ****");
                transaction.TransactionRequest = JsonConvert.SerializeObject(reload);

                var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();

                var data = response.Result.Content.ReadAsStringAsync();
                data.Wait();
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {data.Result}";
               

                if (response.Result.IsSuccessStatusCode)
                {
                    PurchaseResponseDto reloadResult = JsonConvert.DeserializeObject<PurchaseResponseDto>(data.Result.Substring(data.Result.IndexOf("{")));

                    logger.Info($"Heartland Reload Success: AccountId: {reloadResult.account_id} New Available Balance: {reloadResult.new_available_balance}  New Points Balance: {reloadResult.new_points_balance}");

                    transaction.StoredValueInfo = new AccountInfo() { AccountId = reloadResult.account_id, Balance = reloadResult.new_available_balance };
                    transaction.TransactionId = reloadResult.transaction_id.ToString();
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                    creditHandlerService.SaveReloadToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);

                }
                else
                {
                    DeclinedResponseDto errorMsg = JsonConvert.DeserializeObject<DeclinedResponseDto>(data.Result.Substring(data.Result.IndexOf("{")));
                    logger.Error($"Heartland Reload Failure: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase})  {errorMsg.code}: {errorMsg.message}");

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Redeems transaction.PromoCode through POST migrate/redeem/promotion; with an empty
        /// PromoCode nothing is sent, set or saved. On success the new balance and a
        /// Redeemed_Credit attribute are stored. A decline or any exception sets FAILURE and saves,
        /// unlike the purchase and load methods, whose catch only logs.
        /// </summary>
        public void StoredValueRedeemPromoCode(TransactionData transaction)
        {
            try
            {
                if (!string.IsNullOrEmpty(transaction.PromoCode))
                {
                    HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/redeem/promotion");

                    // A non-empty Barcode is sent as oan; otherwise the stored value number goes
                    // as card. The null member is dropped by NullValueHandling.Ignore, so the body
                    // carries exactly one of the two.
                    RedeemPromoCodeDto promotionCode = new RedeemPromoCodeDto()
                    {
                        promo_code = transaction.PromoCode,
                        card = (string.IsNullOrEmpty(transaction.Barcode) ? transaction.GetStoredValueCardNumber() : null),
                        oan = (!string.IsNullOrEmpty(transaction.Barcode) ? transaction.Barcode : null)
                    };

                    request.Content = new StringContent(JsonConvert.SerializeObject(promotionCode, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");

                    // Both fields get placeholders in the stored copy. That copy is serialized
                    // without Ignore, so it shows both fields even though only one was sent.
                    promotionCode.card = "**** CARD_SWIPE ****";
                    promotionCode.oan  = "**** BARCODE ****";
                    transaction.TransactionRequest = JsonConvert.SerializeObject(promotionCode);


                    var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    response.Wait();

                    var data = response.Result.Content.ReadAsStringAsync();
                    data.Wait();
                    transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {data.Result}";


                    if (response.Result.IsSuccessStatusCode)
                    {
                        // The success body is parsed whole, with no trimming to the first "{".
                        RedeemPromoCodeResponseDto redeemCode = JsonConvert.DeserializeObject<RedeemPromoCodeResponseDto>(data.Result);
                        logger.Info($"Heartland Reload Success: Redeemed Code: {redeemCode.redeemed_code} Redeemed Credit: {redeemCode.redeemed_credit} New Balance: {redeemCode.new_balance}");
                        transaction.StoredValueInfo = new AccountInfo() { Balance = redeemCode.new_balance, Attributes = new Dictionary<string, string>() { { "Redeemed_Credit", redeemCode.redeemed_credit.ToString() } } };
                        transaction.TransactionId = redeemCode.transaction_id.ToString();
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        creditHandlerService.SaveToDB(transaction);
                    }
                    else
                    {
                        DeclinedResponseDto errorMsg = JsonConvert.DeserializeObject<DeclinedResponseDto>(data.Result.Substring(data.Result.IndexOf("{")));
                        logger.Error($"StoredValueRedeemPromoCode Error: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase})  {errorMsg.code}: {errorMsg.message}");

                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValueRedeemPromoCode Error - An unhandled exception has occurred while trying to redeem a promo code");
                transaction.TransactionResult += "Error - An unhandled exception has occurred while trying to redeem a promo code";
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Reverses a stored value purchase whose id is in TransactionId; with an empty
        /// TransactionId nothing happens. A new TransactionId2 is generated on every call, so each
        /// attempt sends a fresh external_reference_id. original_external_reference_id is the
        /// current TransactionId, and the original type is always "purchase".
        /// </summary>
        public void StoredValueReversal(TransactionData transaction)
        {
            try
            {
                if (!string.IsNullOrEmpty(transaction.TransactionId))
                {
                    HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/reversal");

                    transaction.TransactionId2 = Guid.NewGuid().ToString();

                    ReversalDto reversal = new ReversalDto()
                    {
                        external_reference_id = transaction.TransactionId2,
                        original_external_reference_id = transaction.TransactionId,
                        original_transaction_type = "purchase",
                        device_serial_number = kioskName,
                    };
                    // The stored TransactionRequest is the exact body sent, since the body holds
                    // no card number to mask.
                    transaction.TransactionRequest = JsonConvert.SerializeObject(reversal, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

                    request.Content = new StringContent(transaction.TransactionRequest, Encoding.UTF8, "application/json");

                    var response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    response.Wait();

                    var data = response.Result.Content.ReadAsStringAsync();
                    data.Wait();
                    transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {data.Result}";

                    if (response.Result.IsSuccessStatusCode)
                    {
                        ReversalResponseDto reversalResult = JsonConvert.DeserializeObject<ReversalResponseDto>(data.Result);
                        logger.Info($"Reversal Success: TXID: {reversalResult.transaction_id} Transaction Amount: {reversalResult.net_transaction_amount} New Balance: {reversalResult.new_available_balance}");
                        // After this line TransactionId names the reversal, so running this method
                        // again on the same object would refer to the reversal rather than to the
                        // purchase.
                        transaction.TransactionId = reversalResult.transaction_id.ToString();
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                        creditHandlerService.SaveToDB(transaction);
                        
                    }
                    else
                    {
                        DeclinedResponseDto errorMsg = JsonConvert.DeserializeObject<DeclinedResponseDto>(data.Result.Substring(data.Result.IndexOf("{")));
                        logger.Error($"StoredValueReversal Error: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase})  {errorMsg.code}: {errorMsg.message}");

                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        creditHandlerService.SaveToDB(transaction);

                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "StoredValueReversal Error - An unhandled exception has occurred");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Makes no network call. It succeeds only when StoredValueInfo is already set, for example
        /// by an earlier account lookup, and then stores the stored value number as Token. When
        /// StoredValueInfo is null, Status is left as is and nothing is saved.
        /// </summary>
        public void RegisterToken(TransactionData transaction)
        {
            try
            {


                if (transaction.StoredValueInfo != null)
                {
                    logger.Info($"USConnect Register Token: {transaction.Id} Success");

                    transaction.Token = transaction.GetStoredValueCardNumber();

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "USConnect an unhandled exception has occurred while trying to RegisterToken on Transaction:" + transaction.TransactionId);
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }
        /// <summary>
        /// Makes no network call and does not clear Token. It marks SUCCESS only when both
        /// StoredValueInfo and Token are present; otherwise it changes and saves nothing.
        /// </summary>
        public void UnregisterToken(TransactionData transaction)
        {
            try
            {
                if (transaction.StoredValueInfo != null && transaction.Token != null)
                {
                    logger.Info($"USConnect Unregister Token: {transaction.Id} Success");

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    creditHandlerService.SaveToDB(transaction);

                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "USConnect an unhandled exception has occurred while trying to Unregister token on Transaction:" + transaction.TransactionId);
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                creditHandlerService.SaveToDB(transaction);
            }
        }

        #endregion
        #region Credit Card Methods
        /// <summary>
        /// Wraps a gateway transaction in a PosRequest whose header is rebuilt from settings on
        /// each call, with DeviceId, LicenseId and SiteId defaulting to 0. An exception while
        /// building is logged and may leave the client or request null. DoTransaction runs outside
        /// the try, so gateway errors propagate to the caller, and a null client makes this return
        /// null.
        /// </summary>
        private PosResponse SendMessage(PosRequestVer10Transaction transaction, long clientTxnId = 0)
        {
            PosGatewayInterfaceClient client = null;
            PosRequest request = null;

            try
            {
                client = GetClient();

                request = new PosRequest();
                request.Ver10 = new PosRequestVer10();
                request.Ver10.Header = new PosRequestVer10Header();
                request.Ver10.Header.DeveloperID = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_DEVELOPERID);
                request.Ver10.Header.VersionNbr = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_VERSIONNBR);
                request.Ver10.Header.DeviceId = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_DEVICEID, 0);
                request.Ver10.Header.LicenseId = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_LICENSEID, 0);
                request.Ver10.Header.Password = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_PASSWORD);
                request.Ver10.Header.UserName = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_USERNAME);
                request.Ver10.Header.SiteId = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_SITEID, 0);
                // CreditAuth and CreditSale pass their numeric TransactionId2 here. Other callers
                // pass nothing, so their header has no ClientTxnId.
                if (clientTxnId != 0)
                {
                    request.Ver10.Header.ClientTxnId = clientTxnId.ToString();
                }

                request.Ver10.Transaction = transaction;


            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }

            return client?.DoTransaction(request);
        }
        /// <summary>
        /// Checks a card without charging it, using the first swipe classified as Credit; with
        /// none, nothing is sent or saved. Only the header GatewayRspCode decides the outcome, with
        /// 0 meaning SUCCESS. TransactionId is set to the gateway's GatewayTxnId for both outcomes
        /// before saving.
        /// </summary>
        public void CreditAccountVerify(TransactionData transaction)
        {
            try
            {

                logger.Info($"Credit Account Verify: Transaction: {transaction.Id} Attempt: {transaction.NumberOfAttempts}");
                transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                CardData card = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).FirstOrDefault();
                if (card != null)
                {
                    PosRequestVer10Transaction request = new PosRequestVer10Transaction();
                    request.ItemElementName = ItemChoiceType1.CreditAccountVerify;
                    PosCreditAccountVerifyReqType data = new PosCreditAccountVerifyReqType();
                    data.Block1 = new CreditAccountVerifyBlock1Type();
                    data.Block1.CardData = new CardDataType();
                    data.Block1.CardData.EncryptionData = SetEncryptionData(card);
                    // Contactless cards send track method Item1 and all others Item0.
                    // methodSpecified must be true or the XML serializer omits the method
                    // attribute.
                    data.Block1.CardData.Item = new CardDataTypeTrackData() { Value = card.Track2, method = (card.Contactless ? CardDataTypeTrackDataMethod.Item1 : CardDataTypeTrackDataMethod.Item0), methodSpecified = true };
                    request.Item = data;

                    transaction.TransactionRequest = request.ToXml();
                    PosResponse response = SendMessage(request);
                    // A null reply, as from a missing endpoint, throws NullReferenceException here
                    // and is caught below, so the transaction is neither updated nor saved.
                    transaction.TransactionResult += response.ToXml();
                    if (response.Ver10.Header.GatewayRspCode != 0)
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        logger.Info($"Credit Account Verify: Transaction - Error: {transaction.Id} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");

                    }
                    else
                    {
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    }
                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();
                    creditHandlerService.SaveToDB(transaction);
                    logger.Info($"Heartland CreditAccountVerify ResponseMessage: {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Heartland Error: an unhandled exception has occurred while trying to CreditAccountVerify on Transaction:{transaction.Id}");
            }
        }

        /// <summary>
        /// Builds the EncryptionData block for track 2 from the version setting. Version "02"
        /// attaches the card's KeyTransmissionBlock and "03" its KeySerialNumber, each only when
        /// non-empty. Any other version, or a missing value, sends only the version and track
        /// number.
        /// </summary>
        private EncryptionDataType SetEncryptionData(CardData cardData)
        {
            EncryptionDataType encryptionData = new EncryptionDataType();

            encryptionData.Version = configurationService.GetValue(SettingNames.CREDITHANDLER_HEARTLAND_ENCRYPTIONVERSIONTYPE);
            encryptionData.EncryptedTrackNumber = "2";

            if (encryptionData.Version == "02" && !string.IsNullOrEmpty(cardData.KeyTransmissionBlock))
            {
                encryptionData.KTB = cardData.KeyTransmissionBlock;
            }
            else if (encryptionData.Version == "03" && !string.IsNullOrEmpty(cardData.KeySerialNumber))
            {
                encryptionData.KSN = cardData.KeySerialNumber;
            }

            return encryptionData;
        }

        /// <summary>
        /// Authorizes GetGrandTotal() without capturing it. Approval needs header code 0 and
        /// transaction RspCode "00" and sets OPENAUTH, the status BatchTransactions later adds to a
        /// batch; anything else is FAILURE. Sales and transaction rows are saved for both outcomes,
        /// and the catch also saves.
        /// </summary>
        public void CreditAuth(TransactionData transaction)
        {
            try
            {
                logger.Info($"Credit Auth: Transaction: {transaction.Id} Attempt: {transaction.NumberOfAttempts}");
                transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                CardData card = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).FirstOrDefault();
                if (card != null)
                {
                    PosRequestVer10Transaction request = new PosRequestVer10Transaction();
                    request.ItemElementName = ItemChoiceType1.CreditAuth;
                    PosCreditAuthReqType data = new PosCreditAuthReqType();
                    data.Block1 = new CreditAuthReqBlock1Type();
                    data.Block1.CardData = new CardDataType();
                    data.Block1.CardData.EncryptionData = SetEncryptionData(card);
                    data.Block1.CardData.Item = new CardDataTypeTrackData() { Value = card.Track2, method = (card.Contactless ? CardDataTypeTrackDataMethod.Item1 : CardDataTypeTrackDataMethod.Item0), methodSpecified = true };

                    data.Block1.Amt = transaction.GetGrandTotal();
                    request.Item = data;
                    transaction.TransactionRequest = request.ToXml();
                    // A fresh timestamp is stored on each attempt and parsed as a long for
                    // ClientTxnId, so GenerateTimestamp must produce a numeric string or
                    // long.Parse throws into the catch.
                    transaction.TransactionId2 = transaction.GenerateTimestamp().ToString();
                    PosResponse response = SendMessage(request, long.Parse(transaction.TransactionId2));
                    transaction.TransactionResult += response.ToXml();
                    // A null Transaction casts to null, giving a null RspCode and so FAILURE. An
                    // Item of another type throws InvalidCastException into the catch.
                    if (response.Ver10.Header.GatewayRspCode != 0 || ((AuthRspStatusType)response.Ver10.Transaction?.Item)?.RspCode != "00")
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        logger.Info($"Heartland CreditAuth: Transaction - Error: {transaction.Id} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");

                    }
                    else
                    {
                        transaction.Status = CreditHandlerTransactionStatus.OPENAUTH;
                        AuthRspStatusType responseTransaction = (AuthRspStatusType)response.Ver10.Transaction.Item;
                        logger.Info($"Heartland CreditAuth - Success: {transaction.Id} Transaction Response: {responseTransaction.RspText} {responseTransaction.CardType} {responseTransaction.AuthCode} GatewayTxnId: {response.Ver10.Header.GatewayTxnId}");

                    }
                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();
                    creditHandlerService.SaveSalesToDB(transaction);
                    creditHandlerService.SaveToDB(transaction);

                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, $"Heartland Error: an unhandled exception has occurred while trying to CreditAuth on Transaction:{transaction.Id}");
                creditHandlerService.SaveToDB(transaction);
            }
        }

        /// <summary>
        /// Sends AddToBatch for every OPENAUTH transaction. ToList snapshots the filtered list
        /// first, so BatchTransaction changing a Status does not disturb the enumeration. Each
        /// BatchTransaction catches its own errors, so one failure does not stop the rest.
        /// </summary>
        public void BatchTransactions(List<TransactionData> transactions)
        {
            try
            {
                transactions.Where(x => x.Status == CreditHandlerTransactionStatus.OPENAUTH).ToList().ForEach(x => BatchTransaction(x));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Heartland - BatchTransactions - An unhandled exception has occurred");
            }
        }
        /// <summary>
        /// Adds one authorized transaction to the gateway's batch by the GatewayTxnId held in
        /// TransactionId. The header code alone decides SUCCESS or FAILURE, and the result is
        /// saved.
        /// </summary>
        public void BatchTransaction(TransactionData transaction)
        {
            try
            {
                logger.Error("Heartland AddToBatch attempting to add Sale TransactionId: " + transaction.Sale?.TransactionId + " to a new/existing batch");
                PosRequestVer10Transaction request = new PosRequestVer10Transaction();
                request.ItemElementName = ItemChoiceType1.CreditAddToBatch;
                PosCreditAddToBatchReqType data = new PosCreditAddToBatchReqType();

                long gatewayTxnId = 0;

                if (long.TryParse(transaction.TransactionId, out gatewayTxnId))
                {
                    data.GatewayTxnId = gatewayTxnId;
                }
                else
                {
                    // The request is still sent after this, with GatewayTxnId left unset, when
                    // TransactionId does not parse.
                    logger.Error("Heartland AddToBatch Error: Unable to parse GatewayTxnId from Transaction: " + transaction?.TransactionId);
                }
                request.Item = data;

                transaction.TransactionRequest = request.ToXml();

                PosResponse response = SendMessage(request);
              
                transaction.TransactionResult += response.ToXml();
                if (response.Ver10.Header.GatewayRspCode != 0)
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    logger.Info($"Heartland AddToBatch: Transaction - Error: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");

                }
                else
                {
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    logger.Info($"Heartland AddToBatch Success: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg} BatchId: {response.Ver10.Header.BatchId}");
                }
                creditHandlerService.SaveToDB(transaction);
            }
            catch (Exception ex)
            {

                logger.Error(ex, "Heartland an unhandled exception has occurred while trying to GetCardInfo on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Reverses a credit sale for GetGrandTotal(). Success needs header code 0, a non-null
        /// transaction item and RspCode "00"; every other case is FAILURE. Unless the id could not
        /// be parsed, the logged message is handed to ReverseTransaction and the transaction is
        /// saved.
        /// </summary>
        public void CreditReversal(TransactionData transaction)
        {
            try
            {

                logger.Info("Heartland CreditReversal attempting to reverse TransactionId: " + transaction.TransactionId + " to a new/existing batch");
                PosRequestVer10Transaction request = new PosRequestVer10Transaction();
                request.ItemElementName = ItemChoiceType1.CreditReversal;
                PosCreditReversalReqType data = new PosCreditReversalReqType();

                long gatewayTxnId = 0;

                // TransactionId holds the sale's GatewayTxnId; it is parsed as a long and sent as
                // the GatewayTxnId. Only numeric ids can be reversed.
                if (long.TryParse(transaction.TransactionId, out gatewayTxnId))
                {
                    data.Block1 = new CreditReversalReqBlock1Type();
                    data.Block1.GatewayTxnId = gatewayTxnId;
                }
                else
                {
                    logger.Error("Heartland CreditReversal Error: Unable to parse GatewayTxnId from Sale TransactionId: " + transaction.Sale?.TransactionId);
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    // This early return skips both ReverseTransaction and SaveToDB, so the FAILURE
                    // status stays only on the in-memory object.
                    return;
                }

                data.Block1.Amt = transaction.GetGrandTotal();

                request.Item = data;

                transaction.TransactionRequest = request.ToXml();

                PosResponse response = SendMessage(request);
                transaction.TransactionResult += response.ToXml();
                string logMsg = string.Empty;

                if (response != null
                    && response.Ver10?.Header?.GatewayRspCode == 0)
                {
                    if ((response.Ver10?.Transaction?.Item) != null)
                    {
                        if ((((AuthRspStatusType)response?.Ver10?.Transaction?.Item).RspCode) == "00")
                        {

                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                            logMsg = $"Heartland CreditReversal: Transaction - Success: {transaction.TransactionId} GatewayTxnId: {response.Ver10.Header.GatewayTxnId}";
                            logger.Info(logMsg);
                        }
                        else
                        {
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            logMsg = $"Heartland CreditReversal: Transaction - Error: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}";
                            logger.Error(logMsg);
                        }
                    }
                    else
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        logMsg = $"Heartland CreditReversal: Transaction - Error: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}";
                        logger.Error(logMsg);
                    }
                }
                else
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    logMsg = $"Heartland CreditReversal: Transaction - Error: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}";
                    logger.Error(logMsg);
                }


                // Called for all three outcomes with the same text that was logged.
                creditHandlerService.ReverseTransaction(logMsg);

                creditHandlerService.SaveToDB(transaction);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Heartland an unhandled exception has occurred while trying submit a Credit Reversal on Transaction:" + transaction.TransactionId);

            }
        }

        /// <summary>
        /// Closes the gateway's open batch and records the attempt as a new EndOfDay
        /// TransactionData. Returns true for header code 0 (closed) or 5 (logged as no open
        /// batches), and false for any other code or an exception.
        /// </summary>
        public bool BatchClose()
        {
            bool result = false;

            try
            {
                PosRequestVer10Transaction request = new PosRequestVer10Transaction();
                request.ItemElementName = ItemChoiceType1.BatchClose;
                request.Item = "BatchClose";

                PosResponse response = SendMessage(request);

                TransactionData transaction = new TransactionData()
                {
                    TransactionRequest = request.ToXml(),
                    TransactionResult = response.ToXml(),
                    TransactionMethod = TransactionMethod.CreditSale,
                    TransactionType = TransactionType.EndOfDay
                };

                transaction.TransactionResult += response.ToXml();
                if (response.Ver10.Header.GatewayRspCode == 0)
                {
                    // On code 0 the transaction item is read as PosBatchCloseRspType, which
                    // supplies the batch id, sequence number and total for the log.
                    PosBatchCloseRspType responseTransaction = (PosBatchCloseRspType)response.Ver10.Transaction.Item;
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();
                    logger.Info($"Heartland BatchClose: Success: GatewayTxnId: {response.Ver10.Header.GatewayTxnId} BatchId: {responseTransaction.BatchId} - {responseTransaction.BatchSeqNbr} TotalAmt: {responseTransaction.TotalAmt}");
                    result = true;
                }
                else if (response.Ver10.Header.GatewayRspCode == 5)
                {
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();
                    logger.Info($"Heartland BatchClose: No Open Batches to close: GatewayTxnId: {response.Ver10.Header.GatewayTxnId}");
                    result = true;
                }
                else
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    logger.Error($"Heartland BatchClose: Error: {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg} GatewayTxnId: {response.Ver10.Header.GatewayTxnId} BatchId: {response.Ver10.Header.BatchId}");
                }

                creditHandlerService.SaveToDB(transaction);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Heartland an unhandled exception has occurred while trying to BatchClose");
            }
            return result;

        }

        /// <summary>
        /// Charges GetGrandTotal() to the first Credit swipe. It does not classify swipes itself,
        /// so CardType must already be set, as ProcessTransaction's Sale branch does. Approval
        /// needs header code 0, a non-null item and RspCode "00"; every failure path copies RspText
        /// from the reply into Message. The transaction is saved on every path except an exception.
        /// </summary>
        public void CreditSale(TransactionData transaction)
        {
            string rspText = string.Empty;
            try
            {
                var startTime = DateTime.Now;
                logger.Info($"Credit Sale: Transaction: {transaction.TransactionId} Attempt: {transaction.NumberOfAttempts}");
                CardData card = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).FirstOrDefault();
                if (card != null)
                {
                    PosRequestVer10Transaction request = new PosRequestVer10Transaction();
  
                    request.ItemElementName = ItemChoiceType1.CreditSale;
                    PosCreditSaleReqType data = new PosCreditSaleReqType();
                    data.Block1 = new CreditSaleReqBlock1Type();
                    data.Block1.CardData = new CardDataType();
                    data.Block1.CardData.EncryptionData = SetEncryptionData(card);
                    // EMV tag data is attached only when the card has EmvTags, and is marked as
                    // read from the chip.
                    if (!string.IsNullOrEmpty(card.EmvTags))
                    {
                        data.Block1.TagData = new TagDataType();
                        data.Block1.TagData.TagValues = new TagDataTypeTagValues();
                        data.Block1.TagData.TagValues.source = TagDataTypeTagValuesSource.chip;
                        data.Block1.TagData.TagValues.Value = card.EmvTags;
                    }
                    // Any fallback sets the chip condition to CHIP_FAILED_PREV_SUCCESS, which
                    // FallbackContact overrides with CHIP_FAILED_PREV_FAILED.
                    // EMVChipConditionSpecified makes the serializer emit the value.
                    if (card.Fallback != FallBackStatus.None)
                    {
                        data.Block1.EMVData = new EMVDataType();
                        data.Block1.EMVData.EMVChipCondition = emvChipConditionType.CHIP_FAILED_PREV_SUCCESS;
                        if (card.Fallback == FallBackStatus.FallbackContact)
                        {
                            data.Block1.EMVData.EMVChipCondition = emvChipConditionType.CHIP_FAILED_PREV_FAILED;
                        }
                        data.Block1.EMVData.EMVChipConditionSpecified = true;
                    }
                    data.Block1.CardData.Item = new CardDataTypeTrackData() { Value = card.Track2, method = (card.Contactless? CardDataTypeTrackDataMethod.Item1 : CardDataTypeTrackDataMethod.Item0), methodSpecified = true };

                    data.Block1.Amt = transaction.GetGrandTotal();

                    request.Item = data;
                    transaction.TransactionRequest = request.ToXml();
                    transaction.TransactionId2 = transaction.GenerateTimestamp().ToString();
                    PosResponse response = SendMessage(request, long.Parse(transaction.TransactionId2));

                    var endTime = DateTime.Now;

                    // Duration is in milliseconds, measured from before the request was built to
                    // after the reply, so it includes building and serializing as well as the
                    // network call.
                    transaction.Duration = Convert.ToInt32((endTime - startTime).TotalMilliseconds);
                    transaction.TransactionResult += response.ToXml();

                    // GetStrBetweenTags finds the first <RspText> in the accumulated result, so
                    // after several attempts the text comes from the earliest reply that had one.
                    rspText = GetStrBetweenTags(transaction.TransactionResult, "<RspText>", "</RspText>");
                    // TransactionId is set before the outcome is known, so a declined sale also
                    // carries the gateway's GatewayTxnId.
                    transaction.TransactionId = response?.Ver10?.Header?.GatewayTxnId.ToString();
                    if (response != null 
                        && response.Ver10?.Header?.GatewayRspCode == 0)
                    {
                        if(response.Ver10?.Transaction?.Item != null)
                        {
                            if ((((AuthRspStatusType)response?.Ver10?.Transaction?.Item)?.RspCode) == "00")
                            {
                                // The isUSAT path leaves transaction.Status unchanged and writes
                                // no sales rows; SaveToDB below still runs.
                                if (isUSAT)
                                {
                                    transaction.ReloadTransaction = new TransactionData();
                                    transaction.ReloadTransaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                    isUSAT = false;
                                }
                                else
                                {

                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                    // Sales rows are written only for sales with no ReloadAmount
                                    // and no item whose ProductName contains "TestItem". The
                                    // Contains check is case-sensitive.
                                    if (transaction.ReloadAmount == 0)
                                    {

                                        var testItems = from x in transaction.Sale.SaleItems
                                                        where x.ProductName.Contains("TestItem")
                                                        select x;


                                        if (testItems.Any() == false)
                                        {
                                            creditHandlerService.SaveSalesToDB(transaction);
                                        }
                                    }

                                    AuthRspStatusType responseTransaction = (AuthRspStatusType)response.Ver10.Transaction.Item;

                                    // Example: AuthCode "123456" and CardType "X" give "123456
                                    // (X)".
                                    transaction.AuthorizationCode = responseTransaction.AuthCode + " (" + responseTransaction.CardType + ")";


                                    logger.Info($"Credit Sale: Transaction - Success: {transaction.TransactionId} Transaction Response: {responseTransaction.RspText} {responseTransaction.CardType} {responseTransaction.AuthCode}");
                                }
                            }
                            else
                            {
                                transaction.Message = rspText ?? "";
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                logger.Info($"Credit Sale: Transaction - Error: {transaction.Id} {transaction.TransactionId} Gateway Response {response?.Ver10?.Header?.GatewayRspCode}-{response?.Ver10?.Header?.GatewayRspMsg}");
                            }

                        }
                        else
                        {
                            transaction.Message = rspText ?? "";
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            logger.Info($"Credit Sale: Transaction - Error: {transaction.Id} {transaction.TransactionId} Gateway Response {response?.Ver10?.Header?.GatewayRspCode}-{response?.Ver10?.Header?.GatewayRspMsg}");
                        }



                    }
                    else
                    {
                        transaction.Message = rspText ?? "";
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        logger.Info($"Credit Sale: Transaction - Error: {transaction.Id} {transaction.TransactionId} Gateway Response {response?.Ver10?.Header?.GatewayRspCode}-{response?.Ver10?.Header?.GatewayRspMsg}");
                    }

                    creditHandlerService.SaveToDB(transaction);
                }
                else
                {
                    // With no Credit swipe, rspText is still empty, so Message becomes "".
                    transaction.Message = rspText ?? "";
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);

                    logger.Info($"Credit Sale: Transaction - Error: {transaction.Id} No valid cardswipes");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Heartland Error: an unhandled exception has occurred while attempting a CreditSale on Transaction:" + transaction.TransactionId);
            }
        }
        /// <summary>
        /// Returns the text between the first startTag and the first endTag, or null when either
        /// tag is missing. Example: "&lt;a&gt;&lt;RspText&gt;OK&lt;/RspText&gt;" gives "OK". If the
        /// first end tag comes before the first start tag, the length is negative and Substring
        /// throws. A null value throws NullReferenceException.
        /// </summary>
        public string GetStrBetweenTags(string value, string startTag, string endTag)
        {
            if (value.Contains(startTag) && value.Contains(endTag))
            {
                int Start = value.IndexOf(startTag) + startTag.Length;
                return value.Substring(Start, value.IndexOf(endTag) - Start);
            }
            else
                return null;
        }

        /// <summary>
        /// Sends a credential test and only logs the reply. It has no try/catch, so a null reply
        /// from a missing endpoint throws NullReferenceException to the caller.
        /// </summary>
        public void TestCredentials()
        {
            PosRequestVer10Transaction testCredentials = new PosRequestVer10Transaction()
            {
                Item = "TestCredentials",
                ItemElementName = ItemChoiceType1.TestCredentials
            };

            PosResponse response = SendMessage(testCredentials);

            logger.Info($"Heartland TestCredentials ResponseMessage: {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");

        }

        /// <summary>
        /// "Pass" means the gateway answered with code 0. A gateway error gives "False" with its
        /// message, and a null response (no endpoint) throws into the catch.
        /// </summary>
        public Dictionary<string, string> TestHeartlandCredentials()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                PosRequestVer10Transaction testCredentials = new PosRequestVer10Transaction()
                {
                    Item = "TestCredentials",
                    ItemElementName = ItemChoiceType1.TestCredentials
                };
                PosResponse response = SendMessage(testCredentials);
                if (response.Ver10.Header.GatewayRspCode == 0)
                {
                    result.Add("Pass", "Pass");
                }
                else
                {
                    result.Add("False", response.Ver10.Header.GatewayRspMsg);
                }

            }
            catch(Exception e)
            {
                result.Add("False", e.Message);
            }

            return result;

        }

        #endregion
        #region Common Methods
        /// <summary>
        /// Decides whether a scanned barcode is a stored value payment, clearing and then setting
        /// isVECard. A barcode starting with any configured prefix is accepted as VE at any length.
        /// Otherwise a 14-character barcode is accepted as non-VE, and any other length is rejected
        /// with a warning. Example: with prefixes "12,34", "12999" is VE, a 14-character "9999…" is
        /// non-VE, and a 13-character one returns false.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            bool isPayment = false;
            isVECard = false;
            // The comma-separated prefix list is re-read on every call. Blank entries are dropped,
            // since every barcode starts with "".
            veCardPrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX)
                .Split(',')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToList();

            if (!string.IsNullOrEmpty(barcode))
            {
                if (veCardPrefix != null && veCardPrefix.Any(barcode.StartsWith))
                {
                    logger.Info($"IsBarcodePayment = True " + barcode + " is correct length for VECARD");
                    isPayment = true;
                    isVECard = true;
                }
                else if (barcode.Length != 14)
                {
                    logger.Warn($"GetStoredValueCardNumber Barcode detected {barcode} is not the correct length {barcode.Length}");
                }
                else
                {
                    logger.Info($"IsBarcodePayment = True " + barcode + " is correct length for USConnect");
                    isPayment = true;
                }
            }

            return isPayment;
        }
        public bool HasBarcodePayment()
        {
            return true;
        }

        /// <summary>
        /// Classifies a swipe as StoredValue or Credit from Track2Masked by skipping its first
        /// character and comparing the next six exactly with the prefix list. Example:
        /// ";627722******1234" yields "627722", so StoredValue. The "6277**" entry matches only if
        /// those asterisks appear literally at that position. A track under seven characters yields
        /// fewer than six and becomes Credit; an empty one leaves CardType unchanged and logs an
        /// error.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            List<string> usConnectCardPrefixes = new List<string>()
            {
                "627722",
                "627700",
                "6277**",
                QUADPREFIX
            };

            try
            {
                if (!string.IsNullOrEmpty(cardData.Track2Masked))
                {

                    if (usConnectCardPrefixes.Contains(new string(cardData.Track2Masked.Substring(1).Take(6).ToArray())))
                    {

                        cardData.CardType = CardType.StoredValue;
                    }
                    else
                    {
                        cardData.CardType = CardType.Credit;
                    }
                }
                else
                {
                    logger.Error($"Heartland Attempt to get Card Type failed for Card Swipe - No valid payment information entered");
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while deterimining Card Type");
            }


        }

        /// <summary>
        /// Entry point for every transaction. It may switch the method to CashLoadServer, refreshes
        /// the prefix list, records a new attempt and dispatches on TransactionType. Afterwards it
        /// saves any transaction still at PROCESSING as SUBMITTED. Only the stored value Sale path
        /// and the Account branch set isVECard; the other REST branches reuse the value from an
        /// earlier call.
        /// </summary>
        public void ProcessTransaction(TransactionData transaction)
        {
            // The stored value number is read once up front and used for the prefix tests in the
            // Sale and Account branches.
            string Barcode = transaction.GetStoredValueCardNumber();

            // CashLoad transactions and Account lookups whose BadgeNum is not the back office
            // badge are switched to CashLoadServer. StoredValueLoad treats that method as a cash
            // load and sends it without a credit sale.
            if((transaction.TransactionMethod == TransactionMethod.CashLoad || transaction.TransactionType == TransactionType.Account) && transaction.BadgeNum != DataModel.Constants.BackOfficeBadge  )
            {
                transaction.TransactionMethod = TransactionMethod.CashLoadServer;
            }

            veCardPrefix = configurationService.GetValue(SettingNames.CREDITHANDLER_CASHCARD_PREFIX)
                .Split(',')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToList();

            // NewAttempt runs before dispatch on every call, including calls with an unknown type.
            creditHandlerService.NewAttempt(transaction);

            switch (transaction.TransactionType)
            {
                case TransactionType.Sale:
                    // Swipes are classified before IsStoredValue and CreditSale run, since
                    // CreditSale relies on CardType already being set.
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));

                    if (transaction.IsStoredValue())
                    {
                        // The prefix list is matched against the stored value number here, not the
                        // result of IsBarcodePayment.
                        if (veCardPrefix != null && veCardPrefix.Any(Barcode.StartsWith))
                        {
                            isVECard = true;
                            StoredValueVECardPurchase(transaction);
                        }
                        else
                        {
                            isVECard = false;
                            StoredValuePurchase(transaction);
                        }

                    }
                    else if ((transaction.GetGrandTotal()) > 0)
                    {
                        CreditSale(transaction);
                    }
                    else
                    {
                        transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        if (transaction.ReloadAmount == 0)
                        {
                            creditHandlerService.SaveSalesToDB(transaction);
                        }
                        creditHandlerService.SaveToDB(transaction);
                    }
                    break;
                // NetworkCheck sets no Status and saves nothing, so only the final PROCESSING
                // check below can change its status.
                case TransactionType.NetworkCheck:
                    StoredValueAccountDetailsNetwork(transaction);
                    break;
                case TransactionType.Account:
                    if (veCardPrefix != null && veCardPrefix.Any(Barcode.StartsWith))
                    {
                        isVECard = true;
                        StoredValueVECardAccountDetails(transaction);
                    }
                    else
                    {
                        isVECard = false;
                        StoredValueAccountDetails(transaction);
                    }
                    break;
                case TransactionType.Load:
                    StoredValueLoad(transaction);
                    break;
                case TransactionType.Promo:
                    StoredValueRedeemPromoCode(transaction);
                    break;
                case TransactionType.Register:
                    RegisterToken(transaction);
                    break;
                case TransactionType.Unregister:
                    UnregisterToken(transaction);
                    break;
                // A stored value reversal goes to the REST service, and any other reversal goes to
                // the gateway's CreditReversal.
                case TransactionType.Reversal:
                    transaction.CardSwipes.ForEach(x => GetCardDataType(x));
                    if (transaction.IsStoredValue())
                    {
                        StoredValueReversal(transaction);
                    }
                    else
                    {
                        CreditReversal(transaction);
                    }
                    break;
                // Unknown types are marked FAILURE and saved.
                default:
                    logger.Error("Heartland - Transaction Type: " + (transaction.TransactionType).ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    creditHandlerService.SaveToDB(transaction);
                    break;

            }

            // Any path that left Status at PROCESSING, such as a method whose catch only logs, is
            // saved as SUBMITTED.
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                creditHandlerService.SaveToDB(transaction);
            }

        }

        public bool HasPromotionCodes()
        {
            return true;
        }

        public bool HasFingerprint()
        {
            return true;
        }

        public bool HasOfflineCC()
        {
            return true;
        }

        public bool HasNFC()
        {
            return true;
        }

        public bool DeviceDriven()
        {
            return false;
        }
        /// <summary>
        /// Follows the isVECard value left by the most recent IsBarcodePayment or dispatch: false
        /// for VE cards, true otherwise.
        /// </summary>
        public bool HasAccountManagement()
        {
            if (isVECard)
            {
                return false;
            }
            else
            {
                return true;
            }

        }
        #endregion
    }
}
