/*
 * Main quotation-editing window. It keeps the line items in an observable collection bound to the
 * grid, recalculates totals whenever rows or money fields change, and shows the quotation
 * dashboard only when a business profile is saved and the subscription has been confirmed online.
 * The constructor loads the profile and the preferred template, fills in default details with
 * _isInitializing set, and then starts a background license sync. UpdateBusinessProfileAccess is
 * the one place that turns profile readiness and wallet state into panels, status texts and
 * enabled buttons, and it runs again after each profile, wallet or sync change. Export builds a
 * cleaned Quotation, renders it off the UI thread with a timeout, and moves the result to the
 * chosen path. Import fills the form back from such a PDF.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Quotation_Generator.Models;
using Quotation_Generator.Services;
using Quotation_Generator.Services.Templates;

#nullable enable

namespace Quotation_Generator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound through DataContext = this. ReplaceItems never leaves it empty, because it adds a
        /// blank row, and Items_CollectionChanged hooks PropertyChanged on every item that enters
        /// it.
        /// </summary>
        public ObservableCollection<QuotationItem> Items { get; } = new ObservableCollection<QuotationItem>();

        /// <summary>
        /// Shared with the profile window opened below, which receives this same instance.
        /// </summary>
        private readonly BusinessProfileService _businessProfileService = new BusinessProfileService();
        /// <summary>
        /// Handed to the wallet window and used for every sync and wallet load, so they all read
        /// the same device and license identity.
        /// </summary>
        private readonly SubscriptionWalletService _subscriptionWalletService = new SubscriptionWalletService();

        /// <summary>
        /// Replaced as a whole on load, on save from the profile window, and with a fresh object
        /// when the profile is deleted.
        /// </summary>
        private BusinessProfile _businessProfile = new BusinessProfile();
        /// <summary>
        /// Non-null only while the modeless profile window is open. A second click then activates
        /// that window instead of creating another one.
        /// </summary>
        private BusinessProfileWindow? _businessProfileWindow;
        /// <summary>
        /// Set while code fills the form so QuotationDatePicker_SelectedDateChanged does not
        /// recalculate Valid Upto during programmatic date changes. It is cleared in finally blocks
        /// so a failure cannot leave the handler disabled.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Starts as the default template, is replaced by the stored preference in the constructor,
        /// and is updated after each export where the user picks a template.
        /// </summary>
        private string _templateId = QuotationTemplates.Default.Id;
        /// <summary>
        /// These three values have no text box on this window. They come from profile defaults or
        /// an imported quotation and are copied into BuildQuotation.
        /// </summary>
        private string _currentTermsAndConditions = string.Empty;
        private string _currentReference = string.Empty;
        private string _currentNotes = string.Empty;
        /// <summary>
        /// Re-entrancy guard: while a delete is queued on the dispatcher, further delete clicks are
        /// marked handled and ignored.
        /// </summary>
        private bool _isDeletingQuotationItem;
        /// <summary>
        /// Up to this many rows the grid hides its scrollbar. Above it the scrollbar is shown and
        /// new rows are scrolled into view.
        /// </summary>
        private const int VisibleQuotationItemRows = 5;
        /// <summary>
        /// Valid Upto defaults to the quotation date plus this many days, for example a date on day
        /// D gives D + 15.
        /// </summary>
        private const int DefaultValidityDays = 15;
        /// <summary>
        /// Upper bound on how long export waits for the background render before reporting a
        /// timeout.
        /// </summary>
        private static readonly TimeSpan PdfRenderTimeout = TimeSpan.FromSeconds(90);

        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;
            DeviceIdText.Text = "DEVICE ID: " + _subscriptionWalletService.DeviceId;
            _templateId = QuotationTemplates.Find(_businessProfileService.LoadPreferredTemplateId()).Id;
            // Subscribed before ReplaceItems runs below, so the initial blank row gets its
            // PropertyChanged handler like any later row.
            Items.CollectionChanged += Items_CollectionChanged;

            // The flag stays on while the profile and default dates load, so the date-changed
            // handler does not react to these initial assignments.
            _isInitializing = true;
            try
            {
                LoadBusinessProfile();
                SetDefaultQuotationDetails();
                ReplaceItems(Array.Empty<QuotationItem>());
            }
            finally
            {
                _isInitializing = false;
            }

            // Totals and access state are computed once everything is loaded. The sync is
            // fire-and-forget and never shows an error dialog at startup, because showError
            // defaults to false.
            UpdateTotals();
            UpdateBusinessProfileAccess();
            _ = RefreshSubscriptionStateAsync();
        }

        /// <summary>
        /// A load failure of any kind falls back to a fresh profile rather than breaking window
        /// construction. The readiness check then decides whether the profile gate is shown.
        /// </summary>
        private void LoadBusinessProfile()
        {
            try
            {
                _businessProfile = _businessProfileService.Load();
            }
            catch
            {
                _businessProfile = new BusinessProfile();
            }
        }

        /// <summary>
        /// Ready means a non-blank business name plus at least one non-blank address line. For
        /// example, an address of "  \r\nMain St" is ready because its first non-blank line is
        /// "Main St".
        /// </summary>
        private bool IsBusinessProfileReady()
        {
            string firstAddressLine = GetFirstBusinessAddressLine();
            return !string.IsNullOrWhiteSpace(_businessProfile.BusinessName)
                   && !string.IsNullOrWhiteSpace(firstAddressLine);
        }

        /// <summary>
        /// Normalises CRLF and lone CR to LF, splits while dropping empty entries, then trims and
        /// skips lines that are only whitespace. For example, "  \r\nShop 4\rTown" gives "Shop 4".
        /// A null address gives an empty string.
        /// </summary>
        private string GetFirstBusinessAddressLine()
        {
            string[] addressLines = (_businessProfile.BusinessAddress ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);

            return addressLines
                .Select(line => line.Trim())
                .FirstOrDefault(line => line.Length > 0) ?? string.Empty;
        }

        /// <summary>
        /// The wallet is loaded only when the profile is ready. Otherwise a stub holding only the
        /// device and license ids supplies the other fields. Status text is chosen in order of
        /// precedence: profile missing, then server not yet available, then trial, then active or
        /// not active.
        /// </summary>
        private void UpdateBusinessProfileAccess()
        {
            bool profileReady = IsBusinessProfileReady();
            SubscriptionWalletState walletState = profileReady
                ? _subscriptionWalletService.LoadWallet()
                : new SubscriptionWalletState
                {
                    DeviceId = _subscriptionWalletService.DeviceId,
                    LicenseId = _subscriptionWalletService.LicenseId
                };
            // Access needs all three conditions: a ready profile, a reachable server, and an
            // active subscription. A trial changes only the text; access still comes from
            // IsSubscriptionActive.
            bool walletAvailable = profileReady && walletState.ServerAvailable;
            bool applicationAccessActive = profileReady && walletAvailable && walletState.IsSubscriptionActive;

            ProfileStatusText.Text = profileReady ? "BUSINESS PROFILE: READY" : "BUSINESS PROFILE: REQUIRED";
            if (!profileReady)
            {
                WalletStatusText.Text = "LICENSE: DEVICE ID READY • BUSINESS PROFILE REQUIRED";
            }
            else if (!walletAvailable)
            {
                WalletStatusText.Text = "LICENSE: CHECKING QUARILOR SERVER…";
            }
            else if (walletState.IsTrialActive)
            {
                WalletStatusText.Text = $"TRIAL ACTIVE • WALLET ₹{walletState.WalletBalance:0.00}";
            }
            else
            {
                WalletStatusText.Text = applicationAccessActive
                    ? $"SUBSCRIPTION: ACTIVE • WALLET ₹{walletState.WalletBalance:0.00}"
                    : $"SUBSCRIPTION: NOT ACTIVE • WALLET ₹{walletState.WalletBalance:0.00}";
            }

            // Exactly one of the three panels is visible: the profile gate when no profile is
            // saved, the subscription gate when a profile exists but access is off, and the
            // dashboard when access is active.
            ProfileGatePanel.Visibility = profileReady ? Visibility.Collapsed : Visibility.Visible;
            SubscriptionGatePanel.Visibility = profileReady && !applicationAccessActive ? Visibility.Visible : Visibility.Collapsed;
            QuotationDashboardPanel.Visibility = applicationAccessActive ? Visibility.Visible : Visibility.Collapsed;
            SubscriptionGateWalletText.Text = $"₹ {walletState.WalletBalance:0.00}";
            // An unavailable server takes priority, then an active trial with an end time. A
            // subscription end time is shown only if it has not already passed DateTime.Now.
            SubscriptionGateExpiryText.Text = !walletAvailable
                ? "License status is being verified online. Please wait for the QUARILOR server check."
                : walletState.IsTrialActive && walletState.TrialActiveUntil.HasValue
                    ? $"Trial access is active until {walletState.TrialActiveUntil.Value:dd-MM-yyyy HH:mm}."
                    : walletState.SubscriptionActiveUntil.HasValue && walletState.SubscriptionActiveUntil.Value >= DateTime.Now
                    ? $"Subscription currently active until {walletState.SubscriptionActiveUntil.Value:dd-MM-yyyy HH:mm}."
                    : "No active paid subscription. Approved ₹30 credit can be activated from the wallet.";
            // The 30m threshold chooses the message. For example, a balance of 30.00 tells the
            // user to activate the credit, while 29.99 shows the locked message.
            SubscriptionGateStatusText.Text = !walletAvailable
                ? "Checking the Software Access Manager server for this Device ID. Quotation work remains locked until the server confirms active access."
                : walletState.IsTrialActive
                    ? "Your trial period has been granted by the software owner. Application access is currently active during the trial."
                    : walletState.WalletBalance >= 30m
                        ? "A payment has been approved into your server-side wallet. Open Wallet / Subscription and activate it."
                        : "Application access is locked until a ₹30 payment is approved by the owner and then activated from server-side wallet credit.";

            // The quotation actions follow access. The wallet button needs only a profile. Refresh
            // stays enabled in every state so the user can always retry the server check.
            NewQuotationButton.IsEnabled = applicationAccessActive;
            ImportPdfButton.IsEnabled = applicationAccessActive;
            ExportPdfButton.IsEnabled = applicationAccessActive;
            ClearButton.IsEnabled = applicationAccessActive;
            SubscriptionWalletButton.IsEnabled = profileReady;
            RefreshSubscriptionButton.IsEnabled = true;
        }

        /// <summary>
        /// Syncs with the server and then redraws the gate. The HasShutdownStarted check avoids
        /// touching controls once the dispatcher is shutting down. On failure the gate is redrawn
        /// from whatever wallet state loads, and a dialog appears only when showError is set, which
        /// is the Refresh button path.
        /// </summary>
        private async Task RefreshSubscriptionStateAsync(bool showError = false)
        {
            try
            {
                await _subscriptionWalletService.SyncRemoteAsync(_businessProfile, default(CancellationToken));
                if (!Dispatcher.HasShutdownStarted)
                {
                    UpdateBusinessProfileAccess();
                }
            }
            catch (Exception ex)
            {
                UpdateBusinessProfileAccess();
                if (showError)
                {
                    ProfileDialogWindow.ShowMessage(
                        this,
                        "License Server",
                        "Unable to verify the license with cspcsctools.com.\n\n" + ex.Message,
                        ProfileDialogKind.Warning);
                }
            }
        }

        /// <summary>
        /// Returns true at once when ready. Otherwise it redraws the gate so the profile panel is
        /// visible, warns the user, and returns false.
        /// </summary>
        private bool EnsureBusinessProfileReady()
        {
            if (IsBusinessProfileReady()) return true;

            UpdateBusinessProfileAccess();
            ProfileDialogWindow.ShowMessage(
                this,
                "Business Profile Required",
                "Please save the Business Profile before entering or working with customer quotations.",
                ProfileDialogKind.Warning);
            return false;
        }

        /// <summary>
        /// Gate used by every quotation action: first a profile, then a successful online sync (a
        /// sync failure blocks the action), then a freshly loaded wallet whose IsSubscriptionActive
        /// must be true. The access display is refreshed on each path except the early profile
        /// failure, which does its own refresh.
        /// </summary>
        private async Task<bool> EnsureApplicationAccessReadyAsync()
        {
            if (!EnsureBusinessProfileReady()) return false;

            try
            {
                await _subscriptionWalletService.SyncRemoteAsync(_businessProfile, default(CancellationToken));
            }
            catch (Exception ex)
            {
                UpdateBusinessProfileAccess();
                ProfileDialogWindow.ShowMessage(
                    this,
                    "Online License Verification Required",
                    "The application could not verify its subscription with cspcsctools.com.\n\n" + ex.Message
                    + "\n\nPlease connect to the internet and press Refresh Subscription.",
                    ProfileDialogKind.Warning);
                return false;
            }

            UpdateBusinessProfileAccess();
            if (_subscriptionWalletService.LoadWallet().IsSubscriptionActive) return true;

            ProfileDialogWindow.ShowMessage(
                this,
                "Subscription Required",
                "Application access is currently locked. Pay the fixed ₹30 subscription, submit the UTR/transaction reference, wait for owner approval in the Software Access Manager plugin, and then activate the approved Wallet Credit.",
                ProfileDialogKind.Warning);
            return false;
        }

        /// <summary>
        /// The wallet window is modal. Once it closes the gate is recomputed, because an activation
        /// inside it may have changed the wallet state.
        /// </summary>
        private void OpenSubscriptionWalletButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureBusinessProfileReady()) return;
            var subscriptionWalletWindow = new SubscriptionWalletWindow(_subscriptionWalletService, _businessProfile)
            {
                Owner = this
            };
            subscriptionWalletWindow.ShowDialog();
            UpdateBusinessProfileAccess();
        }

        /// <summary>
        /// Exceptions from the sync are caught inside RefreshSubscriptionStateAsync, so this async
        /// void handler does not let them escape.
        /// </summary>
        private async void RefreshSubscriptionButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshSubscriptionStateAsync(showError: true);
        }

        /// <summary>
        /// Keeps at most one modeless profile window. The profile button stays disabled until
        /// ProfileWindow_Closed clears the reference.
        /// </summary>
        private void OpenBusinessProfileButton_Click(object sender, RoutedEventArgs e)
        {
            if (_businessProfileWindow is not null)
            {
                _businessProfileWindow.Activate();
                return;
            }

            var businessProfileWindow = new BusinessProfileWindow(_businessProfileService)
            {
                Owner = this
            };

            _businessProfileWindow = businessProfileWindow;
            BusinessProfileButton.IsEnabled = false;
            businessProfileWindow.Closed += ProfileWindow_Closed;
            businessProfileWindow.Show();
        }

        /// <summary>
        /// Unhooks itself and clears the stored reference only if it still points at this window. A
        /// deleted profile resets the form to a blank profile. A saved profile is applied and a new
        /// license sync starts. Closing without saving leaves everything unchanged.
        /// </summary>
        private void ProfileWindow_Closed(object? sender, EventArgs e)
        {
            if (sender is not BusinessProfileWindow businessProfileWindow) return;

            businessProfileWindow.Closed -= ProfileWindow_Closed;

            if (ReferenceEquals(_businessProfileWindow, businessProfileWindow))
            {
                _businessProfileWindow = null;
            }

            BusinessProfileButton.IsEnabled = true;

            if (businessProfileWindow.ProfileDeleted)
            {
                _businessProfile = new BusinessProfile();
                ResetForm();
                UpdateBusinessProfileAccess();
                return;
            }

            BusinessProfile? savedProfile = businessProfileWindow.SavedProfile;
            if (savedProfile is null) return;

            ApplySavedProfile(savedProfile);
            UpdateBusinessProfileAccess();
            _ = RefreshSubscriptionStateAsync();
        }

        /// <summary>
        /// The old prefix and terms are captured before the swap so user edits can be detected. The
        /// quotation number is replaced only if it is empty or still equals the old prefix,
        /// ignoring case. For example, with old prefix "QT-", a box holding "qt-" takes the new
        /// prefix, while "QT-101" is kept. Terms are replaced only if they still match the old
        /// default exactly.
        /// </summary>
        private void ApplySavedProfile(BusinessProfile savedProfile)
        {
            string oldPrefix = _businessProfile.QuotationNumberPrefix.Trim();
            string oldTerms = _businessProfile.DefaultTermsAndConditions.Trim();

            _businessProfile = savedProfile;

            string currentQuotationNumber = QuotationNumberTextBox.Text.Trim();
            if (currentQuotationNumber.Length == 0
                || string.Equals(currentQuotationNumber, oldPrefix, StringComparison.OrdinalIgnoreCase))
            {
                QuotationNumberTextBox.Text = savedProfile.QuotationNumberPrefix.Trim();
                QuotationNumberTextBox.CaretIndex = QuotationNumberTextBox.Text.Length;
            }

            if (string.Equals(_currentTermsAndConditions.Trim(), oldTerms, StringComparison.Ordinal))
            {
                _currentTermsAndConditions = savedProfile.DefaultTermsAndConditions.Trim();
            }
        }

        /// <summary>
        /// Dates become today and today plus the validity days. The caret is moved to the end of
        /// the prefix so typing continues after it. Reference and notes are emptied.
        /// </summary>
        private void SetDefaultQuotationDetails()
        {
            DateTime today = DateTime.Today;
            QuotationDatePicker.SelectedDate = today;
            ValidUptoDatePicker.SelectedDate = today.AddDays(DefaultValidityDays);
            QuotationNumberTextBox.Text = _businessProfile.QuotationNumberPrefix.Trim();
            QuotationNumberTextBox.CaretIndex = QuotationNumberTextBox.Text.Length;
            _currentTermsAndConditions = _businessProfile.DefaultTermsAndConditions.Trim();
            _currentReference = string.Empty;
            _currentNotes = string.Empty;
        }

        /// <summary>
        /// Runs under _isInitializing so the date handler stays quiet. ReplaceItems leaves a single
        /// blank row. Totals are recalculated after the flag clears.
        /// </summary>
        private void ResetForm()
        {
            _isInitializing = true;
            try
            {
                CustomerNameTextBox.Clear();
                CustomerAddressLine1TextBox.Clear();
                CustomerAddressLine2TextBox.Clear();
                CustomerMobileTextBox.Clear();
                CustomerEmailTextBox.Clear();
                ReplaceItems(Array.Empty<QuotationItem>());
                SetDefaultQuotationDetails();
            }
            finally
            {
                _isInitializing = false;
            }

            UpdateTotals();
        }

        /// <summary>
        /// Access is checked before the confirmation, so a locked application never shows the
        /// prompt.
        /// </summary>
        private async void NewQuotationButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureApplicationAccessReadyAsync()) return;

            if (MessageBox.Show(
                    "Create a new quotation?\n\nAny unsaved changes will be lost.",
                    "New Quotation",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ResetForm();
            }
        }

        /// <summary>
        /// Unlike New Quotation, this resets the form without asking for confirmation.
        /// </summary>
        private async void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureApplicationAccessReadyAsync()) return;
            ResetForm();
        }

        /// <summary>
        /// Only changes made by the user move Valid Upto, and a cleared date leaves it as it is.
        /// For example, picking day D sets Valid Upto to D + 15.
        /// </summary>
        private void QuotationDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || !QuotationDatePicker.SelectedDate.HasValue) return;
            ValidUptoDatePicker.SelectedDate = QuotationDatePicker.SelectedDate.Value.AddDays(DefaultValidityDays);
        }

        /// <summary>
        /// Blank boxes add no stray separator. For example, "A" and "" give "A", and "A" and "B"
        /// give "A", a newline, then "B".
        /// </summary>
        private string JoinCustomerAddressLines()
        {
            string firstLine = CustomerAddressLine1TextBox.Text.Trim();
            string secondLine = CustomerAddressLine2TextBox.Text.Trim();

            if (firstLine.Length == 0) return secondLine;
            if (secondLine.Length == 0) return firstLine;
            return firstLine + Environment.NewLine + secondLine;
        }

        /// <summary>
        /// Inverse of JoinCustomerAddressLines: the first non-blank line goes to box 1 and all
        /// remaining non-blank lines go to box 2. For example, "A\r\n\r\nB\nC" gives "A" and "B"
        /// then "C" on separate lines.
        /// </summary>
        private void PopulateCustomerAddressLines(string address)
        {
            string[] lines = (address ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();

            CustomerAddressLine1TextBox.Text = lines.Length > 0 ? lines[0] : string.Empty;
            CustomerAddressLine2TextBox.Text = string.Join(Environment.NewLine, lines.Skip(1));
        }

        /// <summary>
        /// Callers set _isInitializing around this call. Blank imported terms fall back to the
        /// profile default, and null reference or notes become empty strings.
        /// </summary>
        private void PopulateForm(Quotation quotation)
        {
            CustomerNameTextBox.Text = quotation.CustomerName;
            PopulateCustomerAddressLines(quotation.CustomerAddress);
            CustomerMobileTextBox.Text = quotation.CustomerPhone;
            CustomerEmailTextBox.Text = quotation.CustomerEmail;
            QuotationNumberTextBox.Text = quotation.QuotationNumber;
            QuotationDatePicker.SelectedDate = quotation.QuotationDate;
            ValidUptoDatePicker.SelectedDate = quotation.ValidUpto;
            _currentTermsAndConditions = string.IsNullOrWhiteSpace(quotation.TermsAndConditions)
                ? _businessProfile.DefaultTermsAndConditions.Trim()
                : quotation.TermsAndConditions.Trim();
            _currentReference = quotation.Reference?.Trim() ?? string.Empty;
            _currentNotes = quotation.Notes?.Trim() ?? string.Empty;

            ReplaceItems(quotation.Items);
        }

        /// <summary>
        /// A row counts if it has any description text or any non-zero quantity, price, tax or
        /// discount. Rows that fail this are left out of export and do not satisfy validation.
        /// </summary>
        private static bool IsMeaningfulItem(QuotationItem item)
        {
            return !string.IsNullOrWhiteSpace(item.Description)
                   || item.NumericQuantity != 0
                   || item.UnitPrice != 0
                   || item.TaxPercent != 0
                   || item.Discount != 0;
        }

        /// <summary>
        /// Handlers are detached by hand first, because ObservableCollection.Clear raises a Reset
        /// event with no OldItems, so Items_CollectionChanged could not unhook them. Each added
        /// item is hooked by that handler. An empty replacement still leaves one blank row to edit.
        /// </summary>
        private void ReplaceItems(IEnumerable<QuotationItem> replacement)
        {
            foreach (QuotationItem item in Items)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }

            Items.Clear();
            foreach (QuotationItem item in replacement)
            {
                Items.Add(item);
            }

            if (Items.Count == 0)
            {
                Items.Add(new QuotationItem());
            }

            RenumberItems();
            UpdateQuotationItemsScrollBar();
            UpdateTotals();
        }

        /// <summary>
        /// For example, 5 rows give Hidden and 6 rows give Auto.
        /// </summary>
        private void UpdateQuotationItemsScrollBar()
        {
            ScrollViewer.SetVerticalScrollBarVisibility(
                QuotationItemsDataGrid,
                Items.Count > VisibleQuotationItemRows ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden);
        }

        /// <summary>
        /// The description column is taken as the visible column at display position 1. If there is
        /// none, the row is added but nothing is focused. Focusing is deferred to Loaded priority,
        /// and UpdateLayout forces the row container to exist. The leftmost TextBox by horizontal
        /// position then receives focus with the caret at its end.
        /// </summary>
        private void AddQuotationItemRowAndFocusDescription()
        {
            var newItem = new QuotationItem();
            Items.Add(newItem);
            RenumberItems();

            DataGridColumn? descriptionColumn = QuotationItemsDataGrid.Columns
                .FirstOrDefault(column => column.Visibility == Visibility.Visible && column.DisplayIndex == 1);
            if (descriptionColumn is null) return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Items.Count > VisibleQuotationItemRows)
                {
                    QuotationItemsDataGrid.ScrollIntoView(newItem, descriptionColumn);
                }

                QuotationItemsDataGrid.UpdateLayout();
                if (QuotationItemsDataGrid.ItemContainerGenerator.ContainerFromItem(newItem) is DataGridRow newRow)
                {
                    TextBox? firstEditableCell = FindVisualChildren<TextBox>(newRow)
                        .OrderBy(textBox => textBox.TranslatePoint(new Point(0, 0), newRow).X)
                        .FirstOrDefault();

                    if (firstEditableCell is not null)
                    {
                        firstEditableCell.Focus();
                        firstEditableCell.CaretIndex = firstEditableCell.Text.Length;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Tab moves to the next TextBox in the row by on-screen horizontal position rather than
        /// visual-tree order. The grid's preview handler runs first as the event tunnels down, so
        /// an event it already handled is skipped here. On the last cell nothing is done and normal
        /// Tab behaviour applies. A read-only target is focused without selecting its text.
        /// </summary>
        private void QuotationItemTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Tab || Keyboard.Modifiers != ModifierKeys.None || e.Handled) return;
            if (sender is not TextBox currentTextBox) return;

            DataGridRow? row = ItemsControl.ContainerFromElement(QuotationItemsDataGrid, currentTextBox) as DataGridRow;
            if (row is null) return;

            var visibleTextCells = FindVisualChildren<TextBox>(row)
                .OrderBy(textBox => textBox.TranslatePoint(new Point(0, 0), row).X)
                .ToList();

            int currentIndex = visibleTextCells.IndexOf(currentTextBox);
            if (currentIndex < 0 || currentIndex >= visibleTextCells.Count - 1) return;

            TextBox nextTextBox = visibleTextCells[currentIndex + 1];
            e.Handled = true;
            nextTextBox.Focus();
            if (!nextTextBox.IsReadOnly)
            {
                nextTextBox.SelectAll();
            }
        }

        /// <summary>
        /// Depth-first, pre-order walk of the descendants of root, excluding root itself. A null
        /// root yields nothing. Evaluation is lazy, so the tree is read as the caller enumerates.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root) where T : DependencyObject
        {
            if (root is null) yield break;

            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int index = 0; index < childCount; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, index);
                if (child is T typed) yield return typed;

                foreach (T descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Only Tab in the amount column of the last row, identified by its cell template being the
        /// AmountCellTemplate resource, appends a new row. Adding the row is deferred to Background
        /// priority so the current key handling and edit finish first. Tab on other rows and
        /// columns is left to the grid.
        /// </summary>
        private void QuotationItemsDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Tab || Keyboard.Modifiers != ModifierKeys.None) return;
            if (QuotationItemsDataGrid.CurrentItem is not QuotationItem currentItem) return;
            if (QuotationItemsDataGrid.CurrentColumn is not DataGridColumn currentColumn) return;

            if (QuotationItemsDataGrid.Resources["AmountCellTemplate"] is not DataTemplate amountTemplate) return;
            if (currentColumn is not DataGridTemplateColumn templateColumn
                || !ReferenceEquals(templateColumn.CellTemplate, amountTemplate))
            {
                return;
            }

            int itemIndex = Items.IndexOf(currentItem);
            if (itemIndex < 0 || itemIndex != Items.Count - 1) return;

            e.Handled = true;
            Dispatcher.BeginInvoke(
                new Action(AddQuotationItemRowAndFocusDescription),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Removal is deferred to Background priority so the click and any pending edit in that row
        /// complete before the collection changes. The last remaining row is blanked by copying
        /// values from a new QuotationItem instead of being removed, keeping at least one row. The
        /// guard is reset in finally even when the item has already gone.
        /// </summary>
        private void DeleteQuotationItemRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not QuotationItem selectedItem) return;

            e.Handled = true;
            if (_isDeletingQuotationItem) return;

            _isDeletingQuotationItem = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    int itemIndex = Items.IndexOf(selectedItem);
                    if (itemIndex < 0) return;

                    if (Items.Count <= 1)
                    {
                        var defaultItem = new QuotationItem();
                        selectedItem.Description = defaultItem.Description;
                        selectedItem.Quantity = defaultItem.Quantity;
                        selectedItem.UnitPrice = defaultItem.UnitPrice;
                        selectedItem.TaxPercent = defaultItem.TaxPercent;
                        selectedItem.Discount = defaultItem.Discount;
                    }
                    else
                    {
                        Items.RemoveAt(itemIndex);
                    }
                }
                finally
                {
                    _isDeletingQuotationItem = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Hooks added items and unhooks removed ones, then renumbers, adjusts the scrollbar and
        /// updates totals after every change, including each single Add made inside ReplaceItems.
        /// </summary>
        private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems is not null)
            {
                foreach (QuotationItem item in e.OldItems)
                {
                    item.PropertyChanged -= Item_PropertyChanged;
                }
            }

            if (e.NewItems is not null)
            {
                foreach (QuotationItem item in e.NewItems)
                {
                    item.PropertyChanged += Item_PropertyChanged;
                }
            }

            RenumberItems();
            UpdateQuotationItemsScrollBar();
            UpdateTotals();
        }

        /// <summary>
        /// Only the four fields that affect money trigger a recalculation. SlNo writes from
        /// RenumberItems and description edits are filtered out here.
        /// </summary>
        private void Item_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(QuotationItem.Quantity)
                or nameof(QuotationItem.UnitPrice)
                or nameof(QuotationItem.TaxPercent)
                or nameof(QuotationItem.Discount))
            {
                UpdateTotals();
            }
        }

        /// <summary>
        /// Serial numbers are 1-based and follow the current collection order.
        /// </summary>
        private void RenumberItems()
        {
            for (int index = 0; index < Items.Count; index++)
            {
                Items[index].SlNo = index + 1;
            }
        }

        private void UpdateTotals()
        {
            QuotationTotals totals = QuotationTotals.Calculate(Items);
            SubtotalText.Text = $"₹ {totals.Subtotal:N2}";
            DiscountText.Text = $"₹ {totals.Discount:N2}";
            TaxableText.Text = $"₹ {totals.TaxableAmount:N2}";
            TaxText.Text = $"₹ {totals.Tax:N2}";
            TotalText.Text = $"₹ {totals.GrandTotal:N2}";
        }

        /// <summary>
        /// Pushes a value typed into a cell but not yet committed, first at cell level and then at
        /// row level, into the item. This makes totals and BuildQuotation see what is on screen.
        /// </summary>
        private void CommitDataGridEdits()
        {
            QuotationItemsDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            QuotationItemsDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            UpdateTotals();
        }

        /// <summary>
        /// Blank rows are dropped and the rest are copied into new items numbered from 1, so the
        /// grid's own items are never changed. For example, rows [A, blank, B] become 1 A and 2 B.
        /// Totals are recalculated over the cleaned list. Missing dates fall back to today and
        /// today plus the validity days.
        /// </summary>
        private Quotation BuildQuotation()
        {
            var cleanedItems = Items
                .Where(IsMeaningfulItem)
                .Select((item, index) => new QuotationItem
                {
                    SlNo = index + 1,
                    Description = item.Description.Trim(),
                    Quantity = item.Quantity.Trim(),
                    UnitPrice = item.UnitPrice,
                    TaxPercent = item.TaxPercent,
                    Discount = item.Discount
                })
                .ToList();

            QuotationTotals totals = QuotationTotals.Calculate(cleanedItems);

            return new Quotation
            {
                BusinessName = _businessProfile.BusinessName.Trim(),
                BusinessTagline = _businessProfile.BusinessTagline.Trim(),
                BusinessAddress = _businessProfile.BusinessAddress.Trim(),
                BusinessPhone = _businessProfile.BusinessPhone.Trim(),
                BusinessEmail = _businessProfile.BusinessEmail.Trim(),
                BusinessWebsite = _businessProfile.BusinessWebsite.Trim(),
                BusinessGstin = _businessProfile.BusinessGstin.Trim(),
                CustomerName = CustomerNameTextBox.Text.Trim(),
                CustomerAddress = JoinCustomerAddressLines(),
                CustomerPhone = CustomerMobileTextBox.Text.Trim(),
                CustomerEmail = CustomerEmailTextBox.Text.Trim(),
                QuotationNumber = QuotationNumberTextBox.Text.Trim(),
                QuotationDate = QuotationDatePicker.SelectedDate ?? DateTime.Today,
                ValidUpto = ValidUptoDatePicker.SelectedDate ?? DateTime.Today.AddDays(DefaultValidityDays),
                Reference = _currentReference,
                Items = new ObservableCollection<QuotationItem>(cleanedItems),
                TermsAndConditions = _currentTermsAndConditions.Trim(),
                Notes = _currentNotes,
                Subtotal = totals.Subtotal,
                DiscountAmount = totals.Discount,
                TaxAmount = totals.Tax,
                GrandTotal = totals.GrandTotal
            };
        }

        /// <summary>
        /// Checks run in order, and the first failure warns, focuses the field and stops. A Valid
        /// Upto equal to the quotation date is accepted, and a missing date skips the date check.
        /// </summary>
        private bool ValidateForExport()
        {
            if (string.IsNullOrWhiteSpace(QuotationNumberTextBox.Text))
            {
                ShowValidationWarning("Please enter the Quotation Number before exporting.", "Quotation Number Required", QuotationNumberTextBox);
                QuotationNumberTextBox.SelectAll();
                return false;
            }

            if (string.IsNullOrWhiteSpace(CustomerNameTextBox.Text))
            {
                ShowValidationWarning("Please enter the Customer Name before exporting.", "Customer Required", CustomerNameTextBox);
                return false;
            }

            if (!Items.Any(IsMeaningfulItem))
            {
                ShowValidationWarning("Please add at least one quotation item before exporting.", "Items Required", QuotationItemsDataGrid);
                return false;
            }

            if (QuotationDatePicker.SelectedDate.HasValue
                && ValidUptoDatePicker.SelectedDate.HasValue
                && ValidUptoDatePicker.SelectedDate.Value < QuotationDatePicker.SelectedDate.Value)
            {
                ShowValidationWarning("The Valid Upto date cannot be earlier than the Quotation Date.", "Invalid Validity Date", ValidUptoDatePicker);
                return false;
            }

            return true;
        }

        private static void ShowValidationWarning(string message, string title, IInputElement focusTarget)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            focusTarget.Focus();
        }

        /// <summary>
        /// Order matters: access check, committed edits, validation, building the quotation, then
        /// choosing a template. Cancelling the template chooser aborts. The chosen template is
        /// stored as the preference even if the save dialog is then cancelled.
        /// </summary>
        private async void ExportPdfButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureApplicationAccessReadyAsync()) return;

            CommitDataGridEdits();

            if (!ValidateForExport()) return;

            Quotation quotation = BuildQuotation();

            string? chosenTemplateId = TemplateChooserWindow.Pick(this, _templateId);
            if (chosenTemplateId is null) return;

            _templateId = chosenTemplateId;
            _businessProfileService.SavePreferredTemplateId(chosenTemplateId);

            QuotationPdfTemplate chosenTemplate = QuotationTemplates.Find(chosenTemplateId);

            var saveFileDialog = new SaveFileDialog
            {
                Title = "Export Quotation as PDF - " + chosenTemplate.Name,
                Filter = "PDF Files (*.pdf)|*.pdf",
                FileName = MakeSafeFileName(quotation.QuotationNumber) + ".pdf",
                AddExtension = true,
                DefaultExt = ".pdf"
            };

            if (saveFileDialog.ShowDialog() != true) return;

            string outputPath = saveFileDialog.FileName;
            // The render writes to a uniquely named temporary file. The chosen path is written
            // only by the final move, after the file is known to exist.
            string temporaryPdfPath = Path.Combine(Path.GetTempPath(), $"QuotationGenerator-{Guid.NewGuid():N}.pdf");
            // The button's enabled state and content are captured so RestoreExportButtonState can
            // put them back after the temporary "GENERATING..." state.
            bool previousEnabledState = ExportPdfButton.IsEnabled;
            object? previousContent = ExportPdfButton.Content;

            void RestoreExportButtonState()
            {
                Mouse.OverrideCursor = null;
                ExportPdfButton.IsEnabled = previousEnabledState;
                ExportPdfButton.Content = previousContent;
            }

            try
            {
                ExportPdfButton.IsEnabled = false;
                ExportPdfButton.Content = "GENERATING...";
                Mouse.OverrideCursor = Cursors.Wait;

                var pdfService = new QuotationPdfService(_businessProfileService);
                // The render runs on a pool thread so the UI stays responsive. The quotation was
                // built beforehand, so the worker never reads controls.
                Task renderTask = Task.Run(() => pdfService.GeneratePdf(quotation, temporaryPdfPath, chosenTemplateId));
                // Whichever finishes first wins. A timeout does not stop the render; it only stops
                // this method from waiting for it.
                Task completedTask = await Task.WhenAny(renderTask, Task.Delay(PdfRenderTimeout));
                if (!ReferenceEquals(completedTask, renderTask))
                {
                    // The render cannot be stopped, so its late file is removed once it finishes.
                    _ = renderTask.ContinueWith(_ => TryDeleteFile(temporaryPdfPath), TaskScheduler.Default);
                    throw new TimeoutException(
                        $"PDF generation did not finish within {PdfRenderTimeout.TotalSeconds:0} seconds.");
                }

                // Awaited again so an exception thrown by the render surfaces here and reaches the
                // catch block.
                await renderTask;

                if (!File.Exists(temporaryPdfPath))
                {
                    throw new FileNotFoundException("The PDF renderer finished but did not create an output file.");
                }

                // Replaces any existing file at the chosen path. After a successful move the
                // temporary file no longer exists, so the cleanup in finally has nothing to
                // remove.
                File.Move(temporaryPdfPath, outputPath, overwrite: true);
                // Restored before the modal confirmation so the wait cursor and disabled button do
                // not stay on while the dialog is open.
                RestoreExportButtonState();

                bool openResult = ProfileDialogWindow.ShowConfirmation(
                    this,
                    "PDF Exported",
                    $"PDF generated successfully.\n\nLocation:\n{outputPath}\n\nOpen it now?",
                    ProfileDialogKind.Success,
                    "Yes",
                    "No");

                if (openResult)
                {
                    OpenFile(outputPath);
                }
            }
            catch (Exception ex)
            {
                RestoreExportButtonState();
                MessageBox.Show("Unable to generate the PDF.\n\n" + ex.Message, "PDF Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restoring again is harmless, since it only reapplies the saved values. The temp
                // file is removed when the move did not happen; after a timeout, the continuation
                // above removes it too.
                RestoreExportButtonState();
                TryDeleteFile(temporaryPdfPath);
            }
        }

        /// <summary>
        /// Opens the link through the shell. Setting Handled stops the hyperlink from trying to
        /// navigate itself. A failure is shown as a warning.
        /// </summary>
        private void FeedbackHyperlink_RequestNavigate(object? sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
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
                ProfileDialogWindow.ShowMessage(
                    this,
                    "Feedback / Suggestions",
                    "Unable to open the Contact Us page.\n\n" + ex.Message,
                    ProfileDialogKind.Warning);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Opens the file with the shell's default handler. A failure is reported, but the exported
        /// file remains in place.
        /// </summary>
        private void OpenFile(string filePath)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ProfileDialogWindow.ShowMessage(
                    this,
                    "Unable to Open PDF",
                    "The PDF was generated successfully, but it could not be opened.\n\n" + ex.Message,
                    ProfileDialogKind.Error);
            }
        }

        /// <summary>
        /// A null result from the import service means the PDF was not recognised. The form is
        /// filled under _isInitializing so the date handler does not react to the imported dates.
        /// </summary>
        private async void ImportPdfButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureApplicationAccessReadyAsync()) return;

            var openFileDialog = new OpenFileDialog
            {
                Title = "Import Exported PDF Quotation",
                Filter = "PDF Files (*.pdf)|*.pdf",
                Multiselect = false
            };

            if (openFileDialog.ShowDialog() != true) return;

            try
            {
                var importService = new PdfQuotationImportService();
                Quotation? quotation = importService.Import(openFileDialog.FileName);

                if (quotation is null)
                {
                    ProfileDialogWindow.ShowMessage(
                        this,
                        "PDF Import",
                        "The selected PDF does not contain a quotation generated by this application, or its quotation data could not be read.",
                        ProfileDialogKind.Warning);
                    return;
                }

                _isInitializing = true;
                try
                {
                    PopulateForm(quotation);
                }
                finally
                {
                    _isInitializing = false;
                }

                ProfileDialogWindow.ShowMessage(
                    this,
                    "PDF Imported",
                    "The exported PDF quotation has been imported successfully. You can now edit or correct the quotation before exporting it again.",
                    ProfileDialogKind.Success);
            }
            catch (Exception ex)
            {
                ProfileDialogWindow.ShowMessage(
                    this,
                    "PDF Import Error",
                    "Unable to import the PDF quotation.\n\n" + ex.Message,
                    ProfileDialogKind.Error);
            }
        }

        /// <summary>
        /// Any failure to delete is swallowed, since this only removes temporary files.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath)) File.Delete(filePath);
            }
            catch
            {
                // Ignore temporary file cleanup failures.
            }
        }

        /// <summary>
        /// Each invalid file-name character becomes an underscore, then trailing dots and spaces
        /// are trimmed. For example, "QT/12." becomes "QT_12". If the name is blank, or nothing
        /// remains after trimming, "Quotation" is used.
        /// </summary>
        private static string MakeSafeFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return "Quotation";

            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }

            fileName = fileName.TrimEnd('.', ' ');
            return fileName.Length == 0 ? "Quotation" : fileName;
        }
    }
}
