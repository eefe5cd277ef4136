// Stand-in for the VeCash card provider's REST API. It keeps account holders, their card accounts,
// unregistered cards, per-equipment required fields and terms, and which tokens accepted which
// terms, in memory, and answers by their rules: the Bearer token, PINs, balances, identities in
// use and accepted terms. A sale or load whose id was approved before gets the same answer again
// and moves no money.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Service.CreditHandler.VeCash;

namespace Stubs
{
    public class VeCashServer
    {
        public class Card
        {
            public string Id;
            public string Token;
            public decimal Balance;
            public Holder Holder;
            public HashSet<int> AcceptedTerms = new HashSet<int>();
        }

        public class Holder
        {
            public string Id, FirstName, LastName, Email, PhoneNumber, Pin;
            public bool UseEmail, UsePhone;
            public List<Card> Accounts = new List<Card>();
        }

        public string WebToken { get; set; } = "vecash-token";
        public Dictionary<string, VeCashCardRequiredFields> RequiredFields { get; } = new Dictionary<string, VeCashCardRequiredFields>();
        /// <summary>
        /// The current terms id of each equipment; a sale there needs the token to have accepted it.
        /// </summary>
        public Dictionary<string, int> Terms { get; } = new Dictionary<string, int>();

        private readonly object sync = new object();
        private int nextId = 1;
        private readonly Dictionary<string, Card> cards = new Dictionary<string, Card>();
        private readonly List<Holder> holders = new List<Holder>();
        private readonly Dictionary<Guid, PurchaseResponseVECASHDto> approved = new Dictionary<Guid, PurchaseResponseVECASHDto>();

        public Card AddCard(string token, decimal balance)
        {
            lock (sync)
                return cards[token] = new Card() { Id = "AC" + nextId++, Token = token, Balance = balance };
        }

        public Holder AddHolder(string email, string phone, string pin, params Card[] accounts)
        {
            var holder = new Holder() { Id = "H" + nextId++, FirstName = "Pat", LastName = "Doe", Email = email, PhoneNumber = phone, Pin = pin, UseEmail = true };
            lock (sync)
            {
                foreach (var card in accounts)
                    Attach(holder, card);
                holders.Add(holder);
            }
            return holder;
        }

        /// <summary>
        /// The holder whose email, phone or card token is the entry.
        /// </summary>
        public Holder Find(string entry)
        {
            lock (sync)
                return holders.FirstOrDefault(x => x.Email == entry || x.PhoneNumber == entry || x.Accounts.Any(a => a.Token == entry));
        }

        private static void Attach(Holder holder, Card card)
        {
            card.Holder = holder;
            holder.Accounts.Add(card);
        }

        private static VECashAccountDetailsDto Dto(Holder holder, Card card) => new VECashAccountDetailsDto()
        {
            Id = holder.Id,
            FirstName = holder.FirstName,
            LastName = holder.LastName,
            Email = holder.Email,
            PhoneNumber = holder.PhoneNumber,
            UseEmail = holder.UseEmail,
            UsePhone = holder.UsePhone,
            Active = true,
            CurrentBalance = (double)card.Balance,
            Accounts = holder.Accounts.Select(x => new VECashAccountDto() { Id = x.Id, Token = x.Token, CurrentBalance = (double)x.Balance }).ToArray()
        };

        private static (int, object) Detail(int status, string detail) => (status, new { detail });

        public async Task Handle(HttpContext context, string path)
        {
            if (context.Request.Headers.Authorization.ToString() != "Bearer " + WebToken)
            {
                await Json.Reply(context.Response, 401, new { detail = "Invalid bearer token" });
                return;
            }

            var query = context.Request.Query;
            var method = context.Request.Method;
            Match m;
            (int, object) answer;
            if ((m = Regex.Match(path, "^Equipment/([^/]+)/RequiredFields$")).Success)
                answer = Locked(() => RequiredFields.TryGetValue(m.Groups[1].Value, out var fields) ? (200, fields) : (404, null));
            else if ((m = Regex.Match(path, "^Accounts/([^/]+)/AccountHolder$")).Success)
                answer = Locked(() => cards.TryGetValue(m.Groups[1].Value, out var card) && card.Holder != null ? (200, Dto(card.Holder, card)) : Detail(404, "Account holder not found"));
            else if (path == "AccountHolders/search")
                answer = Locked(() => Search(query["searchString"], query["PIN"]));
            else if (path == "AccountHolders/createReset")
                answer = Find(query["searchString"]) != null ? (200, new { }) : Detail(404, "Account holder not found");
            else if (path == "AccountHolders" && method == "POST")
                answer = Create(await Json.Read<VECashAccountDetailsDto>(context.Request));
            else if ((m = Regex.Match(path, "^AccountHolders/([^/]+)/accounts$")).Success)
                answer = Locked(() => AddAccount(m.Groups[1].Value, query["token"]));
            else if ((m = Regex.Match(path, "^AccountHolders/([^/]+)$")).Success && method == "PUT")
                answer = Update(m.Groups[1].Value, await Json.Read<VECashAccountDetailsDto>(context.Request));
            else if ((m = Regex.Match(path, "^AccountHolders/([^/]+)$")).Success)
                answer = Locked(() => holders.FirstOrDefault(x => x.Id == m.Groups[1].Value) is Holder h
                    ? (h.Pin == query["PIN"] ? (200, Dto(h, h.Accounts[0])) : Detail(403, "Invalid PIN"))
                    : Detail(404, "Account holder not found"));
            else if (path == "sales")
                answer = Sale(await Json.Read<ReloadCashCardDto>(context.Request));
            else if ((m = Regex.Match(path, "^Terms/Equipment/([^/]+)$")).Success)
                answer = Locked(() => Terms.TryGetValue(m.Groups[1].Value, out var id) ? (200, new TermsDTO() { id = id }) : Detail(404, "No terms"));
            else if (path == "Terms/Accept")
                answer = Accept(await Json.Read<AccountHolderTermsDTO>(context.Request));
            else
                answer = Detail(404, "Unknown path");

            await Json.Reply(context.Response, answer.Item1, answer.Item2);
        }

        private (int, object) Locked(Func<(int, object)> answer)
        {
            lock (sync)
                return answer();
        }

        private (int, object) Search(string entry, string pin)
        {
            var holder = Find(entry);
            if (holder == null)
                return Detail(404, "Account holder not found");
            return holder.Pin == pin ? (200, Dto(holder, holder.Accounts[0])) : Detail(403, "Invalid PIN");
        }

        private (int, object) Create(VECashAccountDetailsDto request)
        {
            lock (sync)
            {
                if (holders.Any(x => x.Email == request.Email && !string.IsNullOrEmpty(x.Email)))
                    return Detail(403, "Email address already in use");
                if (holders.Any(x => x.PhoneNumber == request.PhoneNumber && !string.IsNullOrEmpty(x.PhoneNumber)))
                    return Detail(403, "Phone number already in use");
                if (cards.TryGetValue(request.Token ?? "", out var card) && card.Holder != null)
                    return Detail(403, "Card already registered");

                card ??= cards[request.Token] = new Card() { Id = "AC" + nextId++, Token = request.Token, Balance = (decimal)request.CurrentBalance };
                var holder = new Holder()
                {
                    Id = "H" + nextId++, FirstName = request.FirstName, LastName = request.LastName, Email = request.Email,
                    PhoneNumber = request.PhoneNumber, Pin = request.Password, UseEmail = request.UseEmail, UsePhone = request.UsePhone
                };
                Attach(holder, card);
                holders.Add(holder);
                return (200, Dto(holder, card));
            }
        }

        private (int, object) Update(string id, VECashAccountDetailsDto request)
        {
            lock (sync)
            {
                var holder = holders.FirstOrDefault(x => x.Id == id);
                if (holder == null)
                    return Detail(404, "Account holder not found");

                (holder.FirstName, holder.LastName, holder.Email, holder.PhoneNumber, holder.Pin, holder.UseEmail, holder.UsePhone) =
                    (request.FirstName, request.LastName, request.Email, request.PhoneNumber, request.Password, request.UseEmail, request.UsePhone);
                return (200, Dto(holder, holder.Accounts[0]));
            }
        }

        private (int, object) AddAccount(string id, string token)
        {
            var holder = holders.FirstOrDefault(x => x.Id == id);
            if (holder == null)
                return Detail(404, "Account holder not found");
            if (cards.TryGetValue(token ?? "", out var card) && card.Holder != null)
                return Detail(403, "Card already registered");

            Attach(holder, card ?? (cards[token] = new Card() { Id = "AC" + nextId++, Token = token }));
            return (200, Dto(holder, holder.Accounts[0]));
        }

        private (int, object) Sale(ReloadCashCardDto sale)
        {
            lock (sync)
            {
                if (approved.TryGetValue(sale.id, out var done))
                    return (200, done);
                if (!cards.TryGetValue(sale.accountToken ?? "", out var card))
                    return Detail(404, "Invalid account token");

                var amount = (decimal)sale.totalAmount;
                if (sale.saleType == "LOAD")
                {
                    card.Balance += amount;
                }
                else
                {
                    if (Terms.TryGetValue(sale.equipmentId ?? "", out var terms) && !card.AcceptedTerms.Contains(terms))
                        return Detail(403, "The account holder must accept the Terms of Service");
                    if (amount > card.Balance)
                        return Detail(402, "Insufficient funds");
                    card.Balance -= amount;
                }

                var holder = card.Holder == null ? null : Dto(card.Holder, card);
                return (200, approved[sale.id] = new PurchaseResponseVECASHDto() { id = sale.id, accountToken = card.Token, totalAmount = amount, currentBalance = (double)card.Balance, accountHolder = holder });
            }
        }

        private (int, object) Accept(AccountHolderTermsDTO accept)
        {
            lock (sync)
            {
                if (!cards.TryGetValue(accept.token ?? "", out var card))
                    return Detail(404, "Invalid account token");
                card.AcceptedTerms.Add(accept.termsId);
                return (200, new { });
            }
        }
    }
}
