/*
 * Tests the member service on a test store: member numbering, validation, search and stats on
 * save, manager-only point adjustments with their log, and a delete that keeps members who have
 * orders. Each failure check compares the text key carried in the BusinessException's Message.
 */
using System.Linq;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using Xunit;
using static GarraRia.Core.Tests.OrderTests;

namespace GarraRia.Core.Tests
{
    public class MemberTests
    {
        private static string Error(System.Action a) => Assert.Throws<BusinessException>(a).Message;

        [Fact]
        public void Save_NumbersNewMembers_SearchAndStatsFindThem()
        {
            using var s = new TestStore();
            // The name has spaces around it and is expected back trimmed; this dashed birthday is
            // accepted, whereas 2.4.1990 is refused below.
            var ann = new Member { Name = " Ann ", Phone = "555-0101", Birthday = "1990-04-02" };
            var bob = new Member { Name = "Bob", Email = "bob@example.com" };
            s.Services.Members.Save(ann, s.Owner);
            s.Services.Members.Save(bob, s.Owner);
            bob.Notes = "window seat";
            // Saving an existing member again updates it and keeps its number M00002 instead of
            // taking a new one.
            s.Services.Members.Save(bob, s.Owner);

            Assert.Equal(("M00001", "Ann"), (ann.MemberNo, s.Services.Members.Get(ann.Id).Name));
            Assert.Equal(("M00002", "window seat"), (bob.MemberNo, s.Services.Members.Get(bob.Id).Notes));
            // Phone 555-0101 already belongs to Ann, so a second member with it is refused.
            Assert.Equal("Error.MemberPhoneExists", Error(() => s.Services.Members.Save(new Member { Name = "Cy", Phone = "555-0101" }, s.Owner)));
            Assert.Equal("Error.MemberNameRequired", Error(() => s.Services.Members.Save(new Member { Name = " " }, s.Owner)));
            Assert.Equal("Error.MemberBirthdayFormat", Error(() => s.Services.Members.Save(new Member { Name = "Di", Birthday = "2.4.1990" }, s.Owner)));

            // Search matches part of the phone and, ignoring case, the member number (m00002); an
            // empty text lists both members.
            Assert.Equal(new[] { ann.Id }, s.Services.Members.Search("0101", false, 500).Select(m => m.Id));
            Assert.Equal(new[] { bob.Id }, s.Services.Members.Search("m00002").Select(m => m.Id));
            Assert.Equal(2, s.Services.Members.Search("").Count);
            var stats = s.Services.Members.Stats();
            // Two members, no points given yet, none has visited, and both joined within 30 days.
            Assert.Equal((2, 0L, 0, 2), (stats.Count, stats.Points, stats.ActiveLast30Days, stats.NewLast30Days));
        }

        [Fact]
        public void AdjustPoints_IsForManagersAndNeverGoesBelowZero()
        {
            using var s = new TestStore();
            var m = new Member { Name = "Ann" };
            s.Services.Members.Save(m, s.Owner);

            Assert.Equal("Error.ManagerRequired", Error(() => s.Services.Members.AdjustPoints(m.Id, 50, null, Waiter(s))));
            Assert.Equal("Error.PointsAdjustZero", Error(() => s.Services.Members.AdjustPoints(m.Id, 0, null, s.Owner)));
            s.Services.Members.AdjustPoints(m.Id, 120, "birthday", s.Owner);
            // The balance is 120 here, so -121 would leave -1 and is refused; the -20 that follows
            // leaves 100.
            Assert.Equal("Error.PointsNegative", Error(() => s.Services.Members.AdjustPoints(m.Id, -121, null, s.Owner)));
            s.Services.Members.AdjustPoints(m.Id, -20, null, s.Owner);

            Assert.Equal(100, s.Services.Members.Get(m.Id).Points);
            Assert.Equal(100L, s.Services.Members.Stats().Points);
            // The log lists the newest entry first, each with the balance after it.
            Assert.Equal(new[] { ("ADJUST", -20, 100, null), ("ADJUST", 120, 120, "birthday") },
                s.Services.Members.PointLog(m.Id).Select(l => (l.LogType, l.Points, l.Balance, l.Note)));
        }

        [Fact]
        public void Delete_RemovesANewMemberButDeactivatesOneWithOrders()
        {
            using var s = new TestStore();
            var fresh = new Member { Name = "Fresh" };
            var regular = new Member { Name = "Regular" };
            s.Services.Members.Save(fresh, s.Owner);
            s.Services.Members.Save(regular, s.Owner);
            var order = Send(s, null, ("101", 1));
            // Paying with regular as the member links the order to them, which later turns their
            // delete into a deactivation.
            s.Services.Orders.Pay(order.Id, new PayRequest { MemberId = regular.Id, Lines = { new PaymentLine { Amount = order.TotalAmount } } }, s.Owner);

            s.Services.Members.Delete(fresh.Id, s.Owner);
            // fresh has no orders and is removed outright; regular has one and is only made
            // inactive.
            s.Services.Members.Delete(regular.Id, s.Owner);

            Assert.Null(s.Services.Members.Get(fresh.Id));
            Assert.False(s.Services.Members.Get(regular.Id).IsActive);
            Assert.Empty(s.Services.Members.Search(null));
            // Search hides inactive members unless its second argument is true.
            Assert.Equal(new[] { regular.Id }, s.Services.Members.Search(null, true).Select(m => m.Id));
            Assert.Equal(regular.Id, s.Services.Orders.Get(order.Id).MemberId);
            // A fresh order paid with the now inactive member must be refused at validation.
            Assert.Equal("Error.MemberInactive", Error(() => s.Services.Orders.ValidatePay(Send(s, null, ("101", 1)).Id,
                new PayRequest { MemberId = regular.Id, Lines = { new PaymentLine { Amount = 5.50m } } }, s.Owner)));
        }
    }
}
