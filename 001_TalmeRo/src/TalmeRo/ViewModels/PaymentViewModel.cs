/*
 * Models the payment screen for one order. The constructor sums the non-voided lines into a fixed
 * subtotal. Recalculate turns the keyed discount, the loyalty points to redeem and the tip into
 * Amounts through OrderCalculator, then raises a change notice for every property, which the
 * screen reads back. Cash tender, foreign currency and keypad routing only change what is
 * displayed, so they just refresh. Complete builds a PayRequest, validates it, runs an optional
 * per-line card charge callback and then pays the order. Once a charge is recorded or an attempt
 * is left unknown, CanEdit turns false and the setters and methods that check it do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarraRia.Core.Common;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Core.Services;
using GarraRia.Devices;
using GarraRia.Infrastructure;

namespace GarraRia.ViewModels
{
    public class PaymentViewModel : BindableBase
    {
        /// <summary>
        /// Sum of LineTotal over non-voided items, fixed at construction; it is the base for the
        /// discount, the redemption cap and both OrderCalculator passes.
        /// </summary>
        private readonly decimal _subtotal;
        /// <summary>
        /// A negative value means a custom tip taken from CustomTipText, zero means no tip, and a
        /// positive value is a percent passed to TipAmount.
        /// </summary>
        private decimal _tipPercent;
        private Member _member;
        /// <summary>
        /// Holds the clamped point count set by Recalculate, not the raw RedeemText.
        /// </summary>
        private int _redeemPoints;

        public PaymentViewModel(Order order)
        {
            Order = order;
            _subtotal = order.Items.Where(i => !i.IsVoided).Sum(i => i.LineTotal);
            // Keeps positive, distinct presets in ascending order and takes the first four, e.g.
            // {15,0,10,18,20,25} gives 10,15,18,20.
            TipPresets = AppHost.Store.TipPercents.Where(p => p > 0).Distinct()
                .OrderBy(p => p).Take(4).ToList();
            // The home option always comes first, with Foreign left null; when the merchant has no
            // currency code its label falls back to the cash payment name.
            string home = AppHost.Merchant?.CurrencyCode ?? "";
            Currencies.Add(new CurrencyOption {
                Code = home, Label = home.Length > 0 ? home : Loc.PaymentName("CASH") });
            // Only enabled currencies with a positive rate and a non-blank code are offered, so
            // HasForeignCurrencies is true only when at least one passes.
            foreach (ForeignCurrency fc in AppHost.Store.ForeignCurrencies.Where(
                c => c.Enabled && c.Rate > 0 && !string.IsNullOrWhiteSpace(c.Code)))
                Currencies.Add(new CurrencyOption { Code = fc.Code, Foreign = fc, Label = fc.Code });
            // Recalculate must run here because Total, TaxRows and CanComplete read Amounts, which
            // stays null until the first calculation.
            BuildLines();
            Recalculate();
            _tenderedText = "";
        }

        public Order Order { get; }
        public List<BillLine> Lines { get; private set; }
        public List<int> TipPresets { get; }

        public List<MethodOption> Methods { get; } = new List<MethodOption>
        {
            new MethodOption { Id = "CASH",        Name = Loc.PaymentName("CASH"),        IconKey = "Icon.Banknote" },
            new MethodOption { Id = "CREDIT_CARD", Name = Loc.PaymentName("CREDIT_CARD"), IconKey = "Icon.CreditCard" },
            new MethodOption { Id = "QR_PAY",      Name = Loc.PaymentName("QR_PAY"),      IconKey = "Icon.QrCode" },
            new MethodOption { Id = "OTHER",       Name = Loc.PaymentName("OTHER"),       IconKey = "Icon.Wallet" }
        };

        public List<CurrencyOption> Currencies { get; } = new List<CurrencyOption>();

        /// <summary>
        /// Keyed by the request line index; holds copies of lines the terminal reported as charged,
        /// and any entry makes IsLocked true.
        /// </summary>
        private readonly Dictionary<int, PaymentLine> _charged = new Dictionary<int, PaymentLine>();
        /// <summary>
        /// Holds the result of RecordCardCharge for each charged index; an index is missing when
        /// recording threw.
        /// </summary>
        private readonly Dictionary<int, CardCharge> _chargeRecords = new Dictionary<int, CardCharge>();

        /// <summary>
        /// Uses the table title when the order has a table id or a table number, otherwise the
        /// takeout title.
        /// </summary>
        public string Title => Order.TableId != null || !string.IsNullOrEmpty(Order.TableNumber)
            ? Loc.F("Payment.Title", Order.TableNumber, Order.DisplayNumber)
            : Loc.F("Payment.TitleTakeout", Order.DisplayNumber);

        private string _method = "CASH";
        public string Method
        {
            get { return _method; }
            set
            {
                // Ignored for null or while locked; switching to cash moves the keypad back to the
                // tender field. Only a refresh follows, since the method does not change Amounts.
                if (value == null || !CanEdit || !SetProperty(ref _method, value)) return;
                if (_method == "CASH") ActiveInput = InputTender;
                Refresh();
            }
        }

        public bool HasForeignCurrencies { get { return Currencies.Count > 1; } }

        private ForeignCurrency _currency;
        public ForeignCurrency Currency
        {
            get { return _currency; }
            set
            {
                // Compared by reference. The typed tender is cleared because it was entered in the
                // previous currency. This setter does not check CanEdit.
                if (ReferenceEquals(_currency, value)) return;
                _currency = value;
                _tenderedText = "";
                ActiveInput = InputTender;
                Refresh();
            }
        }

        /// <summary>
        /// Foreign tender applies only to plain cash, so a split or a non-cash method hides it even
        /// if a currency is still selected.
        /// </summary>
        public bool IsForeign { get { return IsCash && _currency != null; } }

        public string TenderLabel
        {
            get { return IsForeign ? Loc.F("Payment.AmountForeign", _currency.Code) : Loc.T("Payment.Tendered"); }
        }

        public string RateText
        {
            get
            {
                return IsForeign
                    ? Loc.F("Payment.RateLine", _currency.Code,
                            _currency.Rate.ToString("#,0.######", Loc.Culture), Loc.Money(TenderedBase))
                    : "";
            }
        }

        /// <summary>
        /// Converts the typed foreign amount into the home currency through the currency's own
        /// ToBase; in the home currency it equals Tendered.
        /// </summary>
        public decimal TenderedBase { get { return IsForeign ? _currency.ToBase(Tendered) : Tendered; } }

        public const string InputTender = "tender";
        public const string InputDiscount = "discount";
        public const string InputTip = "tip";
        public const string InputRedeem = "redeem";

        /// <summary>
        /// Chooses which text field ActiveText reads and writes; any value other than the discount,
        /// tip and redeem keys falls through to tender.
        /// </summary>
        private string _activeInput = InputTender;
        public string ActiveInput
        {
            get { return _activeInput; }
            set { if (SetProperty(ref _activeInput, value)) Refresh(); }
        }

        private bool _discountIsPercent = true;
        public bool DiscountIsPercent
        {
            get { return _discountIsPercent; }
            // Like the other bill-changing setters, this one is ignored while locked and
            // recalculates when the value changes.
            set { if (CanEdit && SetProperty(ref _discountIsPercent, value)) Recalculate(); }
        }

        private string _discountText = "";
        public string DiscountText
        {
            get { return _discountText; }
            set { if (CanEdit && SetProperty(ref _discountText, value)) Recalculate(); }
        }

        public decimal TipPercent
        {
            get { return _tipPercent; }
            set { if (CanEdit && SetProperty(ref _tipPercent, value)) Recalculate(); }
        }

        private string _customTipText = "";
        public string CustomTipText
        {
            get { return _customTipText; }
            set { if (CanEdit && SetProperty(ref _customTipText, value)) Recalculate(); }
        }

        private string _redeemText = "";
        public string RedeemText
        {
            get { return _redeemText; }
            set { if (CanEdit && SetProperty(ref _redeemText, value)) Recalculate(); }
        }

        private string _tenderedText = "";
        public string TenderedText
        {
            get { return _tenderedText; }
            // Only refreshes, because tender affects Change and CanComplete but not Amounts.
            set { if (SetProperty(ref _tenderedText, value)) Refresh(); }
        }

        public string ActiveText
        {
            get
            {
                switch (_activeInput)
                {
                    case InputDiscount: return _discountText;
                    case InputTip: return _customTipText;
                    case InputRedeem: return _redeemText;
                    default: return _tenderedText;
                }
            }
            set
            {
                // Writes go through the public setters so the CanEdit guard and recalculation
                // still apply to keypad input.
                switch (_activeInput)
                {
                    case InputDiscount: DiscountText = value; break;
                    case InputTip: CustomTipText = value; break;
                    case InputRedeem: RedeemText = value; break;
                    default: TenderedText = value; break;
                }
            }
        }

        public OrderAmounts Amounts { get; private set; }
        public decimal Total { get { return Amounts.Total; } }
        public bool HasDiscount { get { return Amounts.Discount > 0; } }
        public bool HasTip { get { return Amounts.Tip > 0; } }

        public List<TaxRow> TaxRows
        {
            get
            {
                // Builds a fresh list on every read from the current Amounts.
                return Amounts.TaxLines.Select(t => new TaxRow
                {
                    Name = CustomerDisplay.TaxLabel(t), Amount = t.Amount
                }).ToList();
            }
        }

        /// <summary>
        /// A split always counts as non-cash, even while Method is still CASH.
        /// </summary>
        public bool IsCash { get { return _method == "CASH" && !IsSplit; } }
        public bool IsSplit { get { return _splitLines != null; } }
        public IReadOnlyList<PaymentLine> SplitLines => _splitLines;

        /// <summary>
        /// Text that does not parse as money counts as zero.
        /// </summary>
        public decimal Tendered { get { decimal v; return Parse.TryMoney(_tenderedText, out v) ? v : 0m; } }
        /// <summary>
        /// Change is in the home currency and never negative, e.g. total 18.50 and tender 20 give
        /// 1.50; tender below the total gives 0.
        /// </summary>
        public decimal Change { get { return IsCash ? Math.Max(0, TenderedBase - Total) : 0m; } }
        public bool HasChange { get { return Change > 0; } }

        public List<decimal> QuickAmounts
        {
            // Suggestions are home-currency amounts, so none are offered while tendering in a
            // foreign currency.
            get { return IsForeign ? new List<decimal>() : OrderCalculator.SuggestedCash(Total); }
        }

        public bool CanComplete
        {
            get
            {
                // Cash needs a positive tender that covers the total in the home currency, unless
                // the total is zero; split and non-cash bills pass this check without any tender.
                return !_completed && Total >= 0 &&
                       (IsSplit || !IsCash || Total == 0 || (Tendered > 0 && TenderedBase >= Total));
            }
        }

        public string CompleteText
        {
            get { return IsSplit ? Loc.F("Payment.CompleteSplit", Loc.Money(Total)) : Loc.F("Payment.CompleteAmount", Loc.Money(Total)); }
        }

        private bool _completed;
        public bool IsCompleted { get { return _completed; } private set { SetProperty(ref _completed, value); } }

        private Order _paidOrder;
        public Order PaidOrder { get { return _paidOrder; } }

        // ---- loyalty ----------------------------------------------------
        public bool LoyaltyOn { get { return AppHost.Store.LoyaltyEnabled; } }
        public bool HasMember { get { return _member != null; } }
        public Member Member { get { return _member; } }
        public bool RedeemInputActive { get { return _activeInput == InputRedeem; } }
        public int RedeemPoints { get { return _redeemPoints; } }
        /// <summary>
        /// The value of the clamped points, not of the typed text.
        /// </summary>
        public decimal RedeemAmount { get { return Loyalty.RedeemAmount(AppHost.Store, _redeemPoints); } }
        public bool HasRedeem { get { return _redeemPoints > 0; } }

        public string MemberTitle
        {
            get { return _member == null ? "" : _member.Name + " · " + MemberRow.LevelName(MemberLevel); }
        }

        public int MemberLevel
        {
            // The level comes from the member's lifetime TotalSpent.
            get { return _member == null ? 0 : Loyalty.LevelFor(AppHost.Store, _member.TotalSpent); }
        }

        public int MaxRedeemable
        {
            get
            {
                // Capped by the member's balance and by the subtotal after the keyed discount
                // only; Recalculate sets ManualDiscount before it reads this.
                return _member == null ? 0 : Loyalty.MaxRedeemable(AppHost.Store, _member.Points,
                                                                   _subtotal - ManualDiscount);
            }
        }

        public string MemberBalanceText
        {
            get
            {
                return _member == null ? ""
                    : Loc.F("Payment.MemberBalance", _member.Points.ToString("N0", Loc.Culture),
                            MaxRedeemable.ToString("N0", Loc.Culture));
            }
        }

        public string RedeemValueText { get { return Loc.F("Payment.RedeemValue", Loc.Money(RedeemAmount)); } }

        public int EarnPoints
        {
            // Points are earned on NetSubtotal, which already reflects both the discount and the
            // redemption.
            get { return _member == null ? 0 : Loyalty.Earn(AppHost.Store, MemberLevel, Amounts.NetSubtotal); }
        }

        public string EarnText
        {
            get { return Loc.F("Payment.WillEarn", EarnPoints.ToString("N0", Loc.Culture)); }
        }

        public bool HasEarn { get { return _member != null && EarnPoints > 0; } }

        /// <summary>
        /// Only the keyed discount, without redeemed points and without the subtotal cap.
        /// </summary>
        private decimal ManualDiscount { get; set; }

        public string PaidPointsText
        {
            get
            {
                // Filled in only after payment for an order with a member; the balance is read
                // again from the member service.
                return _paidOrder?.MemberId == null ? ""
                    : Loc.F("Payment.PointsResult", _paidOrder.PointsEarned.ToString("N0", Loc.Culture),
                            AppHost.Services.Members.Get(_paidOrder.MemberId)?.Points.ToString("N0", Loc.Culture));
            }
        }

        /// <summary>
        /// Clears the redeem text so points typed for one member do not carry over to another;
        /// passing null removes the member.
        /// </summary>
        public void SelectMember(Member member)
        {
            if (!CanEdit) return;
            _member = member;
            _redeemText = "";
            Recalculate();
        }

        public void ClearMember() { SelectMember(null); }

        public void UseMaxPoints()
        {
            if (!CanEdit) return;
            // Writes the cap as text; Recalculate clamps it again, so a cap below MinRedeemPoints
            // still ends as zero points.
            _redeemText = MaxRedeemable.ToString();
            Recalculate();
        }

        public bool DiscountInputActive { get { return _activeInput == InputDiscount; } }
        public bool TipInputActive { get { return _activeInput == InputTip; } }
        public bool TenderInputActive { get { return _activeInput == InputTender; } }
        public bool CustomTipSelected { get { return _tipPercent < 0; } }
        public bool NoTipSelected { get { return _tipPercent == 0; } }

        /// <summary>
        /// When foreign, the total is first converted into the selected currency with FromBaseUp.
        /// </summary>
        public void SetExactTender() { TenderedText = Parse.FormatMoney(IsForeign ? _currency.FromBaseUp(Total) : Total); }
        public void SetTender(decimal amount) { TenderedText = Parse.FormatMoney(amount); }

        public void SetTip(decimal percent)
        {
            TipPercent = percent;
            // A negative preset selects the custom tip and moves the keypad to the tip field; any
            // other preset sends the keypad back to tender if it was on tip. The keypad moves even
            // when the locked setter ignores the new percent.
            if (percent < 0) { ActiveInput = InputTip; return; }
            if (_activeInput == InputTip) ActiveInput = InputTender;
        }

        // ---- split payment ------------------------------------------
        private List<PaymentLine> _splitLines;

        public void SetSplit(List<PaymentLine> lines)
        {
            if (!CanEdit) return;
            // The list is kept by reference and its sum is not checked here; the next Recalculate
            // drops it if it no longer matches the total.
            _splitLines = lines;
            Refresh();
        }

        public void ClearSplit()
        {
            if (!CanEdit) return;
            _splitLines = null;
            Refresh();
        }

        // ---- discount approval -------------------------------------
        private User _discountApprover;
        private decimal _approvedDiscount;

        /// <summary>
        /// The part of the applied discount that does not come from points, floored at zero, e.g.
        /// discount 12 with 5 redeemed gives 7.
        /// </summary>
        public decimal ManualDiscountPart => Money.Round(Math.Max(0, Amounts.Discount - RedeemAmount));
        public bool DiscountNeedsApproval
        {
            get
            {
                // An approval covers one exact amount: approving 7 and then changing the discount
                // to 8 requires approval again. Users at Manager level or above never need it.
                return ManualDiscountPart > 0 && !AppHost.IsAtLeast(UserRole.Manager)
                    && (_discountApprover == null || _approvedDiscount != ManualDiscountPart);
            }
        }

        public void ApproveDiscount(User manager)
        {
            _discountApprover = manager;
            _approvedDiscount = ManualDiscountPart;
        }

        /// <summary>
        /// Keyed by index, method and amount and kept across Complete calls, so a retry of the same
        /// line reuses its attempt, while a changed amount starts a new one.
        /// </summary>
        private readonly Dictionary<string, CardAttempt> _attempts =
            new Dictionary<string, CardAttempt>();

        /// <summary>Any payment already taken on a gateway — the tab must not be cleared.</summary>
        public bool IsLocked { get { return _charged.Count > 0; } }

        /// <summary>A terminal was left in an unknown state; settle offline (see CardAttempt).</summary>
        public bool HasUnknownCharge { get { return _attempts.Values.Any(a => a.Unknown && !a.Charged); } }

        /// <summary>Nothing on the order may change once a charge may exist.</summary>
        public bool CanEdit { get { return !IsLocked && !HasUnknownCharge; } }

        public bool ShowLockNotice { get { return IsLocked || HasUnknownCharge; } }

        public string LockNoticeText
        {
            get
            {
                // Joins only the non-empty notices, one per line.
                return string.Join("\n", new[]
                {
                    ChargedText,
                    HasUnknownCharge ? Loc.T("Payment.UnknownLocked") : ""
                }.Where(t => t.Length > 0));
            }
        }

        /// <summary>
        /// Returns a new list on each read.
        /// </summary>
        public IReadOnlyList<PaymentLine> ChargedLines { get => _charged.Values.ToList(); }
        public string ChargedText
        {
            get
            {
                return IsLocked ? Loc.F("Payment.ChargedLocked",
                    Loc.Money(Money.Round(_charged.Values.Sum(l => l.Amount)))) : "";
            }
        }

        private static PaymentLine Copy(PaymentLine l)
        {
            // Copies the method, amount and card details; Tendered and ForeignAmount are not
            // carried over.
            return new PaymentLine { Method = l.Method, Amount = l.Amount, Nickname = l.Nickname,
                TransactionId = l.TransactionId, Provider = l.Provider,
                CardBrand = l.CardBrand, CardLastFour = l.CardLastFour };
        }

        /// <summary>
        /// Commits the bill. A card charge is the consequence of accepting that,
        /// so it runs ONLY after the request is fully validated and never again
        /// for a line that already paid; a line that fails stops the payment
        /// where it is (the order stays open).
        /// </summary>
        public bool Complete(Func<PaymentLine, CardAttempt, bool> charge = null)
        {
            PayRequest req = BuildRequest();
            // Validation runs before the loop, so the charge callback is reached only after
            // ValidatePay returns.
            AppHost.Services.Orders.ValidatePay(Order.Id, req, AppHost.CurrentUser);

            if (charge != null)
            {
                for (int i = 0; i < req.Lines.Count; i++)
                {
                    PaymentLine line = req.Lines[i];
                    // BuildRequest makes new line objects on each call, so a line charged in an
                    // earlier call gets its transaction details copied back and is not charged
                    // again.
                    if (_charged.TryGetValue(i, out PaymentLine done))
                    {
                        line.TransactionId = done.TransactionId;
                        line.Provider = done.Provider;
                        line.CardBrand = done.CardBrand;
                        line.CardLastFour = done.CardLastFour;
                        continue;
                    }
                    // The amount uses the invariant culture, so the key, e.g.
                    // "0|CREDIT_CARD|42.50", does not change with the display culture.
                    string key = i + "|" + line.Method + "|" + line.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (!_attempts.TryGetValue(key, out CardAttempt attempt))
                        _attempts[key] = attempt = new CardAttempt();

                    // The callback receives the line and its attempt; the charged or unknown state
                    // is read back from the attempt, and the bool result decides whether to
                    // continue.
                    bool ok = charge(line, attempt);
                    // Once a charge is known to have happened, no later decline or
                    // cancellation detail may erase it: the order can never be
                    // re-charged from this dialog, and the record says exactly
                    // what the terminal reported.
                    if (attempt.Charged)
                    {
                        // The copy keeps the stored charge apart from the request's line objects.
                        _charged[i] = Copy(line);
                        RememberCharge(i, line);
                    }
                    // Earlier charged lines stay in _charged and keep the dialog locked; the order
                    // is not paid.
                    if (!ok) { Refresh(); return false; }
                }
            }

            // Charge bookkeeping is cleared only after Pay returns, so PendingCharges becomes
            // empty once the bill is committed.
            _paidOrder = AppHost.Services.Orders.Pay(Order.Id, req, AppHost.CurrentUser);
            _charged.Clear();
            _chargeRecords.Clear();
            IsCompleted = true;
            RaisePropertyChanged(null);
            return true;
        }

        private void RememberCharge(int index, PaymentLine line)
        {
            // A failure is logged and not rethrown, so the payment goes on; PendingCharges then
            // builds a record with a null Id from the stored line.
            try { _chargeRecords[index] = AppHost.Services.Orders.RecordCardCharge(Order.Id, line, AppHost.CurrentUser); }
            catch (Exception ex) { Log.Error("Record card charge " + line.TransactionId + " " + line.Amount, ex); }
        }

        /// <summary>Everything the terminal actually charged that is not yet cleared
        /// into the bill — the partial-failure surface. Once a bill has committed,
        /// this is empty.</summary>
        public IReadOnlyList<CardCharge> PendingCharges
        {
            get
            {
                // Listed in line index order, preferring the record returned by the order service.
                return _charged.OrderBy(p => p.Key)
                    .Select(p => _chargeRecords.TryGetValue(p.Key, out CardCharge r) ? r
                        : new CardCharge { Id = null, OrderId = Order.Id, OrderNumber = Order.OrderNumber,
                            Amount = p.Value.Amount, PaymentMethod = p.Value.Method,
                            TransactionId = p.Value.TransactionId, Provider = p.Value.Provider,
                            CardBrand = p.Value.CardBrand, CardLastFour = p.Value.CardLastFour })
                    .ToList();
            }
        }

        // ---- internals ------------------------------------------------
        private PayRequest BuildRequest()
        {
            PayRequest req = new PayRequest
            {
                Discount = Amounts.Discount, Tip = Amounts.Tip, MemberId = _member?.Id,
                RedeemPoints = _redeemPoints,
                DiscountApprovedBy = _discountApprover != null && _approvedDiscount == ManualDiscountPart
                    ? _discountApprover : null
            };
            if (IsSplit)
            {
                req.IsSplit = true;
                // Split lines are added as the same objects, so a charge callback writes its
                // details onto them.
                req.Lines.AddRange(_splitLines);
            }
            else
            {
                // A zero total is never recorded as foreign. Amount is always the home-currency
                // total, Tendered is set only for home cash with a positive tender, and
                // ForeignAmount holds the typed foreign amount.
                bool foreign = IsForeign && Total > 0;
                req.Lines.Add(new PaymentLine
                {
                    Method = foreign ? PaymentMethod.Foreign(_currency.Code) : _method, Amount = Total,
                    Tendered = !foreign && _method == "CASH" && Tendered > 0 ? Tendered : (decimal?)null,
                    ForeignAmount = foreign ? Tendered : (decimal?)null
                });
            }
            return req;
        }

        private void BuildLines()
        {
            Lines = new List<BillLine>();
            // Rounds are listed in ascending order with a header each, even when every item in a
            // round is voided.
            foreach (IGrouping<int, OrderItem> round in Order.Items.GroupBy(i => i.SubmissionRound).OrderBy(g => g.Key))
            {
                Lines.Add(new BillLine { IsHeader = true, Header = Loc.F("Order.RoundN", round.Key) });
                foreach (OrderItem it in round.Where(i => !i.IsVoided))
                    Lines.Add(new BillLine
                    {
                        Quantity = it.Quantity, Name = it.ItemName, Modifiers = it.ModifierText,
                        Note = it.SpecialInstructions, UnitPrice = it.UnitPrice, LineTotal = it.LineTotal
                    });
            }
        }

        private void Recalculate()
        {
            decimal discountValue;
            Parse.TryMoney(_discountText, out discountValue);
            decimal computedDiscount = OrderCalculator.DiscountAmount(_subtotal, discountValue, _discountIsPercent);
            ManualDiscount = computedDiscount;

            // Redeeming points is a discount: it happens before tax and tip.
            int points;
            // A failed int.TryParse leaves points at zero.
            int.TryParse(_redeemText, out points);
            int maxPoints = MaxRedeemable;
            // Clamps the typed points, e.g. minimum 100, cap 250: 400 becomes 250 and the text is
            // rewritten to "250"; 50 becomes 0 and the text stays "50".
            _redeemPoints = (_member == null || points < AppHost.Store.MinRedeemPoints || maxPoints == 0)
                ? 0 : Math.Min(points, maxPoints);
            if (_redeemPoints > 0 && _redeemPoints != points) _redeemText = _redeemPoints.ToString();
            // The combined discount never exceeds the subtotal.
            computedDiscount = Math.Min(_subtotal, computedDiscount + RedeemAmount);

            // The first pass uses no tip, only to find net plus tax as the base for a percent tip.
            OrderAmounts ofSubtotal = OrderCalculator.Compute(_subtotal, computedDiscount, 0,
                AppHost.Services.Settings.Taxes);
            decimal tip;
            if (_tipPercent < 0)
            {
                decimal custom;
                // A negative custom tip counts as zero.
                tip = Parse.TryMoney(_customTipText, out custom) ? Math.Max(0, custom) : 0m;
            }
            else
            {
                // Tip is computed on net + tax (the amount actually owed on the bill).
                tip = OrderCalculator.TipAmount(ofSubtotal.NetSubtotal + ofSubtotal.Tax, _tipPercent);
            }
            // The second pass adds the tip to produce the amounts the screen shows and the request
            // sends.
            Amounts = OrderCalculator.Compute(_subtotal, computedDiscount, tip,
                AppHost.Services.Settings.Taxes);

            // A split must still cover the bill after figures change; otherwise re-split.
            if (_splitLines != null &&
                Money.Round(_splitLines.Sum(l => l.Amount)) != Amounts.Total)
                _splitLines = null;

            Refresh();
        }

        /// <summary>
        /// A null property name notifies every binding at once.
        /// </summary>
        private void Refresh() { RaisePropertyChanged(null); }
    }
}
