using System;
using System.Collections.Generic;
using System.Linq;
using GarraRia.Core.Common;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;

namespace GarraRia.ViewModels
{
    /// <summary>One basket line. Identity = item + sorted options + note, so a differently-configured
    /// copy of the same dish stays a separate line.</summary>
    public class CartLine : BindableBase
    {
        public string ItemId { get; set; }
        public string Name { get; set; }
        public decimal UnitPrice { get; set; }
        public List<string> OptionIds { get; set; } = new List<string>();
        public string ModifierText { get; set; }

        private int _quantity = 1;
        public int Quantity
        {
            get { return _quantity; }
            set { if (!SetProperty(ref _quantity, value)) return; RaisePropertyChanged("LineTotal"); }
        }

        private string _note;
        public string Note
        {
            get { return _note; }
            set { if (!SetProperty(ref _note, value)) return; RaisePropertyChanged("HasNote"); }
        }

        public bool HasNote { get { return !string.IsNullOrWhiteSpace(_note); } }
        /// <summary>True only when modifier text exists.</summary>
        public bool HasModifiers { get { return !string.IsNullOrEmpty(ModifierText); } }
        public decimal LineTotal { get { return Money.Round(UnitPrice * Quantity); } }
        public string Key
        {
            get { return ItemId + "|" + string.Join(",", OptionIds.OrderBy(o => o)) + "|" + (Note ?? "").Trim(); }
        }
    }

    /// <summary>One printed bill row: a line or a header.</summary>
    public class BillLine
    {
        public bool IsHeader { get; set; }
        public string Header { get; set; }
        public int Quantity { get; set; }
        public string Name { get; set; }
        public string Modifiers { get; set; }
        public string Note { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal LineTotal { get; set; }
        public bool Voided { get; set; }
    }

    /// <summary>One line of the itemised tax breakdown.</summary>
    public class TaxRow
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>A currency offered by the settlement picker.</summary>
    public class CurrencyOption
    {
        public string Code { get; set; }
        public ForeignCurrency Foreign { get; set; }
        public string Label { get; set; }
    }

    /// <summary>A settlement method as shown in the picker.</summary>
    public class MethodOption
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string IconKey { get; set; }
        public override string ToString() { return Name; }
    }

    /// <summary>
    /// A card gateway attempt. The idempotency key travels with the intent, so a retry
    /// carries the SAME key until it is renewed.
    /// </summary>
    public class CardAttempt
    {
        public string IdempotencyKey { get; private set; } = Guid.NewGuid().ToString();
        public bool Charged { get; set; }
        public bool Unknown { get; set; }

        public void Renew()
        {
            IdempotencyKey = Guid.NewGuid().ToString();
            Unknown = false;
        }
    }
}
