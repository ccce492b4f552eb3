/*
 * Runs the life of a restaurant order against the database: lookup and search, submitting lines in
 * numbered rounds, voiding and cancelling, kitchen-slip print tracking, card-charge bookkeeping,
 * payment and refund. Submit opens a table session when needed, reuses the table's live order or
 * creates one with a new order number, prices each line with its modifiers, and then calls
 * Recompute to rewrite the order totals. Pay calls Check first inside the same transaction, and
 * ValidatePay runs the same Check without a transaction so a card amount can be confirmed before
 * anything is written. Cancel, VoidItem, Refund and Pay each undo or settle the item sales counts,
 * loyalty figures and table state that earlier steps set up. Cancel and VoidItem refuse to run
 * while a PENDING card charge exists. FreeTable releases a table only once no other live order
 * remains on it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using GarraRia.Core.Data;
using GarraRia.Core.Data.Sqlite;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;

namespace GarraRia.Core.Services
{
    public class OrderService
    {
        /// <summary>
        /// Every read and write goes through this object, either with _db.Run or with
        /// _db.InTransaction when several statements must share one transaction.
        /// </summary>
        private readonly Database _db;
        /// <summary>
        /// Supplies the merchant id, store settings (order prefix, business day, loyalty, foreign
        /// currencies) and the tax setup passed to OrderCalculator.
        /// </summary>
        private readonly SettingsService _settings;
        /// <summary>
        /// Used only by FreeTable to release a table once its last live order closes.
        /// </summary>
        private readonly TableService _tables;

        public OrderService(Database db, SettingsService settings, TableService tables)
        {
            _db = db; _settings = settings; _tables = tables;
        }

        /// <summary>
        /// Read on each use, so a store that has no merchant id yet fails any order creation, order
        /// numbering or modifier lookup with Error.NotInitialized.
        /// </summary>
        private string MerchantId { get { return _settings.MerchantId ?? throw new BusinessException("Error.NotInitialized"); } }

        public Order Get(string id)
        {
            // Returns null for an unknown id; otherwise the order comes back with its Items and
            // Payments lists filled by Load.
            return _db.Run(cn =>
            {
                var o = Crud.Get<Order>(cn, id);
                if (o == null) return null;
                Load(cn, o);
                return o;
            });
        }

        /// <summary>
        /// Fills the two child lists on an order already read; every method that returns an Order
        /// calls this after the read so callers never see an order without its lines.
        /// </summary>
        private static void Load(IDbConnection cn, Order order)
        {
            // Lines come back grouped by submission round, and within a round in creation order;
            // rowid breaks ties between lines written with the same timestamp in one Submit call.
            order.Items = cn.Query<OrderItem>(
                "SELECT * FROM order_items WHERE order_id = @id ORDER BY submission_round, created_at, rowid",
                new { id = order.Id }).AsList();
            order.Payments = cn.Query<Payment>(
                "SELECT * FROM payments WHERE order_id = @id ORDER BY created_at",
                new { id = order.Id }).AsList();
        }

        /// <summary>The table's current live order.</summary>
        public Order OpenOrderOfTable(string tableId)
        {
            // A table can hold several orders over time; the live one is the newest whose status
            // is neither COMPLETED nor CANCELLED, and null means the table has none.
            return _db.Run(cn =>
            {
                var o = cn.QueryFirstOrDefault<Order>(
                    "SELECT * FROM orders WHERE table_id = @tableId " +
                        "AND status NOT IN ('COMPLETED','CANCELLED') ORDER BY created_at DESC LIMIT 1",
                    new { tableId });
                if (o != null) Load(cn, o);
                return o;
            });
        }

        /// <summary>
        /// Builds one SQL statement piece by piece, adding a clause and its parameter for each
        /// filter field that is set; a null filter behaves like an empty OrderFilter.
        /// </summary>
        public List<Order> Search(OrderFilter filter)
        {
            filter = filter ?? new OrderFilter();
            string sql = "SELECT * FROM orders WHERE 1 = 1 ";
            var p = new DynamicParameters();

            // A missing status means ALL. LIVE maps to every status except the two closed ones;
            // any other value is matched exactly after upper-casing.
            string status = (filter.Status ?? "ALL").ToUpperInvariant();
            switch (status)
            {
                case "LIVE":
                    sql += "AND status NOT IN ('COMPLETED','CANCELLED') ";
                    break;
                case "ALL":
                    break;
                default:
                    sql += "AND status = @status ";
                    p.Add("status", filter.Status.ToUpperInvariant());
                    break;
            }

            // Example: From set, To unset and IncludeOpen true keeps orders created at or after
            // From plus any live order, even one created earlier.
            if (filter.From.HasValue || filter.To.HasValue)
            {
                // The date window applies to created_at; IncludeOpen also takes in orders that are
                // still live, whenever they were created.
                string dateSql = "SELECT id FROM orders WHERE 1 = 1 ";
                if (filter.From.HasValue) { dateSql += "AND created_at >= @from "; p.Add("from", filter.From.Value); }
                if (filter.To.HasValue) { dateSql += "AND created_at < @to "; p.Add("to", filter.To.Value); }
                if (filter.IncludeOpen) dateSql += "UNION SELECT id FROM orders WHERE status NOT IN ('COMPLETED','CANCELLED') ";

                // The window is expressed as an id subquery so that the UNION of live orders can
                // widen it without disturbing the other AND clauses.
                sql += "AND id IN (" + dateSql + ") ";
            }

            if (!filter.TableId.IsBlank()) { sql += "AND table_id = @tableId "; p.Add("tableId", filter.TableId); }
            if (!filter.Search.IsBlank())
            {
                // All four columns share one parameter; the pattern from ToLikePattern is matched
                // with '!' as the escape character.
                sql += "AND (order_number LIKE @q ESCAPE '!' OR table_number LIKE @q ESCAPE '!'" +
                       " OR customer_name LIKE @q ESCAPE '!' OR customer_phone LIKE @q ESCAPE '!') ";
                p.Add("q", filter.Search.ToLikePattern());
            }
            // The limit is appended as text, not as a parameter; Math.Max keeps it at least 1, so
            // a Limit of 0 or below returns one row.
            sql += "ORDER BY created_at DESC LIMIT " + Math.Max(1, filter.Limit);

            return _db.Run(cn => cn.Query<Order>(sql, p).AsList());
        }

        // ----------------------------------------------------------------------
        // Ordering
        // ----------------------------------------------------------------------

        public OrderSubmitResult Submit(string tableId, IEnumerable<NewOrderLine> lines, string kitchenNotes,
                                        User by, int? guestCount = null, string customerName = null)
        {
            // Lines with zero or negative quantity or no item id are dropped silently; only when
            // nothing is left does the call fail with Error.OrderEmpty.
            var wanted = (lines ?? Enumerable.Empty<NewOrderLine>())
                .Where(l => l.Quantity > 0 && !l.ItemId.IsBlank()).ToList();
            if (wanted.Count == 0) throw new BusinessException("Error.OrderEmpty");
            kitchenNotes = kitchenNotes.NullIfBlank();

            // Read before the transaction opens, so a missing merchant id fails before anything is
            // written.
            string merchantId = MerchantId;
            // Every statement below passes tx, so table session, order header, lines, sales counts
            // and totals are written in one transaction.
            return _db.InTransaction((cn, tx) =>
            {
                var now = Clock.Now;

                DiningTable table = null;
                // A blank tableId makes a takeout order with no table, no session and no
                // live-order lookup.
                if (!tableId.IsBlank())
                {
                    table = Crud.Get<DiningTable>(cn, tableId, tx) ?? throw new BusinessException("Error.TableNotFound");
                    // A reserved table cannot take an order; any other status falls through to the
                    // session check below.
                    if (table.Status == "RESERVED") throw new BusinessException("Error.TableReserved", table.TableNumber);
                }

                // A table carries one live order: adding to a table whose order is closed (or that
                // has none) simply starts a fresh one. The closed order stays in history.
                Order order = table == null ? null : cn.QueryFirstOrDefault<Order>(
                    "SELECT * FROM orders WHERE table_id = @id " +
                        "AND status NOT IN ('COMPLETED','CANCELLED') ORDER BY created_at DESC LIMIT 1",
                    new { id = table.Id }, tx);

                // True when the lines are being added to an existing live order instead of
                // starting a new one; it is returned to the caller as IsAppended.
                bool isAppended = order != null;
                int round = 1;
                string notes = null;

                if (table != null)
                {
                    // A table that is not ACTIVE, or is ACTIVE with no session, gets a new session
                    // lasting 12 hours from now, led by the submitting user.
                    if (table.Status != "ACTIVE" || table.CurrentSessionId == null)
                    {
                        var sess = new TableSession
                        {
                            MerchantId = merchantId, TableId = table.Id, TableNumber = table.TableNumber,
                            StartedAt = now, ExpiresAt = now.AddHours(12), UpdatedAt = now,
                            LeaderUserId = by?.Id
                        };
                        Crud.Insert(cn, sess, tx);
                        cn.Execute(
                            "UPDATE tables SET status = 'ACTIVE', current_session_id = @sid, updated_at = @now WHERE id = @id",
                            new { sid = sess.Id, now, id = table.Id }, tx);
                        TableService.Log(cn, tx, table, "OPEN", table.Status, "ACTIVE", sess.Id, by);
                        // Set in memory as well as in the database, because a new order created
                        // below takes its SessionId from this object.
                        table.CurrentSessionId = sess.Id;

                        // An existing live order on a table that had lost its session is moved
                        // onto the new session so both point at the same sitting.
                        if (order != null)
                            cn.Execute("UPDATE orders SET session_id = @sid WHERE id = @id", new { sid = sess.Id, id = order.Id }, tx);
                    }
                }

                if (isAppended)
                {
                    // Rounds count up per order: a fresh order starts at 1, and a third submission
                    // to an order whose lines reach round 2 becomes round 3.
                    int last = cn.ExecuteScalar<int?>(
                        "SELECT MAX(submission_round) FROM order_items WHERE order_id = @id", new { id = order.Id }, tx) ?? 0;
                    round = last + 1;
                    // New notes on an appended order are added under a round marker, e.g. existing
                    // notes + "\n--- 3 ---\n" + new notes; blank new notes leave the stored notes
                    // alone.
                    if (kitchenNotes != null)
                        notes = string.IsNullOrEmpty(order.KitchenNotes)
                            ? kitchenNotes
                            : order.KitchenNotes + "\n--- " + round + " ---\n" + kitchenNotes;
                }
                else
                {
                    // A new order starts CONFIRMED, is DINE_IN when it has a table and TAKEOUT
                    // otherwise, and records the store's business day rather than the calendar
                    // date of now.
                    order = new Order
                    {
                        MerchantId = merchantId,
                        SessionId = table?.CurrentSessionId,
                        TableId = table?.Id, TableNumber = table?.TableNumber,
                        OrderType = table == null ? "TAKEOUT" : "DINE_IN",
                        OrderNumber = NextOrderNumber(cn, tx, now),
                        Status = OrderStatus.Confirmed,
                        KitchenNotes = kitchenNotes,
                        BusinessDate = _settings.Store.BusinessDay(now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        CreatedBy = by?.Id, CreatedByName = by?.Name,
                        GuestCount = guestCount, CustomerName = customerName.NullIfBlank(),
                        CreatedAt = now, UpdatedAt = now
                    };
                    // Inserted before any line is priced so the lines can reference order.Id; an
                    // exception while pricing later in this lambda aborts the call.
                    Crud.Insert(cn, order, tx);
                }

                // ---- Resolve and price the lines ----
                var itemIds = wanted.Select(l => l.ItemId).Distinct().ToList();
                // Only active items are loaded; a requested item that is inactive or unknown is
                // simply absent from the dictionary and fails below with Error.ItemNotFound.
                var items = cn.Query<Item>(
                    "SELECT * FROM items WHERE id IN @itemIds AND is_active = 1", new { itemIds }, tx).ToDictionary(i => i.Id);

                // Links are restricted to active groups of this merchant and kept in sort_order,
                // which decides the order groups are checked in ChooseModifiers.
                var links = cn.Query<ItemGroupLink>(
                    "SELECT img.item_id, img.modifier_group_id AS group_id FROM item_modifier_groups img " +
                        "JOIN modifier_groups mg ON mg.id = img.modifier_group_id " +
                        "WHERE img.item_id IN @itemIds AND mg.is_active = 1 AND mg.merchant_id = @merchantId " +
                        "ORDER BY img.sort_order", new { itemIds, merchantId }, tx).AsList();

                var groupIds = links.Select(l => l.GroupId).Distinct().ToList();
                var groups = groupIds.Count == 0 ? new Dictionary<string, ModifierGroup>()
                    : cn.Query<ModifierGroup>("SELECT * FROM modifier_groups WHERE id IN @groupIds",
                          new { groupIds }, tx).ToDictionary(g => g.Id);
                // Active options are attached to their group in sort_order; skipped entirely when
                // no item has an active group, avoiding an empty IN list.
                if (groupIds.Count > 0)
                    foreach (var opt in cn.Query<ModifierOption>(
                        "SELECT * FROM modifier_options WHERE group_id IN @groupIds AND is_active = 1 ORDER BY sort_order",
                        new { groupIds }, tx))
                        if (groups.TryGetValue(opt.GroupId, out var g)) g.Options.Add(opt);

                int added = 0;
                // Each wanted line becomes one order_items row, even when two lines name the same
                // item.
                foreach (var wantedLine in wanted)
                {
                    if (!items.TryGetValue(wantedLine.ItemId, out var item)) throw new BusinessException("Error.ItemNotFound");
                    // Unlike is_active, which hides an item from the query, IsAvailable keeps the
                    // item visible but refuses it by name.
                    if (!item.IsAvailable) throw new BusinessException("Error.ItemUnavailable", item.DefaultName);

                    // Only groups that survived the active and merchant filters are passed on, in
                    // link sort order.
                    var itemGroups = links.Where(l => l.ItemId == item.Id && groups.ContainsKey(l.GroupId))
                                          .Select(l => groups[l.GroupId]).ToList();
                    var mods = ChooseModifiers(item, itemGroups, wantedLine.OptionIds).Select(o => new SelectedModifier
                    {
                        Name = o.Name, PriceAdjustment = Money.Round(o.PriceAdjustment)
                    }).ToList();

                    // Example: base 8.50 with modifiers +1.00 and -0.50 gives extra 0.50, unit
                    // 9.00, and for quantity 2 a LineTotal of 18.00. A discount modifier can drive
                    // the unit below zero, which is refused.
                    decimal extra = Money.Round(mods.Sum(m => m.PriceAdjustment));
                    decimal unit = Money.Round(item.BasePrice + extra);
                    if (unit < 0) throw new BusinessException("Error.LinePriceNegative", item.DefaultName);

                    Crud.Insert(cn, new OrderItem
                    {
                        OrderId = order.Id, ItemId = item.Id,
                        // Who ordered it. On a shared order the kitchen needs this, and a receipt
                        // split per guest has to know which round is whose.
                        ParticipantNickname = by?.Name,
                        ItemCode = item.Code, ItemName = item.DefaultName, ItemDescription = item.DefaultDescription,
                        ItemImageUrl = item.ImageSmallUrl,
                        Quantity = wantedLine.Quantity, UnitPrice = unit, ModifiersPrice = extra,
                        LineTotal = Money.Round(unit * wantedLine.Quantity),
                        SelectedModifiers = SelectedModifier.ToJson(mods),
                        SpecialInstructions = wantedLine.Notes.NullIfBlank(),
                        SubmissionRound = round, SubmittedAt = now, CreatedAt = now, UpdatedAt = now
                    }, tx);

                    // Sales counts rise as soon as the line is written; Cancel, VoidItem and
                    // Refund take them back out.
                    cn.Execute("UPDATE items SET total_sold = total_sold + @q, updated_at = @now WHERE id = @id",
                        new { q = wantedLine.Quantity, now, id = item.Id }, tx);
                    added++;
                }

                if (added == 0) throw new BusinessException("Error.OrderEmpty");

                // Totals are recomputed from the stored lines rather than from this loop, so
                // earlier rounds and voided lines are handled the same way everywhere.
                Recompute(cn, tx, order.Id);
                // Written after Recompute, which only touches the money columns, so the merged
                // kitchen notes are kept.
                if (notes != null) cn.Execute("UPDATE orders SET kitchen_notes = @notes WHERE id = @id", new { notes, id = order.Id }, tx);

                // Re-read so the caller sees the totals and notes as stored, not the in-memory
                // copy built above.
                order = Crud.Get<Order>(cn, order.Id, tx);
                Load(cn, order);
                return new OrderSubmitResult { Order = order, IsAppended = isAppended, Round = round };
            });
        }

        /// <summary>
        /// Pick the modifiers for an item: the chosen ones, with per-group min/max checked and
        /// required groups backfilled with their defaults so a forgotten radio never surprises you.
        /// </summary>
        private static List<ModifierOption> ChooseModifiers(Item item, List<ModifierGroup> itemGroups, List<string> optionIds)
        {
            // An option reachable through two groups appears once here; the first occurrence wins.
            var all = itemGroups.SelectMany(g => g.Options).GroupBy(o => o.Id).ToDictionary(g => g.Key, g => g.First());
            var chosen = new List<ModifierOption>();
            // Repeated option ids count once; an id that is not an active option of one of the
            // item's active groups fails the whole submission.
            foreach (var id in (optionIds ?? new List<string>()).Distinct())
            {
                if (!all.TryGetValue(id, out var o)) throw new BusinessException("Error.ModifierUnavailable", item.DefaultName);
                chosen.Add(o);
            }

            foreach (var group in itemGroups)
            {
                // A group with no active options is skipped, so a required group that has lost all
                // its options does not block ordering.
                if (group.Options.Count == 0) continue;
                var picked = chosen.Where(o => o.GroupId == group.Id).ToList();

                // A required group needs at least one pick even if MinSelections is 0, and min
                // never exceeds the number of options. Example: required, MinSelections 0, three
                // options gives min 1.
                int min = Math.Min(group.IsRequired ? Math.Max(1, group.MinSelections) : group.MinSelections,
                                   group.Options.Count);
                // A single-choice group allows one pick; a multiple-choice group uses
                // MaxSelections, where null or 0 means no upper limit.
                int? max = group.IsMultiple ? group.MaxSelections : 1;

                // Backfill happens only when the guest chose nothing in this group; a partial
                // choice is checked as given, not topped up with defaults.
                if (picked.Count == 0 && min > 0)
                {
                    picked = group.Options.Where(o => o.IsDefault).Take(max ?? int.MaxValue).ToList();
                    chosen.AddRange(picked);
                }
                // Fails when the defaults, or the guest's picks, are still fewer than min, e.g. a
                // required group with no default option and nothing chosen.
                if (picked.Count < min) throw new BusinessException("Error.ModifierMin", group.Name, min);
                if (max.HasValue && max.Value > 0 && picked.Count > max.Value)
                    throw new BusinessException("Error.ModifierMax", group.Name, max.Value);
            }
            return chosen;
        }

        // ---------------------------------------------------------------
        // Numbers
        // ---------------------------------------------------------------

        private string NextOrderNumber(IDbConnection cn, IDbTransaction tx, DateTime now)
        {
            string prefix = _settings.Store.OrderPrefix;
            string day = _settings.Store.BusinessDay(now).ToString("yyyyMMdd", CultureInfo.InvariantCulture);

            // With SEQUENTIAL numbering each merchant has one counter per business day; any other
            // setting, including no merchant, uses the time-based form below.
            if (_settings.Merchant?.OrderNumberType == "SEQUENTIAL")
            {
                var merchantId = MerchantId;
                // Tries to bump the day's counter first and inserts it at 1 only when no row was
                // updated, so the first order of a business day gets sequence 1.
                if (cn.Execute("UPDATE merchant_order_sequences SET current_sequence = current_sequence + 1 " +
                               "WHERE merchant_id = @merchantId AND date_string = @date",
                               new { merchantId, date = day }, tx) == 0)
                    cn.Execute("INSERT INTO merchant_order_sequences (merchant_id, date_string, current_sequence) " +
                               "VALUES (@merchantId, @date, 1)", new { merchantId, date = day }, tx);

                // Read back inside the same transaction, giving the value this call just wrote;
                // sequence 7 is formatted as 0007 after the prefix and day.
                int seq = cn.ExecuteScalar<int>(
                    "SELECT current_sequence FROM merchant_order_sequences WHERE merchant_id = @merchantId AND date_string = @date",
                    new { merchantId, date = day }, tx);
                return string.Format("{0}-{1}-{2:0000}", prefix, day, seq);
            }

            // Time-based numbers use the clock to the second; when that number already exists the
            // suffix -2, then -3 and so on is added until one is free.
            string basis = prefix + "-" + day + "-" + now.ToString("HHmmss", CultureInfo.InvariantCulture);
            string candidate = basis;
            int n = 2;
            while (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM orders WHERE order_number = @candidate", new { candidate }, tx) > 0)
                candidate = basis + "-" + n++;
            return candidate;
        }

        /// <summary>
        /// Rewrites subtotal, discount, tax, total and tax breakdown from the stored lines, keeping
        /// the order's current discount and tip; does nothing for a missing or closed order.
        /// </summary>
        private void Recompute(IDbConnection cn, IDbTransaction tx, string orderId)
        {
            var order = Crud.Get<Order>(cn, orderId, tx);
            if (order == null || !order.IsOpen) return;

            // Cancelled lines don't count at all: not in the subtotal, not in tax.
            decimal subtotal = cn.ExecuteScalar<decimal>(
                "SELECT " + SqliteConnection.SumMoney("line_total") +
                " FROM order_items WHERE order_id = @orderId AND preparation_status <> 'CANCELLED'",
                new { orderId }, tx);

            // Discount and tip are the order's stored amounts, so a discount given earlier
            // survives new rounds; OrderCalculator may adjust the discount, and its result is
            // written back.
            var a = OrderCalculator.Compute(subtotal, order.DiscountAmount, order.TipAmount, _settings.Taxes);
            cn.Execute(
                "UPDATE orders SET subtotal = @Subtotal, discount_amount = @Discount, " +
                    "tax_amount = @Tax, total_amount = @Total, tax_details = @details, updated_at = @now " +
                    "WHERE id = @orderId",
                new { a.Subtotal, Discount = a.Discount, a.Tax, a.Total, details = TaxLine.ToJson(a.TaxLines), now = Clock.Now, orderId }, tx);
        }

        // ---------------------------------------------------------------
        // Changing an order
        // ---------------------------------------------------------------

        public void SetStatus(string orderId, string status)
        {
            // Null becomes an empty string and fails validation; the accepted values are compared
            // after upper-casing.
            status = (status ?? "").ToUpperInvariant();
            if (status != OrderStatus.Pending && status != OrderStatus.Confirmed &&
                status != OrderStatus.Completed && status != OrderStatus.Cancelled)
                throw new BusinessException("Error.StatusInvalid");

            // Cancellation goes through Cancel, which requires a manager; with no user passed
            // here, this path ends in Error.ManagerRequired.
            if (status == OrderStatus.Cancelled) { Cancel(orderId, null, null); return; }

            _db.InTransaction((cn, tx) =>
            {
                var o = Crud.Get<Order>(cn, orderId, tx) ?? throw new BusinessException("Error.OrderNotFound");
                // Only an open order can change status; a closed one is refused rather than
                // reopened.
                if (!o.IsOpen) throw new BusinessException("Error.OrderClosed");
                cn.Execute("UPDATE orders SET status = @status, updated_at = @now WHERE id = @orderId",
                    new { status, now = Clock.Now, orderId }, tx);
            });
        }

        /// <summary>Cancelling, voiding a line and refunding are the three ways money leaves a sale, so
        /// they are the three operations a waiter cannot do alone.</summary>
        internal static void RequireManager(User by)
        {
            // Relies on the ordering of UserRole values: Manager and every role above it pass.
            if (by == null || by.Role < UserRole.Manager) throw new BusinessException("Error.ManagerRequired");
        }

        /// <summary>A card we have charged but not been able to take back shows on the client's
        /// statement, and no reprint will explain it.</summary>
        internal static void RequireNoPendingCardCharge(IDbConnection cn, IDbTransaction tx, string orderId)
        {
            // Any PENDING card charge on the order blocks the operation until ResolveCardCharge or
            // Pay moves it out of PENDING.
            if (cn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM card_charges WHERE order_id = @orderId AND status = 'PENDING'",
                new { orderId }, tx) > 0)
                throw new BusinessException("Error.CardChargePending");
        }

        public void Cancel(string orderId, string reason, User by)
        {
            // Checked before the transaction, so a non-manager never opens one; the later uses of
            // by.Name depend on this check.
            RequireManager(by);

            _db.InTransaction((cn, tx) =>
            {
                var o = Crud.Get<Order>(cn, orderId, tx) ?? throw new BusinessException("Error.OrderNotFound");
                if (!o.IsOpen) throw new BusinessException("Error.OrderClosed");
                RequireNoPendingCardCharge(cn, tx, orderId);

                // A blank reason leaves customer notes unchanged; otherwise "Cancelled: reason" is
                // appended on a new line after any existing notes.
                string reasonText = reason.IsBlank()
                    ? o.CustomerNotes
                    : (string.IsNullOrEmpty(o.CustomerNotes) ? "" : o.CustomerNotes + "\n") + "Cancelled: " + reason.Trim();

                // The lines themselves keep their preparation status; only the order header
                // becomes CANCELLED.
                cn.Execute(
                    "UPDATE orders SET status = 'CANCELLED', customer_notes = @notes, " +
                    "cancelled_by = @name, updated_at = @now WHERE id = @orderId",
                    new { notes = reasonText, name = by.Name, now = Clock.Now, orderId }, tx);

                // Take back what the live lines added to the sales counts, as void and refund do.
                BackOutSales(cn, tx, orderId);

                // The order's own row is excluded from FreeTable's count, so the table is freed
                // unless a different live order sits on it.
                FreeTable(cn, tx, o, "CLOSE", by);
            });
        }

        /// <summary>
        /// Void one line without touching the rest of the order. Manager-initiated: it changes what
        /// the till totals and what the kitchen and the receipt show. The void is KEPT (status
        /// CANCELLED) so a click is always traceable to a name and a moment.
        ///
        /// Voiding the only remaining line cancels the order too and frees the table, because an
        /// order with nothing on it can neither pay nor print.
        /// </summary>
        public Order VoidItem(string orderItemId, User by)
        {
            RequireManager(by);

            return _db.InTransaction((cn, tx) =>
            {
                // The order is read through the line, so the caller only needs the line id.
                var item = Crud.Get<OrderItem>(cn, orderItemId, tx) ?? throw new BusinessException("Error.ItemNotFound");
                var order = Crud.Get<Order>(cn, item.OrderId, tx);
                if (!order.IsOpen) throw new BusinessException("Error.OrderClosed");
                RequireNoPendingCardCharge(cn, tx, order.Id);

                var now = Clock.Now;
                // Voiding a line that is already voided is a no-op that returns the current order.
                if (item.IsVoided) { Load(cn, order); return order; }

                cn.Execute(
                    "UPDATE order_items SET preparation_status = 'CANCELLED', voided_by = @name, updated_at = @now WHERE id = @orderItemId",
                    new { name = by.Name, now, orderItemId }, tx);

                // Back the sales count out, so a voided line does not still look like a hot seller.
                if (item.ItemId != null)
                    cn.Execute("UPDATE items SET total_sold = MAX(0, total_sold - @q) WHERE id = @id",
                        new { q = item.Quantity, id = item.ItemId }, tx);

                // Counted after the void, so a value of 0 means the line just voided was the last
                // live one.
                int live = cn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM order_items WHERE order_id = @id AND preparation_status <> 'CANCELLED'",
                    new { id = order.Id }, tx);

                if (live == 0)
                {
                    // Nothing left to bill: cancel the order with its totals zeroed.
                    cn.Execute(
                        "UPDATE orders SET status = 'CANCELLED', subtotal = 0, tax_amount = 0, total_amount = 0, tax_details = '[]', cancelled_by = @name, updated_at = @now WHERE id = @id",
                        new { name = by.Name, now, id = order.Id }, tx);
                    FreeTable(cn, tx, order, "CLOSE", by);
                }
                else
                {
                    // With live lines remaining, totals are rebuilt without the voided line, which
                    // Recompute's CANCELLED filter leaves out.
                    Recompute(cn, tx, order.Id);
                }

                order = Crud.Get<Order>(cn, order.Id, tx);
                Load(cn, order);
                return order;
            });
        }

        public void SetKitchenNotes(string orderId, string notes)
        {
            // Overwrites rather than appends, unlike Submit; blank notes clear the field. No
            // open-order check is made.
            _db.Run(cn => cn.Execute("UPDATE orders SET kitchen_notes = @notes, updated_at = @now WHERE id = @orderId",
                new { notes = notes.NullIfBlank(), now = Clock.Now, orderId }));
        }

        /// <summary>Kitchen-slip printing state: per printer, the highest round already printed.</summary>
        public System.Collections.Generic.Dictionary<string, int> KitchenPrintedRounds(string orderId)
        {
            // Returns printer id to last printed round; the ON CONFLICT target in
            // MarkKitchenPrinted relies on a unique (order_id, printer_id) key, so each printer
            // appears at most once.
            return _db.Run(cn => cn.Query<KitchenPrint>(
                    "SELECT printer_id, last_round FROM kitchen_prints WHERE order_id = @orderId",
                    new { orderId })
                .ToDictionary(k => k.PrinterId, k => k.LastRound));
        }

        /// <summary>
        /// Upsert per printer: the first print inserts a row, later ones keep the higher round,
        /// e.g. stored 3 and round 2 leaves 3, while printed_at is always updated.
        /// </summary>
        public void MarkKitchenPrinted(string orderId, string printerId, int round)
        {
            _db.Run(cn => cn.Execute(
                "INSERT INTO kitchen_prints (order_id, printer_id, last_round, printed_at) " +
                "VALUES (@orderId, @printerId, @round, @now) " +
                "ON CONFLICT (order_id, printer_id) DO UPDATE SET last_round = MAX(last_round, excluded.last_round), printed_at = excluded.printed_at",
                new { orderId, printerId, round, now = Clock.Now }));
        }

        /// <summary>Global kitchen-slip state: the highest round printed overall.</summary>
        public void MarkKitchenPrinted(string orderId, int round)
        {
            // Order-wide counterpart of the per-printer overload; MAX means printing an older
            // round again never moves the marker back.
            _db.Run(cn => cn.Execute(
                "UPDATE orders SET last_printed_round = MAX(last_printed_round, @round), updated_at = @now WHERE id = @orderId",
                new { round, now = Clock.Now, orderId }));
        }

        /// <summary>Take back what this sale added to the sales counts, leaving voided lines out.</summary>
        private static void BackOutSales(IDbConnection cn, IDbTransaction tx, string orderId)
        {
            // For every item on the order, subtracts the total quantity of its non-cancelled
            // lines, clamped at 0. Voided lines were already backed out by VoidItem, so leaving
            // them out avoids subtracting them twice.
            cn.Execute(
                "UPDATE items SET total_sold = MAX(0, total_sold - (SELECT COALESCE(SUM(oi.quantity), 0) " +
                "FROM order_items oi WHERE oi.order_id = @orderId AND oi.item_id = items.id AND oi.preparation_status <> 'CANCELLED')) " +
                "WHERE id IN (SELECT item_id FROM order_items WHERE order_id = @orderId AND item_id IS NOT NULL)",
                new { orderId }, tx);
        }

        /// <summary>Release the order's table unless another live order is still on it.</summary>
        private void FreeTable(IDbConnection cn, IDbTransaction tx, Order order, string operation, User by)
        {
            // Takeout orders and orders whose table row no longer exists leave table state
            // untouched.
            if (order.TableId == null) return;
            var table = Crud.Get<DiningTable>(cn, order.TableId, tx);
            if (table == null) return;

            long open = cn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM orders WHERE table_id = @tid AND id <> @oid " +
                "AND status NOT IN ('COMPLETED','CANCELLED')",
                new { tid = table.Id, oid = order.Id }, tx);
            // The operation name and user are passed through to TableService for its own logging.
            if (open == 0) _tables.ReleaseTable(cn, tx, table, operation, by);
        }

        /// <summary>
        /// Take a paid order back. Manager only, and always for a reason: refunds happen, but
        /// every one must be defensible at the till the next morning. The sale survives as a record
        /// (payment status REFUNDED) rather than being deleted.
        /// </summary>
        public Order Refund(string orderId, string reason, User by)
        {
            // Both the manager check and the reason check happen before the transaction opens.
            RequireManager(by);
            if (reason.IsBlank()) throw new BusinessException("Error.RefundReasonRequired");

            return _db.InTransaction((cn, tx) =>
            {
                var order = Crud.Get<Order>(cn, orderId, tx) ?? throw new BusinessException("Error.OrderNotFound");
                // Checked before Paid, so an order already refunded reports AlreadyRefunded rather
                // than a payment problem.
                if (order.IsRefunded) throw new BusinessException("Error.AlreadyRefunded");
                if (!order.Paid) throw new BusinessException("Error.NotPaid");

                var now = Clock.Now;

                cn.Execute(
                    "UPDATE orders SET payment_status = 'REFUNDED', refunded_at = @now, refunded_by = @name, " +
                    "refund_reason = @reason, updated_at = @now WHERE id = @orderId",
                    new { now, name = by.Name, reason = reason.Trim(), orderId }, tx);
                // Every payment row of the order is marked REFUNDED, whatever its method.
                cn.Execute("UPDATE payments SET status = 'REFUNDED', updated_at = @now WHERE order_id = @orderId", new { now, orderId }, tx);

                // The order stays COMPLETED; only the sales counts of its live lines are taken
                // back.
                BackOutSales(cn, tx, orderId);

                if (order.MemberId != null)
                {
                    var member = Crud.Get<Member>(cn, order.MemberId, tx);
                    if (member != null)
                    {
                        // Undo the points both ways: what the sale earned goes out, what it
                        // cost to redeem comes back.
                        int net = order.PointsRedeemed - order.PointsEarned;
                        if (net != 0) MemberService.ApplyPoints(cn, tx, member, net,
                            MemberPointLog.Adjust, orderId, "Refund " + order.OrderNumber, by.Name);

                        // Total spent drops by the order's stored total and visit count by one,
                        // both clamped at 0.
                        cn.Execute(
                            "UPDATE members SET total_spent = MAX(0, total_spent - @total), " +
                            "visit_count = MAX(0, visit_count - 1), updated_at = @now WHERE id = @id",
                            new { total = order.TotalAmount, now, id = member.Id }, tx);
                    }
                }

                var refunded = Crud.Get<Order>(cn, orderId, tx);
                Load(cn, refunded);
                return refunded;
            });
        }

        public CardCharge RecordCardCharge(string orderId, PaymentLine line, User by)
        {
            // Checked before the database is touched; a null order id or unknown order fails
            // inside with Error.OrderNotFound.
            if (line == null) throw new ArgumentNullException("line");

            return _db.Run(cn =>
            {
                // Runs outside a transaction and records the charge even if the order is already
                // closed.
                var order = Crud.Get<Order>(cn, orderId) ?? throw new BusinessException("Error.OrderNotFound");

                var charge = new CardCharge
                {
                    OrderId = order.Id, OrderNumber = order.OrderNumber,
                    Amount = Money.Round(line.Amount), Currency = _settings.Merchant?.CurrencyCode,
                    PaymentMethod = line.Method,
                    TransactionId = line.TransactionId.NullIfBlank(),
                    Provider = line.Provider.NullIfBlank(),
                    CardBrand = line.CardBrand.NullIfBlank(),
                    CardLastFour = line.CardLastFour.NullIfBlank(),
                    OperatorName = by?.Name
                };
                // Status is not set here; PendingCardCharges and the blocking checks look for rows
                // with status PENDING.
                Crud.Insert(cn, charge);
                return charge;
            });
        }

        public void ResolveCardCharge(string id, string status, string note = null)
        {
            // Only the two manual outcomes may be set by this method; SETTLED is written by Pay.
            if (status != CardCharge.Refunded && status != CardCharge.Manual)
                throw new ArgumentOutOfRangeException("status");

            // The PENDING condition makes a second resolution, or one after Pay settled the
            // charge, affect no row.
            _db.Run(cn => cn.Execute(
                "UPDATE card_charges SET status = @status, note = @note, resolved_at = @now WHERE id = @id AND status = 'PENDING'",
                new { status, note = note.NullIfBlank(), now = Clock.Now, id }));
        }

        public List<CardCharge> PendingCardCharges()
        {
            // Oldest first, so the longest-standing charge is listed at the top.
            return _db.Run(cn => cn.Query<CardCharge>("SELECT * FROM card_charges WHERE status = 'PENDING' ORDER BY created_at").AsList());
        }

        // ----------------------------------------------------------------------
        // Payment
        // ----------------------------------------------------------------------

        /// <summary>What this order would cost if it were paid now. Drives the payment screen.</summary>
        public OrderAmounts Preview(Order order, decimal discount, decimal tip)
        {
            // Works from the lines already loaded on the order, skipping voided ones, and writes
            // nothing; the stored discount and tip are ignored in favour of the arguments.
            decimal subtotal = order.Items.Where(i => !i.IsVoided).Sum(i => i.LineTotal);
            return OrderCalculator.Compute(subtotal, discount, tip, _settings.Taxes);
        }

        /// <summary>
        /// Close an order: record the payment(s), mark it settled, free the table.
        /// </summary>
        public Order Pay(string orderId, PayRequest request, User by)
        {
            // The checks in Check and all writes below share one transaction, so the order cannot
            // change between being checked and being settled.
            return _db.InTransaction((cn, tx) =>
            {
                var c = Check(cn, tx, orderId, request, by);
                var order = c.Order;
                var amounts = c.Amounts;
                var store = _settings.Store;
                var member = c.Member;
                int redeem = c.Redeem;
                var now = Clock.Now;
                string currency = _settings.Merchant?.CurrencyCode;

                // One Payment row per request line; leg numbers start at 1 and name unnamed split
                // payers "Guest 1", "Guest 2" and so on.
                int leg = 0;
                foreach (var line in request.Lines)
                {
                    leg++;
                    var foreign = PaymentMethod.IsForeign(line.Method) ? store.FindForeignCurrency(PaymentMethod.ForeignCode(line.Method)) : null;

                    // Foreign-currency lines record the foreign amount converted to base currency
                    // as tendered; cash uses Tendered when given, else the line amount; other
                    // methods record none.
                    decimal? tendered = foreign != null ? foreign.ToBase(line.ForeignAmount ?? 0)
                                      : line.Method == PaymentMethod.Cash ? (line.Tendered ?? line.Amount)
                                      : (decimal?)null;

                    Crud.Insert(cn, new Payment
                    {
                        OrderId = order.Id,
                        Amount = Money.Round(line.Amount),
                        TenderedAmount = tendered,
                        ChangeAmount = tendered.HasValue ? Money.Round(tendered.Value - line.Amount) : (decimal?)null,
                        Currency = foreign != null ? foreign.Code : currency,
                        ForeignAmount = foreign != null ? Money.Round(line.ForeignAmount.Value) : (decimal?)null,
                        ExchangeRate = foreign != null
                            ? foreign.Rate.ToString("0.######", CultureInfo.InvariantCulture)
                            : null,
                        PaymentMethod = line.Method,
                        TransactionId = line.TransactionId.NullIfBlank(),
                        ProviderResponse = line.Provider.NullIfBlank(),
                        CardBrand = line.CardBrand.NullIfBlank(),
                        CardLastFour = line.CardLastFour.NullIfBlank(),
                        ParticipantNickname = !request.IsSplit ? null : line.Nickname.NullIfBlank() ?? "Guest " + leg,
                        IsLeaderPayment = !request.IsSplit || leg == 1,
                        ProcessedAt = now, CreatedAt = now
                    }, tx);
                }

                // Split shares are derived from the line amounts and stored as already paid, one
                // reference row per payer in line order.
                if (request.IsSplit)
                {
                    var shares = OrderCalculator.SplitShares(amounts.Total, amounts.Tax, amounts.Tip,
                                                             request.Lines.Select(l => l.Amount));
                    for (int i = 0; i < shares.Count; i++)
                        Crud.Insert(cn, new SplitBillReference
                        {
                            OrderId = order.Id,
                            ParticipantNickname = request.Lines[i].Nickname.NullIfBlank() ?? "Guest " + (i + 1),
                            TotalShare = shares[i].Amount, TaxShare = shares[i].Tax, TipShare = shares[i].Tip,
                            Subtotal = shares[i].Subtotal, IsPaid = true, PaidByLeader = false, CreatedAt = now
                        }, tx);
                }

                // The order shows SPLIT for a split bill, the method itself when every line uses
                // one method, and OTHER for mixed methods without a split.
                var methods = request.Lines.Select(l => l.Method).Distinct().ToList();
                string headline = request.IsSplit ? PaymentMethod.Split
                                : methods.Count == 1 ? methods[0] : PaymentMethod.Other;

                // Totals are rewritten from the amounts Check computed with the requested discount
                // and tip, and the order becomes paid and COMPLETED in one statement.
                cn.Execute(
                    "UPDATE orders SET subtotal = @Subtotal, discount_amount = @Discount, tax_amount = @Tax, " +
                    "tip_amount = @Tip, total_amount = @Total, tax_details = @details, paid = 1, payment_status = 'PAID', " +
                    "payment_method = @method, paid_at = @now, status = 'COMPLETED', " +
                    "discount_approved_by = @approver, updated_at = @now WHERE id = @orderId",
                    new
                    {
                        amounts.Subtotal, Discount = amounts.Discount, amounts.Tax, amounts.Tip, amounts.Total,
                        details = TaxLine.ToJson(amounts.TaxLines),
                        method = headline, now, approver = c.DiscountApprover?.Name, orderId
                    }, tx);

                // Once an order is settled for good, its pending card charges are done with too.
                cn.Execute("UPDATE card_charges SET status = 'SETTLED', resolved_at = @now WHERE order_id = @orderId AND status = 'PENDING'",
                    new { now, orderId }, tx);

                // The loyalty level comes from total spent before this sale, because total_spent
                // is only increased a few statements later.
                if (member != null)
                {
                    int earned = Loyalty.Earn(store, Loyalty.LevelFor(store, member.TotalSpent), amounts.NetSubtotal);
                    // Redeemed points are taken off before earned points are added, each with its
                    // own point log entry.
                    if (redeem > 0) MemberService.ApplyPoints(cn, tx, member, -redeem, MemberPointLog.Redeem, orderId, null, by?.Name);
                    if (earned > 0) MemberService.ApplyPoints(cn, tx, member, earned, MemberPointLog.Earn, orderId, null, by?.Name);

                    cn.Execute(
                        "UPDATE members SET total_spent = total_spent + @total, visit_count = visit_count + 1, " +
                        "last_visit_at = @now, updated_at = @now WHERE id = @id",
                        new { total = amounts.Total, now, id = member.Id }, tx);

                    // The member's name and phone are copied onto the order, along with both point
                    // figures that Refund later reverses.
                    cn.Execute(
                        "UPDATE orders SET member_id = @mid, customer_name = @name, customer_phone = @phone, " +
                        "points_earned = @earned, points_redeemed = @redeem WHERE id = @orderId",
                        new { mid = member.Id, name = member.Name, phone = member.Phone, earned, redeem, orderId }, tx);
                }

                // Run after the order is COMPLETED; FreeTable excludes this order by id in any
                // case.
                FreeTable(cn, tx, order, "CLOSE", by);

                var paid = Crud.Get<Order>(cn, orderId, tx);
                Load(cn, paid);
                return paid;
            });
        }

        /// <summary>
        /// Runs the same checks as Pay() without writing anything, so a card can be charged once
        /// with the right amount before the order is paid.
        /// </summary>
        public void ValidatePay(string orderId, PayRequest request, User by)
        {
            // A null transaction is passed; Check only reads, so nothing is written and the caller
            // can charge the card with the amount Check accepts.
            _db.Run(cn => { Check(cn, null, orderId, request, by); });
        }

        private PayCheck Check(IDbConnection cn, IDbTransaction tx, string orderId, PayRequest request, User by)
        {
            // At least one payment line is needed even for a zero total.
            if (request == null || request.Lines == null || request.Lines.Count == 0)
                throw new BusinessException("Error.PaymentRequired");

            var order = Crud.Get<Order>(cn, orderId, tx) ?? throw new BusinessException("Error.OrderNotFound");
            if (order.Paid) throw new BusinessException("Error.OrderAlreadyPaid");
            if (!order.IsOpen) throw new BusinessException("Error.OrderClosed");

            // The subtotal is summed from the stored non-cancelled lines, not taken from the order
            // header, so it reflects voids made after the last recompute.
            decimal subtotal = cn.ExecuteScalar<decimal>(
                "SELECT " + SqliteConnection.SumMoney("line_total") +
                " FROM order_items WHERE order_id = @orderId AND preparation_status <> 'CANCELLED'",
                new { orderId }, tx);
            if (subtotal <= 0) throw new BusinessException("Error.OrderEmpty");

            var amounts = OrderCalculator.Compute(subtotal, request.Discount, request.Tip, _settings.Taxes);
            var store = _settings.Store;

            Member member = null;
            int redeem = 0;
            if (!request.MemberId.IsBlank())
            {
                member = Crud.Get<Member>(cn, request.MemberId, tx) ?? throw new BusinessException("Error.MemberNotFound");
                if (!member.IsActive) throw new BusinessException("Error.MemberInactive");

                // Negative redeem requests are treated as 0.
                redeem = Math.Max(0, request.RedeemPoints);
                if (redeem > 0)
                {
                    if (!store.LoyaltyEnabled) throw new BusinessException("Error.LoyaltyOff");
                    if (redeem > member.Points)
                        throw new BusinessException("Error.PointsNotEnough", member.Points);

                    // The points must be within the redeemable range and covered by the
                    // requested discount.
                    decimal redeemed = Loyalty.RedeemAmount(store, redeem);
                    // The manual part of the discount is the requested discount, capped at the
                    // subtotal, minus what the points are worth; the points may not exceed what
                    // remains of the subtotal after that part.
                    decimal manualDiscount = Money.Round(Math.Min(subtotal, request.Discount) - redeemed);
                    if (redeem < store.MinRedeemPoints ||
                        redeem > Loyalty.MaxRedeemable(store, member.Points, subtotal - Math.Max(0, manualDiscount)))
                        throw new BusinessException("Error.RedeemOutOfRange");
                    // The points' value must fit inside the requested discount, since the discount
                    // carries the redemption.
                    if (request.Discount < redeemed)
                        throw new BusinessException("Error.RedeemMismatch");
                }
            }
            else if (request.RedeemPoints > 0)
            {
                // Asking to redeem points with no member is reported as a missing member.
                throw new BusinessException("Error.MemberNotFound");
            }

            // A bill reduced by more than the loyalty points behind it is a discount, and a
            // discount wears the signature of whoever can authorise one at the restaurant.
            User discountApprover = null;
            decimal redeemAmount = redeem > 0 ? Loyalty.RedeemAmount(store, redeem) : 0;
            // Example: a discount of 10.00 with points worth 6.00 leaves 4.00 of plain discount,
            // which needs a manager; a discount fully covered by points does not.
            if (Money.Round(amounts.Discount - redeemAmount) > 0)
            {
                // An explicit approver is used when given; otherwise the paying user must be a
                // manager.
                discountApprover = request.DiscountApprovedBy ?? by;
                if (discountApprover == null || discountApprover.Role < UserRole.Manager)
                    throw new BusinessException("Error.DiscountNeedsManager");
            }

            decimal total = Money.Round(request.Lines.Sum(l => l.Amount));
            // A zero total requires every line to be zero; otherwise every line must be positive
            // and their rounded sum must equal the total exactly, e.g. 30.00 + 20.50 for a total
            // of 50.50.
            bool mismatch = amounts.Total == 0
                ? request.Lines.Any(l => l.Amount != 0)
                : request.Lines.Any(l => l.Amount <= 0) || total != amounts.Total;
            if (mismatch) throw new BusinessException("Error.PaymentMismatch");

            foreach (var line in request.Lines.Where(l => l.Method == PaymentMethod.Cash))
                if (line.Tendered != null && line.Tendered < line.Amount) throw new BusinessException("Error.TenderedLess");

            foreach (var line in request.Lines.Where(l => PaymentMethod.IsForeign(l.Method)))
            {
                string code = PaymentMethod.ForeignCode(line.Method);
                var fc = store.FindForeignCurrency(code) ?? throw new BusinessException("Error.UnknownCurrency", code);
                // Each foreign line needs a known currency and a positive foreign amount whose
                // converted value covers the line amount.
                if (line.ForeignAmount == null || line.ForeignAmount <= 0 || fc.ToBase(line.ForeignAmount.Value) < line.Amount)
                    throw new BusinessException("Error.TenderedLess");
            }

            return new PayCheck
            {
                Order = order, Amounts = amounts, Member = member, Redeem = redeem,
                DiscountApprover = discountApprover
            };
        }

        /// <summary>
        /// Carries the results of Check into Pay, so the order, amounts, member, redeemed points
        /// and approver are not read or computed a second time.
        /// </summary>
        private class PayCheck
        {
            public Order Order;
            public OrderAmounts Amounts;
            public Member Member;
            public int Redeem;
            public User DiscountApprover;
        }

        /// <summary>
        /// Receives the rows of the item-to-modifier-group query in Submit, which aliases
        /// modifier_group_id as group_id.
        /// </summary>
        private class ItemGroupLink
        {
            public string ItemId { get; set; }
            public string GroupId { get; set; }
        }

        /// <summary>
        /// Receives the printer id and last round rows read by KitchenPrintedRounds.
        /// </summary>
        private class KitchenPrint
        {
            public string PrinterId { get; set; }
            public int LastRound { get; set; }
        }
    }
}
