using System;
using GarraRia.Core.Models;

namespace GarraRia.Core.Pricing
{
    /// <summary>
    /// תוכנית נאמנות. ללא מצב.
    ///
    /// <para>רמות לפי סך ההוצאה: 0 = תקן, 1 = כסף, 2 = זהב.</para>
    /// </summary>
    public static class Loyalty
    {
        public const int Standard = 0;
        public const int Silver = 1;
        public const int Gold = 2;

        public static int LevelFor(StoreSettings s, decimal totalSpent)
        {
            // Gold is tested first so that a total meeting both thresholds gets the higher level.
            if (totalSpent >= s.GoldMinSpent) return Gold;
            if (totalSpent >= s.SilverMinSpent) return Silver;
            return Standard;
        }

        /// <summary>
        /// Any level above Gold also gets the Gold multiplier, and any level other than Silver or
        /// Gold gets 1.
        /// </summary>
        public static decimal Multiplier(StoreSettings s, int level)
            => level >= Gold ? s.GoldMultiplier : level == Silver ? s.SilverMultiplier : 1m;

        /// <summary>
        /// נקודות שנצברות על סכום נטו, לפי הכופל של הרמה, מעוגל כלפי מטה.
        /// </summary>
        public static int Earn(StoreSettings s, int level, decimal netAmount)
        {
            if (!s.LoyaltyEnabled || netAmount <= 0) return 0;
            // For example, 99.90 net at 1 point per unit with a 1.5 multiplier gives 149.85, which
            // floors to 149.
            return (int)Math.Floor(netAmount * s.PointsPerCurrency * Multiplier(s, level));
        }

        /// <summary>
        /// ההנחה בכסף עבור ניצול <paramref name="points"/>, מעוגלת לשתי ספרות.
        /// </summary>
        public static decimal RedeemAmount(StoreSettings s, int points)
            => points <= 0 ? 0 : Money.Round(points * s.RedeemValue / s.RedeemPoints);
        /// <summary>
        /// מקסימום ניצול: מינימום בין היתרה לבין <see cref="StoreSettings.MaxRedeemPercent"/> מהסכום,
        /// מעוגל כלפי מטה לנקודות שלמות; אפס אם פחות מ-<see cref="StoreSettings.MinRedeemPoints"/>.
        /// </summary>
        public static int MaxRedeemable(StoreSettings s, int balance, decimal netAmount)
        {
            if (!s.LoyaltyEnabled || balance <= 0 || netAmount <= 0) return 0;
            // The percent cap is rounded to cents before being turned into points. For example,
            // 10% of 100 is 10.00, which is 1000 points at 100 points per 1 unit.
            var cap = (int)Math.Floor(Money.Round(netAmount * s.MaxRedeemPercent / 100m) * s.RedeemPoints / s.RedeemValue);
            var usable = Math.Min(balance, cap);
            return usable >= s.MinRedeemPoints && usable > 0 ? usable : 0;
        }
    }
}
