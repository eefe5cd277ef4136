// Stand-in for the US Connect stored-value REST API (paths migrate/...). It keeps accounts,
// promo codes and its own transactions in memory and answers by their rules: the Authorization
// token, balances, one redemption of a code per account, one reversal of a purchase.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Service.CreditHandler.UsConnect;

namespace Stubs
{
    public class UsConnectServer
    {
        public class Account
        {
            public string Id;
            public decimal Balance;
            public decimal Points;
            public bool Active = true;
        }

        public string Token { get; set; } = "usconnect-token";

        private readonly object sync = new object();
        private long nextTransactionId = 7001;
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, decimal> promoCodes = new Dictionary<string, decimal>();
        private readonly HashSet<(string Code, string AccountId)> redeemed = new HashSet<(string, string)>();
        private readonly Dictionary<string, (Account Account, decimal Amount, bool Reversed)> purchases = new Dictionary<string, (Account, decimal, bool)>();

        /// <summary>
        /// Adds an account known by each of the keys: card numbers or quad account ids.
        /// </summary>
        public Account AddAccount(decimal balance, params string[] keys)
        {
            var account = new Account() { Id = "A" + keys[0], Balance = balance };
            lock (sync)
                foreach (var key in keys)
                    accounts[key] = account;
            return account;
        }

        public void AddPromoCode(string code, decimal credit)
        {
            lock (sync)
                promoCodes[code] = credit;
        }

        public async Task Handle(HttpContext context, string path)
        {
            if (context.Request.Headers.Authorization.ToString() != Token)
            {
                await Json.Reply(context.Response, 401, new DeclinedResponseDto() { code = "unauthorized", message = "Invalid token" });
                return;
            }

            var (status, body) = path switch
            {
                _ when path.StartsWith("migrate/account/") => AccountDetails(path.Substring("migrate/account/".Length)),
                "migrate/purchase" => Purchase(await Json.Read<PurchaseDto>(context.Request)),
                "migrate/load" => Load(await Json.Read<ReloadDto>(context.Request)),
                "migrate/redeem/promotion" => Redeem(await Json.Read<RedeemPromoCodeDto>(context.Request)),
                "migrate/reversal" => Reverse(await Json.Read<ReversalDto>(context.Request)),
                _ => Error(404, "not_found", "Unknown path")
            };
            await Json.Reply(context.Response, status, body);
        }

        private static (int, object) Error(int status, string code, string message) => (status, new DeclinedResponseDto() { code = code, message = message });

        private (int, object) AccountDetails(string card)
        {
            lock (sync)
            {
                if (!accounts.TryGetValue(card, out var account))
                    return Error(404, "account_not_found", "Account not found");
                return (200, new AccountDetailsDto() { account_Id = account.Id, available_balance = account.Balance, current_balance = account.Balance, points_balance = account.Points, active = account.Active });
            }
        }

        private (int, object) Purchase(PurchaseDto purchase)
        {
            lock (sync)
            {
                if (!accounts.TryGetValue(purchase.account_info ?? purchase.card_number ?? "", out var account))
                    return Error(404, "account_not_found", "Account not found");
                if (!account.Active)
                    return Error(403, "account_inactive", "Account Inactive");

                var total = purchase.items.Sum(x => (x.price + x.tax) * x.quantity);
                if (total > account.Balance)
                    return Error(402, "insufficient_funds", "Insufficient Funds");

                account.Balance -= total;
                account.Points += Math.Floor(total);
                var id = nextTransactionId++;
                purchases[id.ToString()] = (account, total, false);
                return (200, new PurchaseResponseDto() { transaction_id = id, account_id = account.Id, new_available_balance = account.Balance, new_points_balance = account.Points });
            }
        }

        private (int, object) Load(ReloadDto reload)
        {
            lock (sync)
            {
                if (!accounts.TryGetValue(reload.card_number ?? "", out var account))
                    return Error(404, "account_not_found", "Account not found");
                if (reload.amount <= 0)
                    return Error(400, "invalid_amount", "Amount must be positive");

                account.Balance += reload.amount;
                return (200, new PurchaseResponseDto() { transaction_id = nextTransactionId++, account_id = account.Id, new_available_balance = account.Balance, new_points_balance = account.Points });
            }
        }

        private (int, object) Redeem(RedeemPromoCodeDto redeem)
        {
            lock (sync)
            {
                if (!accounts.TryGetValue(redeem.card ?? redeem.oan ?? "", out var account))
                    return Error(404, "account_not_found", "Account not found");
                if (!promoCodes.TryGetValue(redeem.promo_code, out var credit))
                    return Error(404, "promotion_not_found", "Promotion code not found");
                if (!redeemed.Add((redeem.promo_code, account.Id)))
                    return Error(409, "promotion_redeemed", "Promotion code already redeemed");

                account.Balance += credit;
                return (200, new RedeemPromoCodeResponseDto() { transaction_id = nextTransactionId++, redeemed_code = redeem.promo_code, redeemed_credit = credit, new_balance = account.Balance });
            }
        }

        private (int, object) Reverse(ReversalDto reversal)
        {
            lock (sync)
            {
                if (!purchases.TryGetValue(reversal.original_external_reference_id ?? "", out var purchase) || purchase.Reversed)
                    return Error(404, "transaction_not_found", "Original transaction not found");

                purchases[reversal.original_external_reference_id] = (purchase.Account, purchase.Amount, true);
                purchase.Account.Balance += purchase.Amount;
                return (200, new ReversalResponseDto() { transaction_id = nextTransactionId++, net_transaction_amount = purchase.Amount, new_available_balance = purchase.Account.Balance });
            }
        }
    }
}
