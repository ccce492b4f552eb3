/*
 * Edits a Member in place: the constructor copies its fields into the form, and OnSave writes them
 * back onto the same object, asks the member service to save it, and on success exposes it through
 * Saved before calling Accept.
 */
using System;
using System.Globalization;
using GarraRia.Core.Models;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    public partial class MemberDialog
    {
        private readonly Member _edit;
        public Member Saved { get; private set; }

        public MemberDialog(Member member)
        {
            InitializeComponent();
            // An empty or null MemberNo marks a new member and picks the add title instead of the
            // edit title.
            var isNew = string.IsNullOrEmpty(member.MemberNo);
            _edit = member;
            Title = Loc.T(isNew ? "Member.Add" : "Member.Edit");

            NameBox.Text = member.Name;
            NoBox.Text = member.MemberNo;
            PhoneBox.Text = member.Phone;
            EmailBox.Text = member.Email;
            BirthdayBox.MaxDate = DateTime.Today;
            // Birthday is kept as an invariant yyyy-MM-dd string, so "1990-03-07" selects 7 March
            // 1990; null or any other format leaves the picker empty.
            if (DateTime.TryParseExact(member.Birthday, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out var bd))
                BirthdayBox.SelectedDate = bd;
            NotesBox.Text = member.Notes;
            ActiveBox.IsChecked = member.IsActive;
        }

        private void OnSave(object sender, System.Windows.RoutedEventArgs e)
        {
            _edit.Name = NameBox.Text;
            _edit.MemberNo = NoBox.Text;
            _edit.Phone = PhoneBox.Text;
            _edit.Email = EmailBox.Text;
            _edit.Birthday = BirthdayBox.SelectedDate is DateTime d
                ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            _edit.Notes = NotesBox.Text;
            _edit.IsActive = ActiveBox.IsChecked == true;

            if (!Prompt.Try(() => AppHost.Services.Members.Save(_edit, AppHost.CurrentUser))) return;
            Saved = _edit;
            Accept();
        }
    }
}
