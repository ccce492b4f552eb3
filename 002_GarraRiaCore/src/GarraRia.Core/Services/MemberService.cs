/*
 * Keeps the store's member records: searching, summary counts, saving with validation, numbering,
 * deleting or deactivating, and point balances with a log entry per change. Save checks the fields
 * before it opens a transaction, then reads the stored row, checks that the number and phone are
 * unique, assigns a number and writes, all in that one transaction. Deleting, changing the active
 * flag and adjusting points need a manager, checked by RequireManager. ApplyPoints takes the
 * caller's connection and transaction, so other code in the assembly can change a balance inside
 * its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using GarraRia.Core.Data;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;

namespace GarraRia.Core.Services
{
    /// <summary>
    /// 会员 CRUD 与积分。电话 / 会员号唯一。
    /// 删除只在会员从没有过订单时发生，否则停用。
    /// </summary>
    public class MemberService
    {
        private readonly Database _db;
        /// <summary>
        /// Supplies the store thresholds for LevelOf and the fallback merchant id for Save.
        /// </summary>
        private readonly SettingsService _settings;

        public MemberService(Database db, SettingsService settings)
        {
            _db = db;
            _settings = settings;
        }

        public Member Get(string id) => _db.Run(cn => Crud.Get<Member>(cn, id));

        /// <summary>名称 / 电话 / 邮箱 / 会员号模糊查询，最多返回 limit 条。</summary>
        public List<Member> Search(string text, bool includeInactive = false, int limit = 500)
        {
            // Backslashes are escaped first, so the escapes added for % and _ are not doubled;
            // "50%_a" becomes "%50\%\_a%". Blank or null text gives "%%", which the query treats
            // as no filter.
            var like = "%" + (text ?? "").Trim()
                .Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            return _db.Run(cn => cn.Query<Member>(
                "SELECT * FROM members " +
                "WHERE (@all = 1 OR is_active = 1) " +
                "  AND (@like = '%%' OR member_no LIKE @like ESCAPE '\\' OR name LIKE @like ESCAPE '\\' " +
                "       OR phone LIKE @like ESCAPE '\\' OR email LIKE @like ESCAPE '\\') " +
                "ORDER BY created_at DESC, member_no DESC LIMIT @limit",
                new { all = includeInactive ? 1 : 0, like, limit }).AsList());
        }

        public MemberStats Stats()
        {
            // The 30-day counts include inactive members, while Count and Points only cover active
            // ones.
            var since = Clock.Now.AddDays(-30);
            return _db.Run(cn => new MemberStats
            {
                Count = cn.ExecuteScalar<int>("SELECT COUNT(*) FROM members WHERE is_active = 1"),
                Points = cn.ExecuteScalar<long>("SELECT COALESCE(SUM(points), 0) FROM members WHERE is_active = 1"),
                ActiveLast30Days = cn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM members WHERE last_visit_at >= @since", new { since }),
                NewLast30Days = cn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM members WHERE created_at >= @since", new { since }),
            });
        }

        /// <summary>按当前门店的门槛给出现在应有的等级。</summary>
        public int LevelOf(Member m) => Loyalty.LevelFor(_settings.Store, m.TotalSpent);

        /// <summary>
        /// 新增或保存一个会员。电话 / 会员号撞别人就拒绝，新增时没填会员号就自动编一个。
        /// 编号走同一个事务里 MAX+1。
        /// </summary>
        public void Save(Member m, User by)
        {
            // A null name becomes empty and is rejected.
            m.Name = (m.Name ?? "").Trim();
            if (m.Name.Length == 0) throw new BusinessException("Error.MemberNameRequired");
            // A blank phone is stored as null, so the uniqueness check below is skipped and any
            // number of members may have no phone.
            m.Phone = m.Phone.NullIfBlank()?.Trim();
            m.Email = m.Email.NullIfBlank()?.Trim();
            m.Notes = m.Notes.NullIfBlank();

            // The date must match yyyy-MM-dd and be a real date, so "1990-02-30" is rejected.
            m.Birthday = m.Birthday.NullIfBlank()?.Trim();
            if (m.Birthday != null &&
                !DateTime.TryParseExact(m.Birthday, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _))
                throw new BusinessException("Error.MemberBirthdayFormat");
            if (m.Email != null && (!m.Email.Contains("@") || m.Email.Length < 5))
                throw new BusinessException("Error.MemberEmailFormat");

            _db.InTransaction((cn, tx) =>
            {
                // Whether to insert or update depends only on whether a row with this Id exists.
                var oldM = Crud.Get<Member>(cn, m.Id, tx);
                var creating = oldM == null;
                // A manager is needed to create an inactive member or to flip the flag on an
                // existing one. Other edits need no role.
                if (creating ? !m.IsActive : oldM.IsActive != m.IsActive) RequireManager(by);
                // A merchant id already on the member is kept. Otherwise the one from settings is
                // used, and if that is missing too, the save fails.
                m.MerchantId = m.MerchantId ?? _settings.MerchantId
                    ?? throw new BusinessException("Error.NotInitialized");
                // Numbering runs inside the same transaction as the insert, so the MAX read and
                // the write happen together.
                if (m.MemberNo.IsBlank()) m.MemberNo = NextNumber(cn, tx);
                m.MemberNo = m.MemberNo.Trim();
                // Member numbers are compared without case and exclude the member's own row. The
                // phone check below uses exact equality.
                if (cn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM members WHERE member_no = @MemberNo COLLATE NOCASE AND id <> @Id",
                    new { m.MemberNo, m.Id }, tx) > 0)
                    throw new BusinessException("Error.MemberNoExists", m.MemberNo);
                if (m.Phone != null)
                {
                    if (cn.ExecuteScalar<long>(
                        "SELECT COUNT(*) FROM members WHERE phone = @Phone AND id <> @Id",
                        new { m.Phone, m.Id }, tx) > 0)
                        throw new BusinessException("Error.MemberPhoneExists", m.Phone);
                }
                m.UpdatedAt = Clock.Now;
                if (creating)
                {
                    m.CreatedAt = Clock.Now;
                    Crud.Insert(cn, m, tx);
                }
                else
                {
                    // The update leaves points, created_at and merchant_id as they are. Balances
                    // change only through ApplyPoints.
                    cn.Execute(
                        "UPDATE members SET member_no = @MemberNo, name = @Name, phone = @Phone, email = @Email, " +
                        "                   birthday = @Birthday, notes = @Notes, is_active = @IsActive, updated_at = @UpdatedAt " +
                        "WHERE id = @Id", m, tx);
                }
                // The callback's return value is not used.
                return 0;
            });
        }

        /// <summary>M00001 起跳。</summary>
        private static string NextNumber(IDbConnection cn, IDbTransaction tx)
        {
            // Only numbers that start with M followed by a digit are read. For example, "M00041"
            // gives 41, while "M12ab" fails to parse and counts as 0. With no matches the max is
            // 0, so the first number is M00001. Past 99999 the number just grows wider than five
            // digits.
            var max = cn.Query<string>("SELECT member_no FROM members WHERE member_no GLOB 'M[0-9]*'", transaction: tx)
                .Select(no => int.TryParse(no.Substring(1), out var n) ? n : 0)
                .DefaultIfEmpty(0).Max();
            return "M" + (max + 1).ToString("00000");
        }

        /// <summary>
        /// 删除只在这个会员从没有过订单时发生；有过订单就停用，记录都还在。
        /// </summary>
        public void Delete(string id, User by)
        {
            RequireManager(by);
            _db.InTransaction((cn, tx) =>
            {
                // If any order points at the member, the row is only deactivated, so the order
                // history keeps its reference. Otherwise the row is removed.
                if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM orders WHERE member_id = @id", new { id }, tx) > 0)
                    cn.Execute("UPDATE members SET is_active = 0, updated_at = @t WHERE id = @id",
                        new { t = Clock.Now, id }, tx);
                else
                    Crud.Delete<Member>(cn, id, tx);
                return 0;
            });
        }

        /// <summary>停用 / 重新启用，积分不变。</summary>
        public void SetActive(string id, bool active, User by)
        {
            RequireManager(by);
            // An unknown id updates no rows and raises no error.
            _db.Run(cn => cn.Execute("UPDATE members SET is_active = @a, updated_at = @t WHERE id = @id",
                new { a = active ? 1 : 0, t = Clock.Now, id }));
        }

        private static void RequireManager(User by)
        {
            // Relies on the enum's ordering, so every role ranked at or above Manager passes.
            if (by == null || by.Role < UserRole.Manager) throw new BusinessException("Error.ManagerRequired");
        }

        /// <summary>
        /// 手动调整积分，仅限店长。不能把积分扣到 0 以下。走 ApplyPoints，流水要留痕。
        /// </summary>
        public void AdjustPoints(string memberId, int delta, string note, User by)
        {
            RequireManager(by);
            // Rejecting zero keeps empty entries out of the point log.
            if (delta == 0) throw new BusinessException("Error.PointsAdjustZero");
            _db.InTransaction((cn, tx) =>
            {
                var m = Crud.Get<Member>(cn, memberId, tx) ?? throw new BusinessException("Error.MemberNotFound");
                // With 30 points, a delta of -50 would leave -20, so it fails and the error
                // carries the current 30.
                if (m.Points + delta < 0) throw new BusinessException("Error.PointsNegative", m.Points);
                ApplyPoints(cn, tx, m, delta, MemberPointLog.Adjust, null, note.NullIfBlank(), by?.Name);
                return 0;
            });
        }

        /// <summary>积分流水，最近的一条在最上面。</summary>
        public List<MemberPointLog> PointLog(string memberId, int limit = 200) => _db.Run(cn =>
            cn.Query<MemberPointLog>(
                "SELECT * FROM member_point_log WHERE member_id = @memberId ORDER BY created_at DESC, rowid DESC LIMIT @limit",
                new { memberId, limit }).AsList());

        /// <summary>这个会员最近的已结清订单。</summary>
        public List<Order> RecentOrders(string memberId, int limit = 20) => _db.Run(cn =>
            cn.Query<Order>("SELECT * FROM orders WHERE member_id = @memberId AND paid = 1 " +
                            "ORDER BY paid_at DESC LIMIT @limit", new { memberId, limit }).AsList());

        /// <summary>改会员积分余额，并记一笔积分流水。</summary>
        internal static void ApplyPoints(IDbConnection cn, IDbTransaction tx, Member m, int delta, string type,
            string orderId, string note, string by)
        {
            // The passed-in Member is changed in place, so the caller sees the new balance. The
            // log's Balance records the value after the change.
            m.Points += delta;
            cn.Execute("UPDATE members SET points = @Points, updated_at = @t WHERE id = @Id",
                new { m.Points, t = Clock.Now, m.Id }, tx);
            Crud.Insert(cn, new MemberPointLog
            {
                MemberId = m.Id,
                OrderId = orderId,
                LogType = type,
                Points = delta,
                Balance = m.Points,
                Note = note,
                OperatorName = by
            }, tx);
        }
    }
}
