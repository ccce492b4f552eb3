/*
 * Holds one merchant row with its branding, locale, currency, numbering and receipt contact
 * details. Defaults are "en-US", "USD", "TIMESTAMP" and active. Settings and Taxes hold JSON text,
 * and TaxList is the typed view of Taxes.
 */
using System;
using System.Collections.Generic;
using GarraRia.Core.Data;

namespace GarraRia.Core.Models
{
    [Table("merchants")]
    public class Merchant
    {
        public string Id { get; set; } = Ids.New();
        public string Name { get; set; }
        public string Slug { get; set; }
        public string LogoUrl { get; set; }
        public string CoverImageUrl { get; set; }
        public string DefaultLanguageCode { get; set; } = "en-US";
        public string Region { get; set; }
        public string CurrencyCode { get; set; } = "USD";
        public string Settings { get; set; }          // JSON
        public string RestaurantType { get; set; }
        /// <summary>
        /// Stored as plain text; nothing here limits it to particular values.
        /// </summary>
        public string OrderNumberType { get; set; } = "TIMESTAMP";
        public string SupportedLanguages { get; set; }
        public string Timezone { get; set; }
        public string Taxes { get; set; }              // JSON; parsed via TaxList
        /// <summary>Printed on receipts.</summary>
        public string Address { get; set; }
        /// <summary>Printed on receipts.</summary>
        public string Phone { get; set; }
        /// <summary>Printed on receipts.</summary>
        public string Email { get; set; }
        /// <summary>Printed on receipts.</summary>
        public string Website { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// Each read reparses Taxes through TaxItem.ParseList. Because Taxes is only ever rewritten
        /// by this setter, edits to a returned list are lost unless the list is assigned back. The
        /// setter then replaces Taxes with TaxItem.ToJson's output.
        /// </summary>
        [NotMapped] public List<TaxItem> TaxList { get { return TaxItem.ParseList(Taxes); } set { Taxes = TaxItem.ToJson(value); } }
    }
}
