// Stand-in for the Heartland Portico card gateway (SOAP DoTransaction). It keeps sales, auths,
// the open batch and reversals in memory and answers each request by its rules: header
// credentials, Luhn-valid card numbers and an approval limit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Service.CreditHandler.HeartlandPortico;

namespace Stubs
{
    public class PorticoGateway
    {
        public string UserName { get; set; } = "kiosk";
        public string Password { get; set; } = "secret";
        public decimal Limit { get; set; } = 500M;

        private readonly object sync = new object();
        private long nextTxnId = 100001;
        private int nextBatchId = 1;
        private readonly Dictionary<long, decimal> approvedAuths = new Dictionary<long, decimal>();
        private readonly Dictionary<long, decimal> sales = new Dictionary<long, decimal>();
        private List<(long TxnId, decimal Amount)> openBatch;

        public List<PosRequest> Requests { get; } = new List<PosRequest>();

        public async Task Handle(HttpContext context)
        {
            var operation = await Soap.ReadOperation(context.Request);
            var request = Soap.Read<PosRequest>(operation.Elements().First());
            PosResponse response;
            lock (sync)
            {
                Requests.Add(request);
                response = Answer(request);
            }
            await Soap.Reply(context.Response, operation, response);
        }

        private PosResponse Answer(PosRequest request)
        {
            var header = request.Ver10.Header;
            var response = new PosResponse()
            {
                Ver10 = new PosResponseVer10()
                {
                    Header = new PosResponseVer10Header() { GatewayTxnId = nextTxnId++, GatewayRspMsg = "Success" },
                    Transaction = new PosResponseVer10Transaction()
                }
            };
            var rsp = response.Ver10.Header;

            // Only UserName and Password are checked; Portico's header also carries site, license
            // and device ids that the real gateway authenticates, and this stub ignores them.
            if (header.UserName != UserName || header.Password != Password)
                return Error(response, -2, "Authentication Error");

            var transaction = request.Ver10.Transaction;
            switch (transaction.Item)
            {
                case PosCreditSaleReqType sale:
                    var saleRsp = Authorize(sale.Block1.CardData, sale.Block1.Amt, rsp.GatewayTxnId);
                    if (saleRsp.RspCode == "00")
                    {
                        sales[rsp.GatewayTxnId] = sale.Block1.Amt;
                        Batch().Add((rsp.GatewayTxnId, sale.Block1.Amt));
                        rsp.BatchId = nextBatchId;
                    }
                    return Item(response, ItemChoiceType.CreditSale, saleRsp);
                case PosCreditAuthReqType auth:
                    var authRsp = Authorize(auth.Block1.CardData, auth.Block1.Amt, rsp.GatewayTxnId);
                    if (authRsp.RspCode == "00")
                        approvedAuths[rsp.GatewayTxnId] = auth.Block1.Amt;
                    return Item(response, ItemChoiceType.CreditAuth, authRsp);
                case PosCreditAddToBatchReqType add:
                    if (!approvedAuths.Remove(add.GatewayTxnId, out var amount))
                        return Error(response, 3, "Transaction not found");
                    Batch().Add((add.GatewayTxnId, amount));
                    rsp.BatchId = nextBatchId;
                    return response;
                case PosCreditReversalReqType reversal:
                    var found = sales.TryGetValue(reversal.Block1.GatewayTxnId, out var original) && original == reversal.Block1.Amt;
                    if (found)
                    {
                        sales.Remove(reversal.Block1.GatewayTxnId);
                        openBatch?.Remove((reversal.Block1.GatewayTxnId, original));
                    }
                    return Item(response, ItemChoiceType.CreditReversal, found
                        ? new AuthRspStatusType() { RspCode = "00", RspText = "APPROVAL" }
                        : new AuthRspStatusType() { RspCode = "25", RspText = "UNABLE TO LOCATE RECORD" });
                case PosCreditAccountVerifyReqType verify:
                    // This client reads only the gateway code of a verification, so a card that
                    // fails it is answered with a gateway error.
                    var verifyRsp = Authorize(verify.Block1.CardData, 0M, rsp.GatewayTxnId);
                    return verifyRsp.RspCode == "00"
                        ? Item(response, ItemChoiceType.CreditAccountVerify, verifyRsp)
                        : Error(response, 6, verifyRsp.RspText);
                case string when transaction.ItemElementName == ItemChoiceType1.BatchClose:
                    if (openBatch == null)
                        return Error(response, 5, "No open batch");
                    var closed = new PosBatchCloseRspType() { BatchId = nextBatchId, BatchSeqNbr = nextBatchId, TxnCnt = openBatch.Count, TotalAmt = openBatch.Sum(x => x.Amount) };
                    openBatch = null;
                    nextBatchId++;
                    return Item(response, ItemChoiceType.BatchClose, closed);
                case string when transaction.ItemElementName == ItemChoiceType1.TestCredentials:
                    return response;
                default:
                    return Error(response, 1, "Unsupported transaction");
            }
        }

        private List<(long TxnId, decimal Amount)> Batch() => openBatch ??= new List<(long, decimal)>();

        private AuthRspStatusType Authorize(CardDataType cardData, decimal amount, long txnId)
        {
            var number = Cards.Number(cardData?.Item?.Value);
            // Approval here depends only on a Luhn check and Limit; a real gateway passes the card
            // to its issuer, whose answer decides.
            if (!Cards.Luhn(number))
                return new AuthRspStatusType() { RspCode = "14", RspText = "INVALID CARD NUMBER" };
            if (amount > Limit)
                return new AuthRspStatusType() { RspCode = "51", RspText = "DECLINE" };

            // The auth code is cut from the gateway transaction id; real auth codes come from the
            // card's issuer.
            return new AuthRspStatusType() { RspCode = "00", RspText = "APPROVAL", AuthCode = (txnId % 1000000).ToString("D6"), CardType = Cards.Brand(number) };
        }

        private static PosResponse Item(PosResponse response, ItemChoiceType name, object item)
        {
            response.Ver10.Transaction.ItemElementName = name;
            response.Ver10.Transaction.Item = item;
            return response;
        }

        private static PosResponse Error(PosResponse response, int code, string message)
        {
            response.Ver10.Header.GatewayRspCode = code;
            response.Ver10.Header.GatewayRspMsg = message;
            response.Ver10.Transaction = null;
            return response;
        }
    }

    public static class Cards
    {
        /// <summary>
        /// The card number of a track 2: up to '=', without the start sentinel.
        /// </summary>
        public static string Number(string track2) => (track2 ?? "").Split('=')[0].TrimStart(';');

        public static bool Luhn(string number)
        {
            if (number.Length < 12 || !number.All(char.IsDigit))
                return false;

            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1)
                    digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                sum += digit;
            }
            return sum % 10 == 0;
        }

        /// <summary>
        /// Brand goes by the first digit only; card networks go by longer prefixes, so a JCB
        /// number, which starts with 35, comes out here as Amex.
        /// </summary>
        public static string Brand(string number) => number[0] switch
        {
            '4' => "Visa",
            '5' => "MC",
            '3' => "Amex",
            '6' => "Disc",
            _ => "Card"
        };
    }
}
