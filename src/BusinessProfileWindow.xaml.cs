/*
 * A WPF window for editing the stored business profile. It fills its fields from the service on
 * construction, lets the user pick logo, signature and stamp images, checks the input, and saves
 * or deletes the profile through the same service. Picked images are kept only as source paths
 * until Save, when SaveAssetSelection copies them through the service; otherwise the previously
 * stored relative paths are kept. After the window closes, the caller reads SavedProfile and
 * ProfileDeleted to learn what happened. Phone input is filtered while typing, on the space key
 * and on paste, and checked again on save.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Quotation_Generator.Models;
using Quotation_Generator.Services;

namespace Quotation_Generator
{
    public partial class BusinessProfileWindow : Window
    {
        /// <summary>
        /// One service instance handles all load, existence, asset-copy, save and delete calls for
        /// this window.
        /// </summary>
        private readonly BusinessProfileService _profileService;
        /// <summary>
        /// Relative paths of the stored logo, signature and stamp as loaded from the profile; they
        /// are replaced on save only when a new image was picked.
        /// </summary>
        private string? _logoPath;
        private string? _signaturePath;
        private string? _stampPath;
        /// <summary>
        /// Full source paths chosen in the file dialog but not yet copied; null means no new choice
        /// for that asset.
        /// </summary>
        private string? _selectedLogoSourcePath;
        private string? _selectedSignatureSourcePath;
        private string? _selectedStampSourcePath;

        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes; the L suffixes keep the arithmetic in long to match
        /// FileInfo.Length.
        /// </summary>
        private const long MaxAssetFileBytes = 10L * 1024L * 1024L;
        /// <summary>
        /// Used when a loaded profile has blank terms and when the user clears the terms box before
        /// saving, so a saved profile never has empty terms.
        /// </summary>
        private const string UniversalDefaultTerms =
            "1. Prices are as stated in this quotation and are subject to applicable taxes and statutory charges.\n" +
            "2. This quotation is valid until the date mentioned above; prices and availability may change after that date.\n" +
            "3. Supply/delivery is subject to product availability and the agreed delivery schedule.\n" +
            "4. Payment is due according to the terms agreed between the customer and the seller.\n" +
            "5. Warranty or guarantee, where applicable, is provided as per the manufacturer, brand or seller policy.\n" +
            "6. Returns, replacements or exchanges are subject to the applicable seller/manufacturer policy and applicable law.\n" +
            "7. Any approved change or cancellation after confirmation may be subject to availability, price differences or costs already incurred.\n" +
            "8. Product specifications, packaging and availability may vary from the description where permitted by the manufacturer or supplier.\n" +
            "9. The final invoice will be based on the actual items supplied and the applicable taxes at the time of billing.\n" +
            "10. Any special terms agreed in writing between the customer and seller will take precedence over these general terms.";

        /// <summary>
        /// Set to the new profile after a successful save, or to an empty profile after a delete;
        /// cancelling leaves it at its default.
        /// </summary>
        public BusinessProfile SavedProfile { get; private set; }

        /// <summary>
        /// Becomes true only after the service's Delete call succeeds.
        /// </summary>
        public bool ProfileDeleted { get; private set; }

        public BusinessProfileWindow(BusinessProfileService profileService)
        {
            // Must run before LoadProfile, which writes to the named controls that
            // InitializeComponent creates.
            InitializeComponent();
            _profileService = profileService;
            LoadProfile();
        }

        private void BusinessProfileWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Keep the editor inside the available screen work area.
            double availableHeight = SystemParameters.WorkArea.Height;
            double availableWidth = SystemParameters.WorkArea.Width;
            // Leaves a 20-pixel margin, but Math.Max never lets the cap fall below the minimum
            // size. For example, a 600-pixel work area with MinHeight 700 gives MaxHeight 700.
            MaxHeight = Math.Max(MinHeight, availableHeight - 20);
            MaxWidth = Math.Max(MinWidth, availableWidth - 20);
            // Shrinks the designed size only when it is larger than the new cap.
            Height = Math.Min(Height, MaxHeight);
            Width = Math.Min(Width, MaxWidth);
        }

        private void LoadProfile()
        {
            // Any failure while loading or filling fields shows an error and leaves the fields as
            // they were at that point.
            try
            {
                var profile = _profileService.Load();
                BusinessNameTextBox.Text = profile.BusinessName;
                BusinessTaglineTextBox.Text = profile.BusinessTagline;
                PopulateAddressLines(profile.BusinessAddress);
                BusinessPhoneTextBox.Text = profile.BusinessPhone;
                BusinessEmailTextBox.Text = profile.BusinessEmail;
                BusinessWebsiteTextBox.Text = profile.BusinessWebsite;
                BusinessGstinTextBox.Text = profile.BusinessGstin;
                QuotationNumberPrefixTextBox.Text = profile.QuotationNumberPrefix;
                WatermarkTextBox.Text = profile.WatermarkText;
                DefaultTermsTextBox.Text = string.IsNullOrWhiteSpace(profile.DefaultTermsAndConditions)
                    ? UniversalDefaultTerms
                    : profile.DefaultTermsAndConditions;
                _logoPath = profile.LogoPath;
                _signaturePath = profile.SignaturePath;
                _stampPath = profile.StampPath;
                UpdateAssetDisplay(_logoPath, LogoFileNameText);
                UpdateAssetDisplay(_signaturePath, SignatureFileNameText);
                UpdateAssetDisplay(_stampPath, StampFileNameText);
                // Delete is enabled only when a stored profile exists.
                DeleteProfileButton.IsEnabled = _profileService.Exists();
            }
            catch (Exception ex)
            {
                ProfileDialogWindow.ShowMessage(this, "Profile Load Error",
                    "Unable to load the Business Profile.\n\n" + ex.Message,
                    ProfileDialogKind.Error);
            }
        }

        private static void UpdateAssetDisplay(string? relativePath, TextBlock target)
        {
            // Shows just the file name, so "assets/logo.png" appears as "logo.png".
            target.Text = string.IsNullOrWhiteSpace(relativePath)
                ? "Not selected"
                : Path.GetFileName(relativePath);
        }

        private string? ChooseImageFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Logo / Signature / Stamp Image",
                Filter = BusinessProfileService.ImageFileDialogFilter,
                Multiselect = false,
                CheckFileExists = true,
                CheckPathExists = true
            };

            // Dialog selection is only source metadata; files are copied when the user clicks Save.
            if (dialog.ShowDialog(this) != true)
            {
                return null;
            }

            // The extension is checked with the service's own rule, separately from the dialog
            // filter.
            if (!BusinessProfileService.IsSupportedImageExtension(
                Path.GetExtension(dialog.FileName)))
            {
                ProfileDialogWindow.ShowMessage(this, "Unsupported Image",
                    "Please select a PNG, JPG, JPEG, BMP or GIF image.",
                    ProfileDialogKind.Warning);
                return null;
            }

            var fileInfo = new FileInfo(dialog.FileName);
            // A file of exactly 10,485,760 bytes is still accepted; only larger files are
            // rejected.
            if (fileInfo.Length > MaxAssetFileBytes)
            {
                ProfileDialogWindow.ShowMessage(this, "Image Too Large",
                    "Please select an image file of 10 MB or smaller.",
                    ProfileDialogKind.Warning);
                return null;
            }

            return dialog.FileName;
        }

        /// <summary>
        /// The ref parameter lets one helper set whichever pending-source field the caller passes.
        /// A cancelled or rejected choice leaves the earlier pending selection and its label
        /// unchanged.
        /// </summary>
        private void SelectAsset(ref string? selectedSourcePath, TextBlock fileNameLabel)
        {
            var selected = ChooseImageFile();
            if (selected is null)
            {
                return;
            }

            selectedSourcePath = selected;
            fileNameLabel.Text = Path.GetFileName(selected);
        }

        private void UploadLogoButton_Click(object sender, RoutedEventArgs e)
        {
            SelectAsset(ref _selectedLogoSourcePath, LogoFileNameText);
        }

        private void UploadSignatureButton_Click(object sender, RoutedEventArgs e)
        {
            SelectAsset(ref _selectedSignatureSourcePath, SignatureFileNameText);
        }

        private void UploadStampButton_Click(object sender, RoutedEventArgs e)
        {
            SelectAsset(ref _selectedStampSourcePath, StampFileNameText);
        }

        /// <summary>
        /// A new pick is copied now through SaveOptionalAsset, and the path it returns becomes the
        /// stored path. With no pick, the existing path is kept and null becomes an empty string.
        /// Images picked and then cancelled are never copied.
        /// </summary>
        private string SaveAssetSelection(string assetKey, string? existingRelativePath, string? selectedSourcePath)
        {
            if (selectedSourcePath is not null)
            {
                return _profileService.SaveOptionalAsset(selectedSourcePath, assetKey);
            }

            return existingRelativePath ?? string.Empty;
        }

        private void PopulateAddressLines(string address)
        {
            var lines = (address ?? string.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n', StringSplitOptions.None)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();
            BusinessAddressLine1TextBox.Text = lines.Length > 0 ? lines[0] : string.Empty;
            BusinessAddressLine2TextBox.Text = string.Join(" ", lines.Skip(1));
        }

        private string JoinAddressLines()
        {
            var firstLine = BusinessAddressLine1TextBox.Text.Trim();
            var secondLine = BusinessAddressLine2TextBox.Text.Trim();
            return string.IsNullOrWhiteSpace(secondLine)
                ? firstLine
                : firstLine + Environment.NewLine + secondLine;
        }

        /// <summary>
        /// char.IsAsciiDigit accepts only 0–9, not other Unicode digits; an empty string passes
        /// because All is true for an empty sequence.
        /// </summary>
        private static bool IsDigitsOnly(string text)
            => text.All(char.IsAsciiDigit);

        private void BusinessPhoneTextBox_PreviewTextInput(object sender,
            TextCompositionEventArgs e)
        {
            // Reject non-digit characters at input time.
            e.Handled = !IsDigitsOnly(e.Text);
        }

        private void BusinessPhoneTextBox_PreviewKeyDown(object sender,
            KeyEventArgs e)
        {
            // The space key does not reach PreviewTextInput, so block it here.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void BusinessPhoneTextBox_Pasting(object sender,
            DataObjectPastingEventArgs e)
        {
            // The paste is cancelled when the clipboard has no Unicode text or when the text, with
            // surrounding whitespace ignored, contains any non-digit.
            if (e.DataObject.GetData(DataFormats.UnicodeText)
                is not string pasted || !IsDigitsOnly(pasted.Trim()))
            {
                e.CancelCommand();
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(BusinessNameTextBox.Text)
                || string.IsNullOrWhiteSpace(BusinessAddressLine1TextBox.Text))
            {
                ProfileDialogWindow.ShowMessage(this, "Required Business Details",
                    "Business Name and Address Line 1 are required before the Business Profile can be saved.",
                    ProfileDialogKind.Warning);
                if (string.IsNullOrWhiteSpace(BusinessNameTextBox.Text))
                {
                    BusinessNameTextBox.Focus();
                }
                else
                {
                    BusinessAddressLine1TextBox.Focus();
                }
                return;
            }

            var phone = BusinessPhoneTextBox.Text.Trim();
            // Checked again because text set in code, such as a phone number loaded from the
            // profile, bypasses the input filters. An empty phone number is allowed.
            if (phone.Length > 0 && !IsDigitsOnly(phone))
            {
                ProfileDialogWindow.ShowMessage(this, "Invalid Phone Number",
                    "The phone number may contain digits only (no spaces, '+' or other characters).",
                    ProfileDialogKind.Warning);
                BusinessPhoneTextBox.Focus();
                BusinessPhoneTextBox.SelectAll();
                return;
            }

            try
            {
                // Images are copied before the profile is built. If a copy throws, the catch shows
                // the error and the window stays open for another try.
                _logoPath = SaveAssetSelection("logo", _logoPath, _selectedLogoSourcePath);
                _signaturePath = SaveAssetSelection("signature", _signaturePath, _selectedSignatureSourcePath);
                _stampPath = SaveAssetSelection("stamp", _stampPath, _selectedStampSourcePath);

                var profile = new BusinessProfile
                {
                    BusinessName = BusinessNameTextBox.Text.Trim(),
                    BusinessTagline = BusinessTaglineTextBox.Text.Trim(),
                    BusinessAddress = JoinAddressLines(),
                    BusinessPhone = phone,
                    BusinessEmail = BusinessEmailTextBox.Text.Trim(),
                    BusinessWebsite = BusinessWebsiteTextBox.Text.Trim(),
                    BusinessGstin = BusinessGstinTextBox.Text.Trim(),
                    QuotationNumberPrefix = QuotationNumberPrefixTextBox.Text.Trim(),
                    WatermarkText = WatermarkTextBox.Text.Trim(),
                    DefaultTermsAndConditions = string.IsNullOrWhiteSpace(DefaultTermsTextBox.Text)
                        ? UniversalDefaultTerms
                        : DefaultTermsTextBox.Text.Trim(),
                    LogoPath = _logoPath,
                    SignaturePath = _signaturePath,
                    StampPath = _stampPath
                };

                // SavedProfile is set only after Save returns, so a failed save leaves it
                // unchanged.
                _profileService.Save(profile);
                SavedProfile = profile;
                ProfileDialogWindow.ShowMessage(this, "Profile Saved",
                    "Business Profile saved successfully.\n\nLogo, signature and stamp are optional and have been stored with the profile when selected.",
                    ProfileDialogKind.Success);
                // Closes only after the success message is dismissed.
                Close();
            }
            catch (Exception ex)
            {
                ProfileDialogWindow.ShowMessage(this, "Profile Save Error",
                    "Unable to save the Business Profile.\n\n" + ex.Message,
                    ProfileDialogKind.Error);
            }
        }

        private void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // Existence is checked again at click time, because the button state was set only
            // once, when the window loaded.
            if (!_profileService.Exists())
            {
                ProfileDialogWindow.ShowMessage(this, "No Profile to Delete",
                    "There is no saved Business Profile to delete.",
                    ProfileDialogKind.Info);
                return;
            }

            var confirmed = ProfileDialogWindow.ShowConfirmation(this, "Delete Business Profile",
                "This will permanently delete the saved Business Profile and its optional logo, signature and stamp files from this application.\n\nThe quotation dashboard will remain locked until a new Business Profile is saved.",
                ProfileDialogKind.Danger,
                "DELETE PROFILE",
                "CANCEL");
            if (!confirmed)
            {
                return;
            }

            try
            {
                // The service delete runs first. Fields and state are cleared only if it succeeds;
                // on failure the error is shown and everything stays as it was.
                _profileService.Delete();
                // An empty profile, not null, tells the caller the profile was cleared.
                SavedProfile = new BusinessProfile();
                ProfileDeleted = true;
                BusinessNameTextBox.Clear();
                BusinessTaglineTextBox.Clear();
                BusinessAddressLine1TextBox.Clear();
                BusinessAddressLine2TextBox.Clear();
                BusinessPhoneTextBox.Clear();
                BusinessEmailTextBox.Clear();
                BusinessWebsiteTextBox.Clear();
                BusinessGstinTextBox.Clear();
                QuotationNumberPrefixTextBox.Clear();
                WatermarkTextBox.Clear();
                DefaultTermsTextBox.Clear();
                _logoPath = null;
                _signaturePath = null;
                _stampPath = null;
                // Pending picks are cleared too, so a later save cannot copy an image chosen
                // before the delete.
                _selectedLogoSourcePath = null;
                _selectedSignatureSourcePath = null;
                _selectedStampSourcePath = null;
                LogoFileNameText.Text = "Not selected";
                SignatureFileNameText.Text = "Not selected";
                StampFileNameText.Text = "Not selected";
                DeleteProfileButton.IsEnabled = false;

                ProfileDialogWindow.ShowMessage(this, "Profile Deleted",
                    "The saved Business Profile has been deleted successfully.",
                    ProfileDialogKind.Success);
                Close();
            }
            catch (Exception ex)
            {
                ProfileDialogWindow.ShowMessage(this, "Profile Delete Error",
                    "Unable to delete the Business Profile.\n\n" + ex.Message,
                    ProfileDialogKind.Error);
            }
        }

        /// <summary>
        /// Closing here changes neither SavedProfile nor ProfileDeleted, so the caller sees no
        /// change.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
