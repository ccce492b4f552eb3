/*
 * Rebuilds the store from a chosen template after a local backup. The constructor adds one radio
 * per template, tagged with its id. The reset button is enabled only while the typed text matches
 * the localized reset word. OnReset runs the backup and then the reset inside one Prompt.Try, and
 * closes the dialog only if both finish.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarraRia.Core.Services;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;

namespace GarraRia.Views.Dialogs
{
    /// <summary>恢复出厂：先本地备份，再按选定的店型模板重建门店数据。</summary>
    public partial class ResetStoreDialog : DialogWindow
    {
        public ResetStoreDialog()
        {
            InitializeComponent();
            // The key is 1 for the blank template and 0 for every other, so blank is listed last;
            // OrderBy is stable, so the others keep their order.
            foreach (var tpl in SetupService.Templates().OrderBy(t => t.Id == SetupService.BlankTemplateId ? 1 : 0))
            {
                var title = new TextBlock
                {
                    Text = Loc.T("Setup.Type." + tpl.RestaurantType),
                    FontWeight = FontWeights.SemiBold
                };
                var hint = new TextBlock
                {
                    Text = tpl.Id == SetupService.BlankTemplateId
                        ? Loc.T("Setup.TypeHint.blank")
                        : Loc.F("Setup.TypeHint", tpl.Categories.Count, tpl.ItemCount),
                    Style = (Style)FindResource("Hint"), TextWrapping = TextWrapping.Wrap
                };
                var body = new StackPanel();
                body.Children.Add(title);
                body.Children.Add(hint);
                // The casual template starts checked; if no template has that type, no radio is
                // checked and OnReset returns without doing anything until one is picked.
                TemplateList.Children.Add(new RadioButton
                {
                    Content = body,
                    Tag = tpl.Id,
                    GroupName = "ResetTemplate",
                    Margin = new Thickness(0, 0, 12, 10),
                    IsChecked = tpl.RestaurantType == "casual"
                });
            }
        }

        /// <summary>用户选定的模板 Id。</summary>
        public string TemplateId { get; private set; }

        private void OnConfirmChanged(object sender, TextChangedEventArgs e)
        {
            ResetButton.IsEnabled = ConfirmBox.Text.Trim()
                .Equals(Loc.T("Data.ResetWord"), StringComparison.OrdinalIgnoreCase);
        }

        private void OnReset(object sender, RoutedEventArgs e)
        {
            var chosen = TemplateList.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);
            if (chosen == null) return;
            TemplateId = (string)chosen.Tag;
            // An empty table count box gives 0.
            var count = (int)TableCountBox.Value.GetValueOrDefault();
            if (!Prompt.Try(() =>
            {
                BackupService.BackupTo(BackupService.LocalFolder);
                AppHost.Services.Setup.ResetStore(TemplateId, count);
            })) return;
            Accept();
        }
    }
}
