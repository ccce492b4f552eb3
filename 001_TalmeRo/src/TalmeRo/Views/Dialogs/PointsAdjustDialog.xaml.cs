/*
 * Lets the operator change a member's points by a signed whole number: the constructor shows the
 * member's name and current balance, and saving parses the amount, then passes member id, amount,
 * note and current user to the members service, closing only if that call succeeds.
 */
using System;
using System.Globalization;
using System.Windows;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>
    /// 会员积分调整：显示当前余额，输入增减量（可带正负号）和备注。
    /// </summary>
    public partial class PointsAdjustDialog : GarraRia.CustomControl.DialogWindow
    {
        private readonly Member _member;

        public PointsAdjustDialog(Member member)
        {
            InitializeComponent();
            _member = member;
            BalanceText.Text = Loc.F("Member.AdjustBalance", member.Name, member.Points);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            int delta;
            var raw = (DeltaBox.Text ?? "").Trim();
            // Only a leading sign is allowed, so "+50" and "-20" parse, while "1,000", "1.5" or
            // out-of-range values fail and show the error.
            if (!int.TryParse(raw, System.Globalization.NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out delta))
            {
                Prompt.Error(Loc.T("Member.AdjustInvalid"));
                DeltaBox.Focus();
                return;
            }
            if (Prompt.Try(() => AppHost.Services.Members.AdjustPoints(_member.Id, delta, NoteBox.Text, AppHost.CurrentUser))) Accept();
        }
    }
}
