/*
 * Shows the subscription wallet for one device and business profile, lets the user report a ₹30
 * payment reference for owner verification, and spends wallet credit to activate access. All
 * display updates go through RefreshViewAsync, which syncs with the server through the wallet
 * service and falls back to locally loaded wallet data when the sync throws. Refreshes run on
 * load, from the refresh button, after a submission or activation, and every 20 seconds from a
 * dispatcher timer. RefreshViewAsync starts that timer after its first successful sync, and the
 * timer stops when the window closes. The _isSubmitting flag blocks a second submission and pauses
 * timer refreshes while a payment request is in flight.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Quotation_Generator.Models;
using Quotation_Generator.Services;

namespace Quotation_Generator
{
    public partial class SubscriptionWalletWindow : Window
    {
        private readonly SubscriptionWalletService _walletService;
        private readonly BusinessProfile _businessProfile;
        private readonly System.Windows.Threading.DispatcherTimer _serverRefreshTimer;
        /// <summary>
        /// This is true only while SubmitPaymentButton_Click is awaiting the service, and it is
        /// cleared in that method's finally block.
        /// </summary>
        private bool _isSubmitting;

        public SubscriptionWalletWindow(SubscriptionWalletService walletService, BusinessProfile businessProfile)
        {
            InitializeComponent();
            // The checkbox starts unticked, so the user must confirm payment explicitly in every
            // session.
            PaymentMadeCheckBox.IsChecked = false;

            _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
            _businessProfile = businessProfile ?? throw new ArgumentNullException(nameof(businessProfile));
            // This line shows the device and business pair that the owner notice says submitted
            // references are matched against.
            DeviceIdentityText.Text = $"DEVICE ID: {_walletService.DeviceId}   •   BUSINESS: {_businessProfile.BusinessName.Trim()}";

            // The timer is not started here. If the first sync fails, no polling happens until a
            // later refresh succeeds.
            _serverRefreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _serverRefreshTimer.Tick += ServerRefreshTimer_Tick;
            // Loading triggers the first sync; RefreshViewAsync catches its own exceptions, so
            // this async lambda does not surface them.
            Loaded += async (_, _) => await RefreshViewAsync();
            // Stopping the timer on close prevents ticks from refreshing a window that is no
            // longer shown.
            Closed += (_, _) => _serverRefreshTimer.Stop();
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshViewAsync(showError: true);
        }

        private void PaymentMethodRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still building the tree, before these
            // borders are assigned.
            if (QrInfoBorder == null || BankInfoBorder == null)
            {
                return;
            }

            bool isQr = QrPaymentRadioButton.IsChecked == true;
            QrInfoBorder.Visibility = isQr ? Visibility.Visible : Visibility.Collapsed;
            BankInfoBorder.Visibility = isQr ? Visibility.Collapsed : Visibility.Visible;

            // Changing the payment method clears the tick, so payment must be re-confirmed for the
            // newly selected method.
            PaymentMadeCheckBox.IsChecked = false;
        }


        /// <summary>
        /// Fills the balance, status, expiry, request list and owner-update texts from the
        /// server-synced state. On any failure it shows cached local data instead and disables
        /// activation. The failure dialog appears only when showError is true, which only the
        /// refresh button passes.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshViewAsync(bool showError = false)
        {
            try
            {
                SubscriptionWalletState state = await _walletService.SyncRemoteAsync(_businessProfile);

                WalletBalanceHeaderText.Text = state.WalletBalance.ToString("0.00");
                WalletBalanceText.Text = $"₹ {state.WalletBalance:0.00}";

                // A trial takes precedence, so "TRIAL ACTIVE" is shown even when the subscription
                // is also active.
                if (state.IsTrialActive)
                {
                    AccessStatusText.Text = "TRIAL ACTIVE";
                    AccessStatusText.Foreground = Brushes.MediumBlue;
                }
                else if (state.IsSubscriptionActive)
                {
                    AccessStatusText.Text = "ACTIVE";
                    AccessStatusText.Foreground = Brushes.ForestGreen;
                }
                else
                {
                    AccessStatusText.Text = "NOT ACTIVE";
                    AccessStatusText.Foreground = Brushes.Firebrick;
                }

                // Shows the date as day-month-year with 24-hour time, adds " (Trial)" during a
                // trial, and shows a dash when no expiry is known.
                ActiveUntilText.Text = state.AccessActiveUntil.HasValue
                    ? state.IsTrialActive ? state.AccessActiveUntil.Value.ToString("dd-MM-yyyy HH:mm") + " (Trial)" : state.AccessActiveUntil.Value.ToString("dd-MM-yyyy HH:mm")
                    : "—";

                // The 30 threshold matches the ₹30 price in the messages: a balance of 30.00
                // enables the button and 29.99 disables it.
                ActivateWalletButton.IsEnabled = state.WalletBalance >= 30M;

                RequestsDataGrid.ItemsSource = _walletService.LoadRequests();
                OwnerUpdateText.Text = string.IsNullOrWhiteSpace(state.LastOwnerAction)
                    ? "Server / Owner Update: No owner reset has been recorded for this Device ID."
                    : "Server / Owner Update: " + state.LastOwnerAction + (state.LastOwnerActionAt.HasValue ? $" ({state.LastOwnerActionAt.Value:dd-MM-yyyy HH:mm})" : string.Empty);
                OwnerNotificationText.Text =
                    "OWNER ACTION: WordPress → Tools → Software Access Manager → Pending Payment Verification. " +
                    "The submitted UTR is matched to this Device ID / License ID and Business Name.";

                // The timer starts only on the first success; later successes leave the running
                // interval untouched.
                if (!_serverRefreshTimer.IsEnabled)
                {
                    _serverRefreshTimer.Start();
                }
            }
            catch (Exception ex)
            {
                OwnerNotificationText.Text = "The licensing server could not be reached. Connect to the internet and press REFRESH.";
                var state = _walletService.LoadWallet();
                WalletBalanceHeaderText.Text = state.WalletBalance.ToString("0.00");
                WalletBalanceText.Text = $"₹ {state.WalletBalance:0.00}";
                AccessStatusText.Text = "SERVER CHECK REQUIRED";
                AccessStatusText.Foreground = Brushes.Firebrick;
                ActiveUntilText.Text = state.SubscriptionActiveUntil.HasValue
                    ? state.SubscriptionActiveUntil.Value.ToString("dd-MM-yyyy HH:mm")
                    : "—";
                // Activation stays disabled until a server sync succeeds, whatever balance is
                // stored locally.
                ActivateWalletButton.IsEnabled = false;

                RequestsDataGrid.ItemsSource = _walletService.LoadRequests();
                OwnerUpdateText.Text = string.IsNullOrWhiteSpace(state.LastOwnerAction)
                    ? "Server / Owner Update: —"
                    : "Server / Owner Update: " + state.LastOwnerAction;

                if (showError)
                {
                    ProfileDialogWindow.ShowMessage(this, "License Server", "Unable to verify the subscription online.\n\n" + ex.Message, ProfileDialogKind.Warning);
                }
            }
        }

        private async void ServerRefreshTimer_Tick(object? sender, EventArgs e)
        {
            // Skipping the tick while a submission runs stops a poll from racing the refresh that
            // follows the submission.
            if (!IsLoaded || _isSubmitting)
            {
                return;
            }

            try
            {
                await RefreshViewAsync();
            }
            catch
            {
                // Keep the last known server-side state visible when a transient network error occurs.
            }
        }

        private async void SubmitPaymentButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard: a second click during an in-flight request does nothing.
            if (_isSubmitting)
            {
                return;
            }

            if (PaymentMadeCheckBox.IsChecked != true)
            {
                ProfileDialogWindow.ShowMessage(this, "Payment Confirmation", "Please complete the ₹30 payment first, then tick “Payment completed”.", ProfileDialogKind.Warning);
                PaymentMadeCheckBox.Focus();
                return;
            }

            string utr = UtrTextBox.Text.Trim();

            // The reference is checked after trimming, so "12345" is rejected and "123456" is
            // accepted.
            if (utr.Length < 6)
            {
                ProfileDialogWindow.ShowMessage(this, "UTR / Transaction Required", "Please enter the UTR, transaction ID or payment reference after completing the payment.", ProfileDialogKind.Warning);
                UtrTextBox.Focus();
                return;
            }

            // The flag and the wait cursor are set before the first await, so the guard holds for
            // the whole request.
            _isSubmitting = true;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                string method = QrPaymentRadioButton.IsChecked == true ? "QR" : "Bank Transfer";
                SubscriptionPaymentRequest request = await _walletService.SubmitPaymentRequestAsync(
                    _businessProfile,
                    method,
                    utr);

                // Inputs are cleared only after a successful submission. If the service throws,
                // the catch keeps the tick and the reference so the user can retry.
                await RefreshViewAsync();

                PaymentMadeCheckBox.IsChecked = false;
                UtrTextBox.Clear();

                string ownerInfo = "The request is now pending in the Software Access Manager plugin on velralor.com for owner verification.";

                ProfileDialogWindow.ShowMessage(
                    this,
                    "Payment Submitted",
                    $"Payment request submitted successfully.\n\nRequest ID: {request.RequestId}\nAmount: ₹ {request.Amount:0.00}\nRemarks: {request.Remarks}\nStatus: PENDING\n\n{ownerInfo}\n\nAfter owner approval, ₹30 will be added to wallet credit.",
                    ProfileDialogKind.Success);
            }
            catch (Exception ex)
            {
                ProfileDialogWindow.ShowMessage(this, "Payment Submission Error", "Unable to submit the payment request.\n\n" + ex.Message, ProfileDialogKind.Error);
            }
            finally
            {
                // Runs on success and on failure, restoring the cursor and allowing the next
                // submission.
                Mouse.OverrideCursor = null;
                _isSubmitting = false;
            }
        }

        private async void ActivateWalletButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The returned state supplies the expiry shown in the success message, while the
                // refresh updates the window from a fresh sync.
                var state = await _walletService.ActivateUsingWalletAsync(_businessProfile);

                await RefreshViewAsync();

                ProfileDialogWindow.ShowMessage(
                    this,
                    "Subscription Activated",
                    $"₹30.00 was consumed from server-side Wallet Credit.\n\nApplication access is active until:\n{state.SubscriptionActiveUntil:dd-MM-yyyy HH:mm}\n\nYou can now close this window and use the quotation dashboard.",
                    ProfileDialogKind.Success);

                // Setting DialogResult closes this window and makes ShowDialog return true to the
                // caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ProfileDialogWindow.ShowMessage(this, "Activation / Renewal", "The subscription could not be activated or renewed.\n\n" + ex.Message, ProfileDialogKind.Warning);
                // Refreshing after a failure keeps the balance and the activation button in line
                // with the latest server state.
                await RefreshViewAsync();
            }
        }

        private void FeedbackHyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // Only a non-blank absolute URI is opened, through the shell's default handler.
                if (!string.IsNullOrWhiteSpace(e.Uri?.AbsoluteUri))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = e.Uri.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                ProfileDialogWindow.ShowMessage(this, "Feedback / Suggestions", "Unable to open the Contact Us page.\n\n" + ex.Message, ProfileDialogKind.Warning);
            }

            // Marked handled in every case, so the hyperlink's own navigation does not also run.
            e.Handled = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
