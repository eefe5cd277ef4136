// Stand-in for USAT's ePort Connect SOAP service (charge, getCardInfo). It checks the device
// credentials, keeps prepaid cards (id, balance in cents, attributes) in memory, charges them, and
// approves Luhn-valid credit cards within a limit.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Service.CreditHandler.EPortConnect;

namespace Stubs
{
    public class EPortConnectServer
    {
        public class PrepaidCard
        {
            public long Id;
            public long Balance;
            public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        }

        public string UserName { get; set; } = "usat-user";
        public string Password { get; set; } = "usat-secret";
        public string SerialNumber { get; set; } = "VJ100000001";
        /// <summary>
        /// The largest credit card charge approved, in cents.
        /// </summary>
        public long Limit { get; set; } = 50000;

        private readonly object sync = new object();
        private readonly Dictionary<string, PrepaidCard> prepaid = new Dictionary<string, PrepaidCard>();

        public PrepaidCard AddPrepaidCard(string number, long balance, Dictionary<string, string> attributes)
        {
            lock (sync)
                return prepaid[number] = new PrepaidCard() { Id = 9000 + prepaid.Count, Balance = balance, Attributes = attributes };
        }

        private static bool IsPrepaid(string number) => new[] { "639621", "639600" }.Any(number.StartsWith);

        public async Task Handle(HttpContext context)
        {
            var operation = await Soap.ReadOperation(context.Request);
            EC2Response answer;
            lock (sync)
            {
                if (Soap.Text(operation, "username") != UserName || Soap.Text(operation, "password") != Password || Soap.Text(operation, "serialNumber") != SerialNumber)
                    answer = new EC2AuthResponse() { returnCode = 3, returnMessage = "Invalid device credentials" };
                else if (operation.Name.LocalName == "charge")
                    answer = Charge(long.Parse(Soap.Text(operation, "tranId")), long.Parse(Soap.Text(operation, "amount")), Cards.Number(Soap.Text(operation, "cardData")));
                else
                    answer = CardInfo(Cards.Number(Soap.Text(operation, "cardNumber")));
            }

            if (operation.Name.LocalName == "charge")
                await Soap.Reply(context.Response, operation, answer as EC2AuthResponse ?? new EC2AuthResponse() { returnCode = answer.returnCode, returnMessage = answer.returnMessage });
            else
                await Soap.Reply(context.Response, operation, answer as EC2CardInfo ?? new EC2CardInfo() { returnCode = answer.returnCode, returnMessage = answer.returnMessage });
        }

        private EC2AuthResponse Charge(long tranId, long amount, string number)
        {
            // The auth code is cut from tranId in this stub; a real one is issued by the card's
            // issuer.
            var approved = new EC2AuthResponse() { returnCode = 1, returnMessage = "Approved", approvedAmount = amount, authCode = (tranId % 1000000).ToString("D6") };
            if (IsPrepaid(number))
            {
                if (!prepaid.TryGetValue(number, out var card))
                    return new EC2AuthResponse() { returnCode = 2, returnMessage = "Card not found" };
                if (card.Balance < amount)
                    return new EC2AuthResponse() { returnCode = 2, returnMessage = "Insufficient balance" };
                card.Balance -= amount;
                return approved;
            }

            // Credit cards are approved here on a Luhn check and Limit alone; a real charge is
            // decided by the card's issuer.
            if (!Cards.Luhn(number))
                return new EC2AuthResponse() { returnCode = 2, returnMessage = "Invalid card number" };
            if (amount > Limit)
                return new EC2AuthResponse() { returnCode = 2, returnMessage = "Declined" };
            return approved;
        }

        private EC2CardInfo CardInfo(string number)
        {
            if (!prepaid.TryGetValue(number, out var card))
                return new EC2CardInfo() { returnCode = 2, returnMessage = "Card not found" };

            return new EC2CardInfo()
            {
                returnCode = 1,
                returnMessage = "OK",
                cardId = card.Id,
                balanceAmount = card.Balance,
                attributes = string.Join("\n", card.Attributes.Select(x => x.Key + "=" + x.Value))
            };
        }
    }
}
