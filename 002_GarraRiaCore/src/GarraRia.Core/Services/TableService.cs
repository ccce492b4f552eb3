/*
 * Manages a merchant's dining tables. It lists the floor with each table's session start and
 * newest open order, creates tables one at a time or in bulk with unique numbers and random QR
 * tokens, deletes tables, and changes their reservation state or resets them. Every write runs
 * inside _db.InTransaction, so its checks (number clashes, ACTIVE status, open bills, pending card
 * charges) and the writes that follow see the same rows. ToggleReserved and ReleaseTable each
 * append a TableOperation row through Log in that same transaction; Save and AddRange write no
 * log.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using GarraRia.Core.Data;
using GarraRia.Core.Models;

namespace GarraRia.Core.Services {
    /// <summary>
    /// Tables and the floor layout. Status (AVAILABLE / ACTIVE / RESERVED) is kept in step with
    /// its session by the placement workflow. Reserving and resetting a table write the table and
    /// append to the operations log in one transaction.
    /// Tokens use a lookalike-free alphabet.
    /// </summary>
    public class TableService {
        /// <summary>
        /// The alphabet holds 55 symbols (24 upper, 23 lower, 8 digits), so NewToken reduces each
        /// random value modulo 55.
        /// </summary>
        private const string TokenAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghjkmnpqrstuvwxyz23456789";
        /// <summary>
        /// This generator is shared by every instance, and NewToken locks on it while drawing
        /// bytes.
        /// </summary>
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        private readonly Database _db;
        private readonly SettingsService _settings;

        public TableService(Database db, SettingsService settings) { _db = db; _settings = settings; }

        /// <summary>
        /// If no merchant id is configured, this throws before Save or AddRange writes anything.
        /// </summary>
        private string MerchantId => _settings.MerchantId ?? throw new BusinessException("Error.NotInitialized");

        /// <summary>
        /// The LEFT JOINs keep tables that have no session or no open order, leaving those columns
        /// null. The subquery picks only the newest order that is not COMPLETED or CANCELLED, so
        /// each table yields one row. The trailing space lets callers append WHERE or ORDER BY.
        /// </summary>
        private const string FloorSelect =
            "SELECT t.*, s.started_at AS session_started_at, o.total_amount AS open_amount, o.id AS open_order_id " +
            "FROM tables t LEFT JOIN table_sessions s ON s.id = t.current_session_id " +
            "LEFT JOIN orders o ON o.id = (SELECT x.id FROM orders x WHERE x.table_id = t.id AND x.status NOT IN ('COMPLETED','CANCELLED') ORDER BY x.created_at DESC LIMIT 1) ";

        /// <summary>
        /// Rows sort by area, then all-digit numbers before any number with a non-digit, then digit
        /// numbers by integer value, then as text. For example, "10", "2" and "A1" come out as 2,
        /// 10, A1.
        /// </summary>
        public List<DiningTable> All(bool includeInactive = false) =>
            _db.Run(cn => cn.Query<DiningTable>(FloorSelect
                + (includeInactive ? "" : "WHERE t.is_active = 1 ")
                + "ORDER BY t.local, CASE WHEN t.table_number GLOB '*[^0-9]*' THEN 1 ELSE 0 END, CASE WHEN t.table_number GLOB '*[^0-9]*' THEN 0 ELSE CAST(t.table_number AS INTEGER) END, t.table_number").AsList());

        public DiningTable Get(string id) =>
            _db.Run(cn => cn.QueryFirstOrDefault<DiningTable>(FloorSelect + "WHERE t.id = @id", new { id }));

        public List<string> Areas() =>
            _db.Run(cn => cn.Query<string>("SELECT DISTINCT local FROM tables WHERE is_active = 1 AND local IS NOT NULL AND local <> '' ORDER BY local").AsList());

        /// <summary>
        /// Each of the 8 characters comes from 4 fresh random bytes taken modulo 55, and the "ZE"
        /// prefix makes a 10-character token. Uniqueness is not checked here; UniqueToken does
        /// that.
        /// </summary>
        public static string NewToken() {
            var chars = new char[8];
            var bytes = new byte[4];
            lock (Rng) for (int i = 0; i < chars.Length; i++) {
                Rng.GetBytes(bytes);
                chars[i] = TokenAlphabet[(int)(BitConverter.ToUInt32(bytes, 0) % (uint)TokenAlphabet.Length)];
            }
            return "ZE" + new string(chars);
        }

        public void Save(DiningTable table) {
            // A null number becomes "" and then fails the required check. Trimming means " 5 " and
            // "5" count as the same number in the clash test.
            table.TableNumber = (table.TableNumber ?? "").Trim();
            if (table.TableNumber.Length == 0) throw new BusinessException("Error.TableNumberRequired");
            // Capacity must lie within 1 to 99 inclusive.
            if (table.Capacity < 1 || table.Capacity > 99) throw new BusinessException("Error.CapacityInvalid");
            table.MerchantId = MerchantId;
            table.Local = table.Local.NullIfBlank();
            table.DisplayName = table.DisplayName.NullIfBlank();
            // Any shape outside TableShape.All falls back to Square instead of being rejected.
            if (!TableShape.All.Contains(table.TableShape)) table.TableShape = TableShape.Square;
            table.UpdatedAt = Clock.Now;

            _db.InTransaction((cn, tx) => {
                // The table's own id is excluded from the count, so saving an existing table with
                // its unchanged number is not a clash.
                long clashes = cn.ExecuteScalar<long>("SELECT COUNT(*) FROM tables WHERE table_number = @TableNumber AND id <> @Id",
                    new { table.TableNumber, table.Id }, tx);
                if (clashes > 0) throw new BusinessException("Error.TableNumberExists", table.TableNumber);

                bool exists = cn.ExecuteScalar<long>("SELECT COUNT(*) FROM tables WHERE id = @Id", new { table.Id }, tx) > 0;
                if (exists) {
                    // Operational state is owned by the placement workflow, not by this form.
                    var current = Crud.Get<DiningTable>(cn, table.Id, tx);
                    // These fields come from the stored row, so a stale or edited form object
                    // cannot change status, the session link, the QR token or the creation time.
                    table.Status = current.Status;
                    table.CurrentSessionId = current.CurrentSessionId;
                    table.QrCodeToken = current.QrCodeToken;
                    table.CreatedAt = current.CreatedAt;
                    Crud.Update(cn, table, tx);
                } else {
                    // Only new tables get a token and the AVAILABLE status; updates keep the
                    // stored ones.
                    table.QrCodeToken = UniqueToken(cn, tx);
                    table.Status = "AVAILABLE";
                    Crud.Insert(cn, table, tx);
                }
            });
        }

        /// <summary>
        /// New tokens are drawn until none matches an existing row. Because the query runs on the
        /// caller's transaction, tokens inserted earlier in the same AddRange loop are also seen.
        /// </summary>
        private static string UniqueToken(IDbConnection cn, IDbTransaction tx) {
            string token;
            do { token = NewToken(); }
            while (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM tables WHERE qr_code_token = @token", new { token }, tx) != 0);
            return token;
        }

        /// <summary>Bulk-create numbered tables for onboarding; existing numbers are skipped. Returns how many were added.</summary>
        public int AddRange(int from, int count, int capacity, string area, string shape = TableShape.Square) {
            int added = 0;
            _db.InTransaction((cn, tx) => {
                // For from=5 and count=3, numbers "5", "6" and "7" are tried. Numbers already
                // present are skipped and not counted. A count of 0 or less adds nothing.
                for (int n = from; n < from + count; n++) {
                    string number = n.ToString();
                    // The match is on the exact decimal string, so an existing "05" does not block
                    // "5".
                    if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM tables WHERE table_number = @number", new { number }, tx) > 0) continue;
                    Crud.Insert(cn, new DiningTable {
                        MerchantId = MerchantId, TableNumber = number, Capacity = capacity,
                        Local = area.NullIfBlank(), TableShape = shape,
                        QrCodeToken = UniqueToken(cn, tx), UpdatedAt = Clock.Now,
                    }, tx);
                    added++;
                }
            });
            return added;
        }

        /// <summary>
        /// An unknown id is a silent no-op. Only ACTIVE tables are refused, so AVAILABLE and
        /// RESERVED tables are deleted.
        /// </summary>
        public void Delete(string id) {
            _db.InTransaction((cn, tx) => {
                var table = Crud.Get<DiningTable>(cn, id, tx);
                if (table == null) return;
                if (table.Status == "ACTIVE") throw new BusinessException("Error.TableInUse", table.TableNumber);
                Crud.Delete<DiningTable>(cn, id, tx);
            });
        }

        public string ToggleReserved(string tableId, User by) {
            return _db.InTransaction((cn, tx) => {
                var t = Crud.Get<DiningTable>(cn, tableId, tx) ?? throw new BusinessException("Error.TableNotFound");
                if (t.Status == "ACTIVE") throw new BusinessException("Error.TableInUse", t.TableNumber);
                // RESERVED becomes AVAILABLE, and any other non-ACTIVE status becomes RESERVED.
                // The new status is both logged and returned.
                string next = t.Status == "RESERVED" ? "AVAILABLE" : "RESERVED";
                cn.Execute("UPDATE tables SET status = @next, updated_at = @now WHERE id = @tableId",
                    new { next, now = Clock.Now, tableId }, tx);
                Log(cn, tx, t, next == "RESERVED" ? "RESERVE" : "RELEASE", t.Status, next, null, by);
                return next;
            });
        }

        /// <summary>
        /// Reset an active table: cancel its bill and release the seat. The recovery path
        /// for a table the app still considers occupied.
        /// </summary>
        public void Reset(string tableId, User by) {
            _db.InTransaction((cn, tx) => {
                var t = Crud.Get<DiningTable>(cn, tableId, tx) ?? throw new BusinessException("Error.TableNotFound");
                // The manager check and the card check apply only when open bills exist. A table
                // stuck ACTIVE with no bills can be reset by any user.
                if (OpenBills(cn, tx, tableId) > 0) {
                    OrderService.RequireManager(by); // an open bill is money — admin or manager to clear it
                    // Reset is refused while any card charge on a still-open order is PENDING.
                    bool cardPending = cn.ExecuteScalar<long>(
                        "SELECT COUNT(*) FROM card_charges c JOIN orders o ON o.id = c.order_id " +
                        "WHERE o.table_id = @tableId AND c.status = 'PENDING' AND o.status NOT IN ('COMPLETED','CANCELLED')",
                        new { tableId }, tx) > 0;
                    if (cardPending) throw new BusinessException("Error.CardChargePending");
                }
                // Every open order for the table is cancelled. cancelled_by is null when no user
                // is given.
                cn.Execute("UPDATE orders SET status = 'CANCELLED', cancelled_by = @name, updated_at = @now " +
                           "WHERE table_id = @tableId AND status NOT IN ('COMPLETED','CANCELLED')",
                    new { name = by?.Name, now = Clock.Now, tableId }, tx);
                // The table is released even when there were no open bills, so an occupied seat is
                // always freed.
                ReleaseTable(cn, tx, t, "RESET", by);
            });
        }

        public bool HasOpenBill(string tableId) =>
            _db.Run(cn => OpenBills(cn, null, tableId) > 0);

        private static long OpenBills(IDbConnection cn, IDbTransaction tx, string tableId) =>
            cn.ExecuteScalar<long>("SELECT COUNT(*) FROM orders WHERE table_id = @tableId AND status NOT IN ('COMPLETED','CANCELLED')", new { tableId }, tx);

        /// <summary>Free a table and close its session.</summary>
        internal void ReleaseTable(IDbConnection cn, IDbTransaction tx, DiningTable table, string operation, User by) {
            var now = Clock.Now;
            if (table.CurrentSessionId != null) {
                // Orders are detached before the session row is deleted, so no order keeps an id
                // pointing at a removed session.
                cn.Execute("UPDATE orders SET session_id = NULL WHERE session_id = @id", new { id = table.CurrentSessionId }, tx);
                cn.Execute("DELETE FROM table_sessions WHERE id = @id", new { id = table.CurrentSessionId }, tx);
            }
            // Any lock fields are cleared along with the status and session link.
            cn.Execute("UPDATE tables SET status = 'AVAILABLE', current_session_id = NULL, locked_at = NULL, locked_by = NULL, updated_at = @now WHERE id = @id", new { now, id = table.Id }, tx);
            // The table object was read before the update, so the log records the prior status and
            // the id of the session just closed.
            Log(cn, tx, table, operation, table.Status, "AVAILABLE", table.CurrentSessionId, by);
        }

        internal static void Log(IDbConnection cn, IDbTransaction tx, DiningTable table, string operation, string from,
                                 string to, string sessionId, User by) {
            // OperatorId is null when no user is given. MerchantId is copied from the table, not
            // from settings.
            Crud.Insert(cn, new TableOperation {
                TableId = table.Id, MerchantId = table.MerchantId, OperatorId = by?.Id,
                OperationType = operation, PreviousStatus = from, NewStatus = to, SessionId = sessionId,
            }, tx);
        }
    }
}
