/*
 * Carries what the first-run setup collects for SetupService.Initialize: restaurant details, owner
 * login, currency, language, taxes, the chosen template and a count of extra tables.
 */
using System.Collections.Generic;
using Dapper;
using GarraRia.Core.Data;
using GarraRia.Core.Models;

namespace GarraRia.Core.Services
{
    public class SetupRequest
    {
        public string RestaurantName { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string OwnerUsername { get; set; }
        public string OwnerName { get; set; }
        public string OwnerPassword { get; set; }
        public string CurrencyCode { get; set; } = "USD";
        public string Language { get; set; } = "en-US";
        public List<TaxItem> Taxes { get; set; } = new List<TaxItem>();
        public string TemplateId { get; set; }
        /// <summary>
        /// Zero or below adds no tables beyond the template's own.
        /// </summary>
        public int TableCount { get; set; }
    }
}
