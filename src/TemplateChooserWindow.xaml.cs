/*
 * Shows a modal dialog that lists every template in QuotationTemplates.All as a card with a
 * miniature page sketch. It preselects the caller's current template. Pick builds the window and
 * runs ShowDialog. The Continue button and double-clicking an item both call Confirm, which stores
 * the selected item's Tag id and sets DialogResult to true. Pick returns that id only in that
 * case, and returns null for Cancel or closing the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Quotation_Generator.Services.Templates;

namespace Quotation_Generator;

public partial class TemplateChooserWindow : Window
{
    // Outer width of one template card: [sketch 68] + gap 12 + [text column].
    private const double CardWidth = 322;

    /// <summary>
    /// Set only by Confirm, and read by Pick after the dialog closes.
    /// </summary>
    public string SelectedTemplateId { get; private set; }

    /// <summary>
    /// Private so the window is only used through Pick.
    /// </summary>
    private TemplateChooserWindow(Window owner, string currentTemplateId)
    {
        InitializeComponent();
        Owner = owner;

        var current = QuotationTemplates.Find(currentTemplateId);

        foreach (var template in QuotationTemplates.All)
        {
            var item = new ListBoxItem
            {
                Content = BuildCard(template),
                Tag = template.Id,
                ToolTip = template.Description,   // full description on hover
            };
            TemplateList.Items.Add(item);

            // Preselecting means the Continue button is enabled as soon as the dialog opens.
            if (template == current)
                TemplateList.SelectedItem = item;
        }

        // Subscribed after the loop, so the preselection does not raise it. The direct call below
        // sets the initial text and button state instead.
        TemplateList.SelectionChanged += delegate { UpdateSelectionText(); };
        UpdateSelectionText();

        // Deferred to Loaded so that the item has been laid out before it is scrolled into view
        // and given focus.
        Loaded += delegate
        {
            if (TemplateList.SelectedItem is ListBoxItem selected)
            {
                selected.BringIntoView();
                selected.Focus();
            }
        };
    }

    /// <summary>
    /// Shows the modal chooser. Returns the chosen template id, or null when
    /// cancelled.
    /// </summary>
    public static string Pick(Window owner, string currentTemplateId)
    {
        var window = new TemplateChooserWindow(owner, currentTemplateId);
        // ShowDialog returns a nullable bool, so anything other than true, including closing from
        // the title bar, yields null.
        return window.ShowDialog() == true ? window.SelectedTemplateId : null;
    }

    private static UIElement BuildCard(QuotationPdfTemplate template)
    {
        // Total width 322 leaves 242 for the text column after the 68 sketch column and the 12
        // margin.
        var card = new Grid { Width = CardWidth, Height = 86 };
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Sketch: the template drawn as a tiny page — white background plus
        // one block per zone.
        var sketch = new Border
        {
            Width = 60,
            Height = 85,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
            Child = BuildSketch(template),
        };
        Grid.SetColumn(sketch, 0);
        card.Children.Add(sketch);

        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = template.Name,
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x0f, 0x17, 0x2a)),
        });
        text.Children.Add(new TextBlock
        {
            Text = template.Description,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69)),
        });
        Grid.SetColumn(text, 1);
        card.Children.Add(text);

        return card;
    }

    /// <summary>
    /// Draws a miniature page: a white sheet with one rectangle per zone.
    /// </summary>
    private static UIElement BuildSketch(QuotationPdfTemplate template)
    {
        // Block coordinates are given in this 100 by 141 space, a 1:1.41 page ratio, and never in
        // screen pixels.
        const double sheetWidth = 100;
        const double sheetHeight = 141;

        var page = new Canvas { Width = sheetWidth, Height = sheetHeight, Background = Brushes.White };

        foreach (var block in template.Sketch)
        {
            var rect = new Rectangle
            {
                Width = block.Width,
                Height = block.Height,
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(block.Color)),
            };
            Canvas.SetLeft(rect, block.X);
            Canvas.SetTop(rect, block.Y);
            page.Children.Add(rect);
        }

        // Stretch.Fill scales the sheet into the 60 by 85 border, so a block at X = 50 is drawn at
        // about 30 and Y scales by roughly 0.603.
        return new Viewbox { Stretch = Stretch.Fill, Child = page };
    }

    /// <summary>
    /// Null when nothing is selected or the Tag is not a string, and Confirm then does nothing.
    /// </summary>
    private string CurrentSelectionId => (TemplateList.SelectedItem as ListBoxItem)?.Tag as string;

    private void UpdateSelectionText()
    {
        var current = QuotationTemplates.Find(CurrentSelectionId);
        SelectedNameText.Text = TemplateList.SelectedItem == null ? "Select a template" : $"Selected: {current.Name}";
        ContinueButton.IsEnabled = TemplateList.SelectedItem != null;
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held, so it is called only in that
        // state.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void TemplateList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-click only confirms when it lands on an item, not the whitespace.
        if (e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(TemplateList, source) is ListBoxItem)
        {
            Confirm();
        }
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e) => Confirm();

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Setting DialogResult to true is what makes ShowDialog in Pick return true, and the id must
    /// be stored before that.
    /// </summary>
    private void Confirm()
    {
        var id = CurrentSelectionId;
        if (id == null)
            return;

        SelectedTemplateId = id;
        DialogResult = true;
        Close();
    }
}
