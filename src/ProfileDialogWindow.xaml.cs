/*
 * Shows a modal message or confirmation dialog whose header, icon, subtitle and primary button
 * colours are chosen by a ProfileDialogKind. Callers use the two static helpers, which build the
 * window through the private constructor, fill in the texts, apply the kind and then block on
 * ShowDialog. The confirmation helper reads Confirmed after the dialog has closed. Only the
 * primary button sets Confirmed to true, so any other way of closing the window returns false.
 */
using System.Windows;
using System.Windows.Media;

namespace Quotation_Generator
{
    public partial class ProfileDialogWindow : Window
    {
        public bool Confirmed { get; private set; }

        /// <summary>
        /// InitializeComponent must run first, because the named elements used below are null until
        /// the XAML has been loaded.
        /// </summary>
        private ProfileDialogWindow(Window owner, string title, string message, ProfileDialogKind kind, string primaryText, bool showCancel, string cancelText = "CANCEL")
        {
            InitializeComponent();

            Owner = owner;
            DialogTitleText.Text = title;
            DialogMessageText.Text = message;
            PrimaryButton.Content = primaryText;
            CancelButton.Content = cancelText;
            // Message-only dialogs collapse the cancel button, which leaves the primary button as
            // the single choice.
            CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
            // ApplyKind runs after the texts are set and is the only place that sets the subtitle.
            ApplyKind(kind);
        }

        public static void ShowMessage(Window? owner, string title, string message, ProfileDialogKind kind = ProfileDialogKind.Info)
        {
            // Message dialogs always use an "OK" primary button with no cancel, and the result is
            // ignored.
            var dialog = new ProfileDialogWindow(owner!, title, message, kind, "OK", false);
            dialog.ShowDialog();
        }

        public static bool ShowConfirmation(Window? owner, string title, string message, ProfileDialogKind kind = ProfileDialogKind.Warning, string primaryText = "CONFIRM", string cancelText = "CANCEL")
        {
            var dialog = new ProfileDialogWindow(owner!, title, message, kind, primaryText, true, cancelText);
            dialog.ShowDialog();
            // Confirmed stays at its default of false unless PrimaryButton_Click ran before the
            // window closed.
            return dialog.Confirmed;
        }

        private void ApplyKind(ProfileDialogKind kind)
        {
            // These defaults stay in effect for Info and for any kind that the switch does not
            // name; the angle of 0 gives a horizontal gradient.
            Brush headerBackground = new LinearGradientBrush(Colors.SteelBlue, Colors.DodgerBlue, 0);
            Brush iconBackground = new SolidColorBrush(Color.FromRgb(219, 234, 254));
            Brush iconForeground = new SolidColorBrush(Color.FromRgb(29, 78, 216));
            string icon = "i";
            Color buttonColor = Color.FromRgb(37, 99, 235);

            // Each named case replaces all five visual values and the subtitle, while the default
            // case changes only the subtitle.
            switch (kind)
            {
                case ProfileDialogKind.Success:
                    headerBackground = CreateGradient("#059669", "#14B8A6");
                    iconBackground = new SolidColorBrush(Color.FromRgb(209, 250, 229));
                    iconForeground = new SolidColorBrush(Color.FromRgb(4, 120, 87));
                    icon = "✓";
                    buttonColor = Color.FromRgb(5, 150, 105);
                    DialogSubtitleText.Text = "Operation completed";
                    break;
                case ProfileDialogKind.Warning:
                    headerBackground = CreateGradient("#D97706", "#F59E0B");
                    iconBackground = new SolidColorBrush(Color.FromRgb(254, 243, 199));
                    iconForeground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                    icon = "!";
                    buttonColor = Color.FromRgb(217, 119, 6);
                    DialogSubtitleText.Text = "Please review this action";
                    break;
                case ProfileDialogKind.Danger:
                    headerBackground = CreateGradient("#BE123C", "#EF4444");
                    iconBackground = new SolidColorBrush(Color.FromRgb(255, 228, 230));
                    iconForeground = new SolidColorBrush(Color.FromRgb(190, 24, 93));
                    icon = "⚠";
                    buttonColor = Color.FromRgb(220, 38, 38);
                    DialogSubtitleText.Text = "This action cannot be undone";
                    break;
                case ProfileDialogKind.Error:
                    headerBackground = CreateGradient("#B91C1C", "#E11D48");
                    iconBackground = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                    iconForeground = new SolidColorBrush(Color.FromRgb(185, 28, 28));
                    icon = "×";
                    buttonColor = Color.FromRgb(190, 24, 93);
                    DialogSubtitleText.Text = "Something went wrong";
                    break;
                default:
                    DialogSubtitleText.Text = "Information";
                    break;
            }

            // The chosen values are applied together after the switch, so every kind goes through
            // the same assignments.
            HeaderBorder.Background = headerBackground;
            IconCircle.Background = iconBackground;
            IconText.Foreground = iconForeground;
            IconText.Text = icon;
            PrimaryButton.Background = new SolidColorBrush(buttonColor);
        }

        /// <summary>
        /// Builds a left-to-right gradient with the start colour at offset 0 and the end colour at
        /// offset 1. ColorConverter throws for a string it cannot parse.
        /// </summary>
        private static LinearGradientBrush CreateGradient(string start, string end)
        {
            var stops = new GradientStopCollection();
            stops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(start), 0));
            stops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(end), 1));

            return new LinearGradientBrush(
                stops,
                new System.Windows.Point(0, 0),
                new System.Windows.Point(1, 0));
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirmed is set before DialogResult, because setting DialogResult ends ShowDialog
            // and the helper then reads Confirmed.
            Confirmed = true;
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting this explicitly keeps the result false even if the same instance was
            // confirmed earlier.
            Confirmed = false;
            DialogResult = false;
            Close();
        }
    }
}
