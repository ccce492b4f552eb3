using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using GarraRia.Core.Data;
using GarraRia.Core.Models;

namespace GarraRia.Core.Services
{
    /// <summary>Sign-in, user management and the gate that keeps privileged actions safe.</summary>
    public class UserService
    {
        private readonly Database _db;
        public UserService(Database db) { _db = db; }

        public List<User> All() => _db.Run(cn => cn.Query<User>(
            "SELECT * FROM users ORDER BY role DESC, username").AsList());

        public User Get(string id) => _db.Run(cn => Crud.Get<User>(cn, id));

        /// <summary>Signs in with username + password.</summary>
        public User Authenticate(string username, string password)
        {
            string name = (username ?? "").Trim();
            User user = _db.Run(cn => cn.QueryFirstOrDefault<User>(
                "SELECT * FROM users WHERE username = @name COLLATE NOCASE", new { name }));
            if (user == null || !user.IsActive || !PasswordHasher.Verify(password ?? "", user.PasswordHash))
                throw new BusinessException("Error.InvalidLogin");
            TouchLogin(user);
            if (PinFailures > 0) PinFailures = 0;       // real sign-in clears the counter
            return user;
        }

        // ------------------------------------------------------ PIN login / approval

        /// <summary>Exposed so the UI can show a countdown; use <see cref="PinLocked"/> to test.</summary>
        public const int MaxPinFailures = 5;

        private const string PinFailuresKey = "security.pin_failures";

        /// <summary>True once <see cref="MaxPinFailures"/> wrong attempts have piled up. The counter
        /// is stored in the database, so it survives a restart.</summary>
        public bool PinLocked => PinFailures >= MaxPinFailures;

        private int PinFailures
        {
            get
            {
                string raw = _db.Run(cn => cn.QueryFirstOrDefault<string>(
                    "SELECT value FROM app_settings WHERE key = @PinFailuresKey", new { PinFailuresKey }));
                return int.TryParse(raw, out int n) ? n : 0;
            }
            set
            {
                _db.Run(cn =>
                {
                    string now = Clock.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    int updated = cn.Execute(
                        "UPDATE app_settings SET value = @value, updated_at = @now WHERE key = @PinFailuresKey",
                        new { PinFailuresKey, value = value.ToString(), now });
                    if (updated == 0)
                        cn.Execute("INSERT INTO app_settings (key, value, updated_at) VALUES (@PinFailuresKey, @value, @now)",
                            new { PinFailuresKey, value = value.ToString(), now });
                });
            }
        }

        /// <summary>
        /// Numeric-pad login. The pad has no username, so a PIN identifies its user;
        /// <see cref="Save"/> keeps every PIN unique.
        /// </summary>
        public User AuthenticateByPin(string pin)
        {
            User user = FindByPin(pin);
            TouchLogin(user);
            return user;
        }

        /// <summary>Asks a manager/owner to authorise a colleague: returns who it was if BOTH
        /// the PIN is right and that person may do at least what is being asked. Nobody is signed in.</summary>
        public User AuthorizeByPin(string pin, UserRole atLeast)
        {
            User user = FindByPin(pin);
            if (user.Role < atLeast) throw new BusinessException("Error.ManagerRequired");
            return user;
        }

        private User FindByPin(string pin)
        {
            if (PinLocked) throw new BusinessException("Error.PinLocked");
            if (!pin.IsBlank())
            {
                foreach (User candidate in All().Where(u => u.IsActive && !u.PinHash.IsBlank()))
                    if (PasswordHasher.Verify(pin, candidate.PinHash))
                    {
                        if (PinFailures > 0) PinFailures = 0;
                        return candidate;
                    }
            }
            int attempts = PinFailures + 1;
            PinFailures = attempts;
            throw new BusinessException(attempts >= MaxPinFailures ? "Error.PinLocked" : "Error.InvalidPin");
        }

        private void TouchLogin(User user)
        {
            user.LastLoginAt = Clock.Now;
            _db.Run(cn => cn.Execute("UPDATE users SET last_login_at = @t WHERE id = @id",
                new { t = user.LastLoginAt, id = user.Id }));
        }

        // ------------------------------------------------------------ management

        public void Save(User user, string newPassword = null, string newPin = null, int minPasswordLength = 4)
        {
            user.Username = (user.Username ?? "").Trim();
            if (user.Username.Length < 2) throw new BusinessException("Error.UsernameRequired");
            if (user.Username.Any(char.IsWhiteSpace)) throw new BusinessException("Error.UsernameSpaces");

            bool isNew = _db.Run(cn => cn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM users WHERE id = @Id", new { user.Id })) == 0;

            if (isNew || !newPassword.IsBlank())
            {
                if ((newPassword ?? "").Length < minPasswordLength)
                    throw new BusinessException("Error.PasswordShort");
                user.PasswordHash = PasswordHasher.Hash(newPassword);
            }
            if (newPin != null)          // null = leave unchanged
            {
                if (newPin.Length == 0) { user.PinHash = null; }
                else
                {
                    if (newPin.Length < 4 || newPin.Length > 6 || !newPin.All(char.IsDigit))
                        throw new BusinessException("Error.PinFormat");
                    // PIN = identity on this pad, so every PIN stays unique. PBKDF2 hashes are
                    // salted, hence we cannot ask SQLite to match them — compare in memory.
                    foreach (User u in All().Where(u => u.Id != user.Id && !u.PinHash.IsBlank()))
                        if (PasswordHasher.Verify(newPin, u.PinHash)) throw new BusinessException("Error.PinExists");
                    user.PinHash = PasswordHasher.Hash(newPin);
                }
            }
            user.DisplayName = user.DisplayName.NullIfBlank();
            user.UpdatedAt = Clock.Now;

            _db.InTransaction((cn, tx) =>
            {
                // Compare without case so "admin" and "Admin" can never both exist.
                long clash = cn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM users WHERE username = @Username COLLATE NOCASE AND id <> @Id",
                    new { user.Username, user.Id }, tx);
                if (clash > 0) throw new BusinessException("Error.UsernameExists", user.Username);

                if (isNew) Crud.Insert(cn, user, tx);
                else
                {
                    EnsureAdminRemains(cn, tx, user.Id, user.Role, user.IsActive);
                    Crud.Update(cn, user, tx);
                }
            });
        }

        public void Delete(string id)
        {
            _db.InTransaction((cn, tx) =>
            {
                EnsureAdminRemains(cn, tx, id, UserRole.Waiter, false);
                Crud.Delete<User>(cn, id, tx);
            });
        }

        /// <summary>Never allow the restaurant to end up with no active admin (lock-out risk).</summary>
        private static void EnsureAdminRemains(IDbConnection cn, IDbTransaction tx, string userId,
                                               UserRole newRole, bool newActive)
        {
            if (newRole == UserRole.Admin && newActive) return;

            long others = cn.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM users WHERE role = @admin AND is_active = 1 AND id <> @userId",
                new { admin = (int)UserRole.Admin, userId }, tx);
            if (others == 0) throw new BusinessException("Error.LastAdmin");
        }
    }
}
