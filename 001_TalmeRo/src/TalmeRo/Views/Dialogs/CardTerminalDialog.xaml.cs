using System;
using System.Threading;
using System.Windows;
using GarraRia.Core.Payments;
using GarraRia.CustomControl;
using GarraRia.Infrastructure;
using GarraRia.ViewModels;

namespace GarraRia.Views.Dialogs
{
	/// <summary>
	/// Waits on the terminal. The pinpad holds the answer — this dialog's job is to reflect it
	/// honestly. Cancel signals the driver through the cancellation token.
	/// </summary>
	public partial class CardTerminalDialog : DialogWindow
	{
		private readonly decimal _amount;
		private readonly CardAttempt _attempt;
		private CancellationTokenSource _cancel;
		/// <summary>
		/// True while a charge is in flight. OnCancel and OnClosing use it to choose between
		/// cancelling the charge and closing the window.
		/// </summary>
		private bool _running;

		private CardTerminalDialog(decimal amount, CardAttempt attempt)
		{
			InitializeComponent();
			_amount = amount;
			_attempt = attempt;
			AmountText.Text = Loc.Money(amount);
			Loaded += (s, e) => Start();
		}

		public CardChargeResult Result { get; private set; }

		/// <summary>True once charged or manually recorded; the result is null for a manual record.</summary>
		public static bool Charge(decimal amount, CardAttempt attempt, out CardChargeResult result)
		{
			var dialog = new CardTerminalDialog(amount, attempt) { Owner = MainWindow.Current };
			var ok = dialog.ShowModal();
			result = dialog.Result;
			// Both an approval and a manual record mark the attempt as charged and no longer
			// unknown.
			if (ok) attempt.Charged = true;
			if (ok) attempt.Unknown = false;
			return ok;
		}

		private async void Start()
		{
			_running = true;
			_cancel = new CancellationTokenSource();
			SetState(Loc.T("CardTerminal.Sending"), null, waiting: true);

			CardChargeResult result;
			try
			{
				var terminal = CardTerminals.Current;
				if (terminal == null)
				{
					// A missing terminal reports Failed, so the default branch offers a manual
					// record.
					result = new CardChargeResult { Status = CardTerminalStatus.Failed, Message = Loc.T("CardTerminal.NotConfigured") };
				}
				else
				{
					// Progress created here reports back on the UI thread, so SetState can touch
					// the controls.
					var progress = new Progress<CardTerminalProgress>(p =>
						SetState(Loc.T("CardTerminal." + p.Status), null, waiting: true));

					result = await terminal.ChargeAsync(new CardChargeRequest
					{
						Amount = _amount,
						Currency = AppHost.Merchant?.CurrencyCode,
						IdempotencyKey = _attempt.IdempotencyKey,
						Note = "ELLETOR " + (AppHost.Device.Current.TerminalName ?? Environment.MachineName)
					}, progress, _cancel.Token);

					// Result is set only for an approval. Every other outcome leaves it null.
					if (result.IsApproved)
						Result = result;
				}
			}
			catch (Exception ex)
			{
				Log.Error("Card terminal charge", ex);
				// An exception counts as Unknown, not Failed, because the charge may already have
				// gone through.
				result = new CardChargeResult { Status = CardTerminalStatus.Unknown, Message = ex.Message };
			}

			// Cleared before Accept, so OnClosing lets the window close.
			_running = false;
			Log.Info($"Card terminal {result.Status} {_amount} {result.PaymentId} {result.Message}");

			switch (result.Status)
			{
				case CardTerminalStatus.Approved:
					Accept();
					return;

				case CardTerminalStatus.Canceled:
					// An earlier unknown try keeps its key: it may still have charged under it.
					if (!_attempt.Unknown) _attempt.Renew();
					SetState(Loc.T("CardTerminal.Canceled"), result.Message, waiting: false);
					break;

				case CardTerminalStatus.Unknown:
					// The outcome is unknown: the guest may or may not have been charged, so the
					// key is kept and a manual record needs explicit confirmation.
					_attempt.Unknown = true;
					SetState(Loc.T("CardTerminal.UnknownTitle"),
						Loc.F("CardTerminal.Unknown", result.Message), waiting: false);
					ManualButton.Visibility = Visibility.Visible;
					break;

				default:
					// Declined or not configured: nothing was charged, so a fresh key retries cleanly.
					// An earlier unknown try keeps its key: it may still have charged under it.
					if (!_attempt.Unknown) _attempt.Renew();
					SetState(Loc.T("CardTerminal.FailedTitle"), result.Message, waiting: false);
					// A manual record is how the till gets through a real outage.
					ManualButton.Visibility = Visibility.Visible;
					break;
			}

			// Every outcome that is not an approval ends here. Cancel, which OnCancel may have
			// disabled, becomes an enabled Close.
			RetryButton.Visibility = Visibility.Visible;
			CancelButton.Content = Loc.T("Common.Close");
			CancelButton.IsEnabled = true;
		}

		private void SetState(string status, string detail, bool waiting)
		{
			StatusText.Text = status;
			DetailText.Text = detail ?? "";
			DetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
			StateIcon.Data = (System.Windows.Media.Geometry)FindResource(waiting ? "Icon.CreditCard" : "Icon.CircleAlert");
			if (waiting)
			{
				// A new try hides the retry and manual options until it finishes.
				RetryButton.Visibility = ManualButton.Visibility = Visibility.Collapsed;
				CancelButton.Content = Loc.T("Common.Cancel");
			}
		}

		private void OnCancel(object sender, RoutedEventArgs e)
		{
			// When idle, Cancel closes the dialog. When running, it only requests cancellation
			// once, and the dialog waits for the driver to return.
			if (!_running) { DialogResult = false; return; }
			CancelButton.IsEnabled = false;
			_cancel?.Cancel();
		}

		private void OnRetry(object sender, RoutedEventArgs e) => Start();

		/// <summary>
		/// Records the payment without the terminal, after the operator confirms it.
		/// </summary>
		private void OnManual(object sender, RoutedEventArgs e)
		{
			if (!Prompt.Confirm(Loc.F("CardTerminal.ManualConfirm", Loc.Money(_amount))))
				return;
			Log.Info($"Card terminal manual record {_amount} by {AppHost.CurrentUser?.Username}");
			// A null Result is how callers tell a manual record from a terminal charge.
			Result = null;
			Accept();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// While the terminal is busy, closing the window means Cancel.
			if (_running && DialogResult != true)
			{
				e.Cancel = true;
				if (CancelButton.IsEnabled) OnCancel(this, null);
			}
			base.OnClosing(e);
		}
	}
}
