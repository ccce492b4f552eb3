/*
 * Exercises first-run setup, user accounts and store settings through RestaurantServices on a
 * TestStore. Most tests act through one services object and then build a second one over the same
 * database with Restart. Whatever they assert after a restart must therefore have been written to
 * the database or the device file, not just held by the first object. Rule breaks surface as a
 * BusinessException whose message is a key such as Error.InvalidLogin, and the Error helper
 * extracts that key for comparison.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using GarraRia.Core.Models;
using GarraRia.Core.Services;
using Xunit;

namespace GarraRia.Core.Tests
{
    public class SetupAndUserTests
    {
        private static string Error(System.Action job) => Assert.Throws<BusinessException>(job).Message;

        /// <summary>
        /// A second RestaurantServices over the same Database and the same device.json path, built
        /// the way the app would build it after a restart.
        /// </summary>
        private static RestaurantServices Restart(TestStore s)
            => new RestaurantServices(s.Db, new DeviceSettingsStore(Path.Combine(s.Folder, "device.json")));

        private static User AddUser(TestStore s, string username, UserRole role, string pin)
        {
            var user = new User { Username = username, DisplayName = username, Role = role };
            // The password is "pass-" plus the username, which the Authenticate calls in these
            // tests repeat.
            s.Services.Users.Save(user, "pass-" + username, pin);
            return user;
        }

        [Fact]
        public void Initialize_MakesTheStoreFromTheTemplate_AndARestartSeesIt()
        {
            using var s = new TestStore("casual", tableCount: 2);
            var template = SetupService.Templates().First(t => t.RestaurantType == "casual");

            var services = Restart(s);
            Assert.True(services.Settings.IsInitialized);
            Assert.Equal(("Test Bistro", "USD", "SEQUENTIAL"), (services.Settings.RestaurantName, services.Settings.Merchant.CurrencyCode, services.Settings.Merchant.OrderNumberType));
            Assert.Equal("VAT", Assert.Single(services.Settings.Taxes).Name);
            Assert.Equal(UserRole.Admin, services.Users.Authenticate("owner", TestStore.OwnerPassword).Role);
            Assert.Equal(template.Categories.Select(c => c.Name), services.Menu.Categories().Select(c => c.DefaultName));
            Assert.Equal(template.ItemCount, services.Menu.Items().Count);
            // The floor holds each distinct template table number once, plus the tableCount extra
            // tables, here 2.
            Assert.Equal(template.Tables.Select(t => t.Number).Distinct().Count() + 2, services.Tables.All().Count);
            // The store settings row exists exactly once after setup.
            Assert.Equal(1, s.Db.Run(cn => cn.ExecuteScalar<int>("SELECT COUNT(*) FROM app_settings WHERE key = 'store'")));
        }

        [Fact]
        public void Initialize_ThatFails_LeavesNothingBehind_SoItCanBeRetriedOnce()
        {
            using var s = new TestStore(setUp: false);
            var request = new SetupRequest
            {
                RestaurantName = "Test Bistro", OwnerUsername = "the owner", OwnerPassword = "x",
                TemplateId = SetupService.Templates().First(t => t.RestaurantType == "pub").Id, TableCount = 3,
            };

            // The space in "the owner" fails the username check inside Initialize.
            Assert.Equal("Error.UsernameSpaces", Error(() => s.Services.Setup.Initialize(request)));
            Assert.False(s.Services.Settings.IsInitialized);
            // A zero sum across merchants, users, items and tables shows that the failed run left
            // no rows behind.
            Assert.Equal(0, s.Db.Run(cn => cn.ExecuteScalar<int>("SELECT (SELECT COUNT(*) FROM merchants) + (SELECT COUNT(*) FROM users) + (SELECT COUNT(*) FROM items) + (SELECT COUNT(*) FROM tables)")));

            request.OwnerUsername = "owner";
            Assert.Equal("owner", s.Services.Setup.Initialize(request).Username);
            // Once the store exists the same request is refused, so setup succeeds only once.
            Assert.Equal("Error.AlreadyInitialized", Error(() => s.Services.Setup.Initialize(request)));
        }

        [Fact]
        public void Authenticate_NeedsTheRightPasswordOfAnActiveUser()
        {
            using var s = new TestStore();
            // The username is matched after trimming and regardless of case, and a successful
            // sign-in stamps LastLoginAt.
            var user = s.Services.Users.Authenticate(" OWNER ", TestStore.OwnerPassword);
            Assert.NotNull(s.Services.Users.Get(user.Id).LastLoginAt);

            Assert.Equal("Error.InvalidLogin", Error(() => s.Services.Users.Authenticate("owner", "wrong")));
            Assert.Equal("Error.InvalidLogin", Error(() => s.Services.Users.Authenticate("nobody", TestStore.OwnerPassword)));
            var waiter = AddUser(s, "amy", UserRole.Waiter, null);
            waiter.IsActive = false;
            s.Services.Users.Save(waiter);
            // A deactivated user gets the same InvalidLogin key as a wrong password or an unknown
            // name, so the message does not tell which check failed.
            Assert.Equal("Error.InvalidLogin", Error(() => s.Services.Users.Authenticate("amy", "pass-amy")));
        }

        [Fact]
        public void Pin_UnlocksItsUser_AndLocksThePadAfterFiveWrongTries_UntilAPasswordSignIn()
        {
            using var s = new TestStore();
            var users = s.Services.Users;
            AddUser(s, "amy", UserRole.Waiter, "1234");
            Assert.Equal("amy", users.AuthenticateByPin("1234").Username);

            // The loop runs MaxPinFailures - 1 times. If that constant is 5, as the test name
            // says, four wrong PINs give InvalidPin and the fifth gives PinLocked.
            for (int i = 1; i < UserService.MaxPinFailures; i++)
                Assert.Equal("Error.InvalidPin", Error(() => users.AuthenticateByPin("9999")));
            Assert.Equal("Error.PinLocked", Error(() => users.AuthenticateByPin("9999")));
            // A fresh services object still reports the lock, so the lock outlives a restart.
            Assert.True(Restart(s).Users.PinLocked);
            // While the pad is locked, even the right PIN is refused.
            Assert.Equal("Error.PinLocked", Error(() => users.AuthenticateByPin("1234")));

            // A password sign-in clears the lock, after which the same PIN works again.
            users.Authenticate("owner", TestStore.OwnerPassword);
            Assert.False(users.PinLocked);
            Assert.Equal("amy", users.AuthenticateByPin("1234").Username);
        }

        [Fact]
        public void AuthorizeByPin_ApprovesOnlyAManagerOrAbove()
        {
            using var s = new TestStore();
            AddUser(s, "amy", UserRole.Waiter, "1111");
            AddUser(s, "max", UserRole.Manager, "2222");

            // A valid waiter PIN is refused with ManagerRequired rather than InvalidPin when the
            // required role is Manager.
            Assert.Equal("Error.ManagerRequired", Error(() => s.Services.Users.AuthorizeByPin("1111", UserRole.Manager)));
            Assert.Equal("max", s.Services.Users.AuthorizeByPin("2222", UserRole.Manager).Username);
        }

        [Fact]
        public void Save_KeepsUsernamesAndPinsUnique_AndChecksPinAndPassword()
        {
            using var s = new TestStore();
            var users = s.Services.Users;
            var amy = AddUser(s, "amy", UserRole.Waiter, "1234");

            // Each call breaks one rule: no password for a new user, a PIN with a letter, amy's
            // PIN reused, and amy's name in another case.
            Assert.Equal("Error.PasswordShort", Error(() => users.Save(new User { Username = "bob" }, null, null)));
            Assert.Equal("Error.PinFormat", Error(() => users.Save(new User { Username = "bob" }, "pass", "12a4")));
            Assert.Equal("Error.PinExists", Error(() => users.Save(new User { Username = "bob" }, "pass", "1234")));
            Assert.Equal("Error.UsernameExists", Error(() => users.Save(new User { Username = "AMY" }, "pass", null)));

            amy.DisplayName = "Amy B";
            users.Save(amy, null, "");                      // edit without a new password, clear the PIN
            Assert.Equal("amy", users.Authenticate("amy", "pass-amy").Username);
            // The stored PinHash is gone, while the old password still works after the edit.
            Assert.Null(users.Get(amy.Id).PinHash);
        }

        [Fact]
        public void Delete_RemovesAUser_ButNeverTheLastAdmin()
        {
            using var s = new TestStore();
            var users = s.Services.Users;
            var amy = AddUser(s, "amy", UserRole.Waiter, null);
            users.Delete(amy.Id);
            Assert.Null(users.Get(amy.Id));

            s.Owner.Role = UserRole.Manager;
            // Demoting the only admin through Save is refused just as deleting that admin is.
            Assert.Equal("Error.LastAdmin", Error(() => users.Save(s.Owner)));
            Assert.Equal("Error.LastAdmin", Error(() => users.Delete(s.Owner.Id)));

            AddUser(s, "ada", UserRole.Admin, null);
            // With a second admin present, the original owner can be removed.
            users.Delete(s.Owner.Id);
            Assert.Equal(new[] { "ada" }, users.All().Select(u => u.Username));
        }

        [Fact]
        public void StoreSettings_SavedAsTheSettingsPageDoes_ComeBackAfterARestart()
        {
            using var s = new TestStore();
            var settings = s.Services.Settings;
            var m = settings.Merchant;
            // The padded name is set here and comes back trimmed after the restart.
            m.Name = " Bistro Two "; m.Phone = "555-0100"; m.OrderNumberType = "TIMESTAMP";
            settings.SaveMerchant(m);
            var store = settings.Store;
            store.OrderPrefix = "BT";
            store.TipPercents = new List<int> { 5, 12 };
            store.ForeignCurrencies = new List<ForeignCurrency> { new ForeignCurrency { Code = "eur ", Rate = 1.1m } };
            settings.SaveStore(store);

            var again = Restart(s).Settings;
            Assert.Equal(("Bistro Two", "555-0100", "TIMESTAMP"), (again.RestaurantName, again.Merchant.Phone, again.Merchant.OrderNumberType));
            // The currency saved as "eur " is found by "EUR" after the restart.
            Assert.Equal(("BT", 1.1m), (again.Store.OrderPrefix, again.Store.FindForeignCurrency("EUR").Rate));
            Assert.Equal(new[] { 5, 12 }, again.Store.TipPercents);
            // A name made only of spaces counts as missing.
            Assert.Equal("Error.NameRequired", Error(() => { m.Name = " "; settings.SaveMerchant(m); }));
        }

        [Fact]
        public void ResetStore_WipesOrdersMenuAndFloor_AndReseedsFromTheTemplate()
        {
            using var s = new TestStore("casual");
            var item = s.Services.Menu.Items().First();
            var table = s.Services.Tables.All().First();
            // An order on the first table gives the reset something to wipe.
            s.Services.Orders.Submit(table.Id, new[] { new NewOrderLine { ItemId = item.Id } }, null, s.Owner);
            var bbq = SetupService.Templates().First(t => t.RestaurantType == "bbq");

            s.Services.Setup.ResetStore(bbq.Id, 2);

            Assert.Empty(s.Services.Orders.Search(new OrderFilter()));
            Assert.Equal(bbq.ItemCount, s.Services.Menu.Items().Count);
            Assert.Equal(bbq.Tables.Select(t => t.Number).Distinct().Count() + 2, s.Services.Tables.All().Count);
            // The table that held the order is free again, like every other table.
            Assert.All(s.Services.Tables.All(), t => Assert.Equal("AVAILABLE", t.Status));
            Assert.Equal("bbq", Restart(s).Settings.Merchant.RestaurantType);
            // The owner account and password survive the reset.
            Assert.Equal("owner", s.Services.Users.Authenticate("owner", TestStore.OwnerPassword).Username);
        }
    }
}
