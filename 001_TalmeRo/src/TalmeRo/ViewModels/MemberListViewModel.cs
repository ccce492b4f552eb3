/*
 * Wraps member and point-log records as read-only list rows, with text formatted through Loc's
 * culture and translation keys. MemberRow works out the loyalty level once, when it is built, from
 * AppHost.Store and the member's total spent. Every other property reads the wrapped member or log
 * again on each access.
 */
using System;
using System.Linq;
using GarraRia.Core.Models;
using GarraRia.Core.Pricing;
using GarraRia.Infrastructure;

namespace GarraRia.ViewModels
{
    /// <summary>목록 한 줄.</summary>
    public class MemberRow
    {
        public MemberRow(Member member)
        {
            Member = member;
            // The level is fixed here, so a later change to TotalSpent does not update Level or
            // LevelText on this row.
            Level = Loyalty.LevelFor(AppHost.Store, member.TotalSpent);
        }

        public Member Member { get; }
        public string Id => Member.Id;
        public string No => Member.MemberNo;
        public string Name => Member.Name;
        public string Phone => Member.Phone;
        public int Points => Member.Points;
        public decimal TotalSpent => Member.TotalSpent;
        public int Visits => Member.VisitCount;
        public bool IsActive => Member.IsActive;
        public int Level { get; }
        public string LevelText => LevelName(Level);

        public string LastVisitText => Member.LastVisitAt == null ? "-" : Member.LastVisitAt.Value.ToString("d", Loc.Culture);
        /// <summary>
        /// A null or empty phone or email is dropped, so a member with only an email shows just
        /// that email and no separator.
        /// </summary>
        public string Contact => string.Join(" · ", new[] { Member.Phone, Member.Email }.Where(s => !string.IsNullOrEmpty(s)));

        /// <summary>
        /// The level is clamped to 0..2 before the key is built: level 5 gives "Member.Level.2" and
        /// -1 gives "Member.Level.0".
        /// </summary>
        public static string LevelName(int level) => Loc.T("Member.Level." + Math.Min(Math.Max(level, 0), 2));
    }

    /// <summary>변동 이력 한 줄.</summary>
    public class PointLogRow
    {
        public PointLogRow(MemberPointLog log) => Log = log;
        public MemberPointLog Log { get; }

        public string Time => Log.CreatedAt.ToString("g", Loc.Culture);
        public string TypeText => Loc.T("Member.Log." + Log.LogType);
        /// <summary>
        /// A gain gets an explicit plus. A negative change keeps its own minus, and zero shows as
        /// "0" with no sign.
        /// </summary>
        public string ChangeText => (Log.Points > 0 ? "+" : "") + Log.Points;
        public bool IsGain => Log.Points > 0;
        public int Balance => Log.Balance;
        public string Note => Log.Note;
        public string Operator => Log.OperatorName;
    }
}
