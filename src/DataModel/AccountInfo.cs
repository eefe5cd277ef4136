/*
 * Holds a stored-value account as a card service reports it: identifiers, balance and attributes
 * from the service's reply, the holder's name, contact, PIN and message choices, whether the
 * account is new or existing, and the terms records attached to it.
 */
using System.Collections.Generic;
using Service.CreditHandler.VeCash;

namespace DataModel
{
    public enum StoredValueTransactionType
    {
        REGISTER,
        EXISTINGACCOUNT
    }

    /// <summary>
    /// A stored-value account as the card services report it, and the holder details the kiosk
    /// collects for it.
    /// </summary>
    public class AccountInfo
    {
        public string AccountId { get; set; }
        public string AccountHolderId { get; set; }
        public string Barcode { get; set; }
        /// <summary>
        /// USAT fills this from the reply's long balanceAmount through ToCurrency.
        /// </summary>
        public decimal Balance { get; set; }
        /// <summary>
        /// USAT builds this from the reply's attributes text of key=value lines with
        /// USATAttributesToDictionary.
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string PinNumber { get; set; }
        public string SearchEntry { get; set; }
        public bool isEmailChecked { get; set; }
        public bool isSMSChecked { get; set; }
        public StoredValueTransactionType StoredValueTransactionType { get; set; }
        public TermsDTO[] TermsDTO { get; set; }
    }
}
