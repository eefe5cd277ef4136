/*
 * Describes a purchase as a stated grand total plus a list of priced items, with the payment type
 * values and one shared constant.
 */
using System;
using System.Collections.Generic;

namespace DataModel
{
    public class Sale
    {
        public string TransactionId { get; set; }
        public DateTime TransactionDate { get; set; }
        public PaymentTypes PaymentTypeId { get; set; }
        /// <summary>
        /// Set on its own and not derived from SaleItems: GetGrandTotal returns this value and USAT
        /// charges it, while GetSaleTotal recomputes a total from the items.
        /// </summary>
        public decimal GrandTotal { get; set; }
        public List<SaleItem> SaleItems { get; set; }
    }

    public class SaleItem
    {
        public string ScannedBarcode { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public decimal Price { get; set; }
        public decimal Deposit { get; set; }
        public decimal Discount { get; set; }
        public decimal Fee { get; set; }
        public decimal TaxRate1 { get; set; }
        public decimal TaxRate2 { get; set; }
        public decimal TaxRate3 { get; set; }
        public decimal TaxRate4 { get; set; }
        /// <summary>
        /// GetSaleTotal multiplies the item's price, deposit, discount and fee by this; e.g. Price
        /// 1.50, Fee 0.25, Quantity 2 adds 3.50.
        /// </summary>
        public int Quantity { get; set; }
    }

    public enum PaymentTypes
    {
        CreditCard,
        Loaded_Card
    }

    public static class Constants
    {
        /// <summary>
        /// The badge number of a transaction made from the back office.
        /// </summary>
        public const string BackOfficeBadge = "BACKOFFICE";
    }
}
