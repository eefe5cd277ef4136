/*
 * Data classes for the VeCash API: an account holder with contact details, accounts, balance and
 * accepted terms; purchase and reload requests carrying a Guid id; the purchase response, which
 * can carry the holder; a decline body; and a pairing of a holder token with a terms id. They only
 * hold values, and System is imported for Guid.
 */
using System;

namespace Service.CreditHandler.VeCash
{
    // The VeCash API's JSON bodies; the property names are the JSON names.

    public class VECashAccountDetailsDto
    {
        public string Id { get; set; }
        public string Token { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Password { get; set; }
        public bool UseEmail { get; set; }
        public bool UsePhone { get; set; }
        public bool Active { get; set; }
        public double CurrentBalance { get; set; }
        public VECashAccountDto[] Accounts { get; set; }
        public TermsDTO[] Terms { get; set; }
    }

    public class VECashAccountDto
    {
        public string Id { get; set; }
        public string Token { get; set; }
        public double CurrentBalance { get; set; }
    }

    /// <summary>
    /// Same shape as the US Connect decline type; the separate namespace keeps the two names apart.
    /// </summary>
    public class DeclinedResponseDto
    {
        public string code { get; set; }
        public string message { get; set; }
    }

    public class PurchaseVECashDto
    {
        public Guid id { get; set; }
        public string accountToken { get; set; }
        public string equipmentId { get; set; }
        public string saleType { get; set; }
        public decimal totalAmount { get; set; }
        /// <summary>
        /// A string, so the date's format is whatever the sender writes; nothing here parses it.
        /// </summary>
        public string transactionDate { get; set; }
    }

    public class ReloadCashCardDto
    {
        public Guid id { get; set; }
        public string accountToken { get; set; }
        public string equipmentId { get; set; }
        public string saleType { get; set; }
        public string fundingUnit { get; set; }
        public double totalAmount { get; set; }
        public string transactionDate { get; set; }
        public string load_type { get; set; }
        public string card_number { get; set; }
    }

    public class PurchaseResponseVECASHDto
    {
        public Guid id { get; set; }
        public string accountToken { get; set; }
        public decimal totalAmount { get; set; }
        /// <summary>
        /// Nullable, so a response without a balance leaves null instead of 0.
        /// </summary>
        public double? currentBalance { get; set; }
        public VECashAccountDetailsDto accountHolder { get; set; }
    }

    /// <summary>
    /// Four flags named after the holder's name, email and phone fields; no code in this file reads
    /// them.
    /// </summary>
    public class VeCashCardRequiredFields
    {
        public bool FirstName { get; set; }
        public bool LastName { get; set; }
        public bool Email { get; set; }
        public bool PhoneNumber { get; set; }
    }

    public class TermsDTO
    {
        public int id { get; set; }
    }

    public class AccountHolderTermsDTO
    {
        public string token { get; set; }
        public int termsId { get; set; }
    }
}
