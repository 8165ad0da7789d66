/*
 * Defines the application's startup and the control templates it builds in code rather than in
 * XAML. Initialize loads App.axaml first and then adds styles that attach code-built templates to
 * ComboBox, RadioButton and Button elements carrying particular style classes; some of those
 * templates look up brushes from the loaded resources. The public static templates are exposed for
 * other code to assign, and each FuncControlTemplate builds a fresh element tree every time a
 * control applies it. Named parts are registered in the template's name scope so that styles and
 * the templated control can find them by name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

using DiskCleaner.ViewModels;
using DiskCleaner.Views;

namespace DiskCleaner;

public partial class App : Application
{
    /// <summary>
    /// Stacks three borders in one Grid cell: the track takes the control's Background, while the
    /// indicator and the hidden scroll block take its Foreground.
    /// </summary>
    public static FuncControlTemplate ProgressBarTemplate { get; } = new FuncControlTemplate((parent, scope) =>
    {
        Grid root = new Grid();

        Border track = new Border
        {
            Name = "PART_Track",
            CornerRadius = new CornerRadius(6),
            BorderBrush = new ImmutableSolidColorBrush(0xFFB9D1F0),
            BorderThickness = new Thickness(1)
        };
        root.Children.Add(track);
        scope.Register("PART_Track", track);
        track.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);

        // Left alignment with a starting Width of 0 means any width set later grows the bar from
        // the left edge instead of centring it.
        Border indicator = new Border
        {
            Name = "PART_Indicator",
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0
        };
        root.Children.Add(indicator);
        scope.Register("PART_Indicator", indicator);
        indicator.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty), BindingPriority.Template);

        // Starts hidden with a width of 1. Its TranslateTransform lets it be shifted sideways
        // without triggering a new layout pass.
        Border scrollBlock = new Border
        {
            Name = "PART_ScrollBlock",
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = false,
            Opacity = 1,
            Width = 1,
            RenderTransform = new TranslateTransform()
        };
        root.Children.Add(scrollBlock);
        scope.Register("PART_ScrollBlock", scrollBlock);
        scrollBlock.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty), BindingPriority.Template);

        return root;
    });

    /// <summary>
    /// The brush key is resolved each time the template is built, not when these properties are
    /// first read, so App.axaml only needs to be loaded before a thumb is created.
    /// </summary>
    public static FuncControlTemplate ScrollThumbTemplate { get; } = CreateThumbTemplate("Brush.ScrollThumb");

    public static FuncControlTemplate ScrollThumbHoverTemplate { get; } = CreateThumbTemplate("Brush.ScrollThumbHover");

    public static FuncControlTemplate ScrollThumbActiveTemplate { get; } = CreateThumbTemplate("Brush.Primary");

    public static FuncControlTemplate ItemContainerTemplate { get; } = new FuncControlTemplate((parent, scope) =>
    {
        // A transparent brush rather than no background keeps the whole padded area hit-testable.
        // The name "Bd" lets styles reach this border inside the template.
        Border bd = new Border
        {
            Name = "Bd",
            Background = TransparentWhite,
            CornerRadius = new CornerRadius(6)
        };
        scope.Register("Bd", bd);
        bd.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);

        ContentPresenter presenter = new ContentPresenter();
        bd.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
        presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty), BindingPriority.Template);

        return bd;
    });

    public override void Initialize()
    {
        // Loading must come first: CreateComboBoxTemplate calls FindResource against the resources
        // this call loads.
        AvaloniaXamlLoader.Load(this);

        // The code-built templates look up brushes from App.axaml, so they are applied only after
        // it has loaded.
        Styles.Add(TemplateStyle(x => x.OfType<ComboBox>().Class("MacCombo"), CreateComboBoxTemplate()));
        Styles.Add(TemplateStyle(x => x.OfType<RadioButton>().Class("NavItem"), CreateItemTemplate()));
        // Each iteration of a C# foreach gets its own `cls`, so each selector lambda keeps its own
        // class name. Each class also receives its own template instance.
        foreach (string cls in new[] { "PrimaryButton", "GhostButton", "DangerButton" })
            Styles.Add(TemplateStyle(x => x.OfType<Button>().Class(cls), CreateCenteredContentTemplate()));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The main window is created only under a classic desktop lifetime; other lifetimes get no
        // window from this method.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Wraps a selector and a template in a Style with a single Template setter. The selector
    /// function receives the preceding selector, which may be null, and extends it.
    /// </summary>
    private static Style TemplateStyle(Func<Selector?, Selector> selector, IControlTemplate template) =>
        new(selector) { Setters = { new Setter(TemplatedControl.TemplateProperty, template) } };

    private static FuncControlTemplate CreateThumbTemplate(string brushKey)
    {
        // `Current` can be null, and the lookup can miss. In either case the `as` cast leaves
        // Background null, and the thumb then draws no fill.
        return new FuncControlTemplate((parent, scope) => new Border
        {
            Background = Current?.FindResource(brushKey) as IBrush,
            CornerRadius = new CornerRadius(1.5),
            Margin = new Thickness(0.5)
        });
    }

    private static readonly IBrush TransparentWhite = new ImmutableSolidColorBrush(0x00FFFFFFu);

    /// <summary>Border "Bd" holding content centred in both directions.</summary>
    private static IControlTemplate CreateCenteredContentTemplate() =>
        new FuncControlTemplate((_, scope) =>
        {
            // Unlike the item template, this border takes its Background from the button, so the
            // button classes can colour it.
            var border = new Border { Name = "Bd" };
            scope.Register("Bd", border);
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);

            var presenter = new ContentPresenter();
            border.Child = presenter;
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty), BindingPriority.Template);
            presenter.HorizontalAlignment = HorizontalAlignment.Center;
            presenter.VerticalAlignment = VerticalAlignment.Center;
            return border;
        });

    /// <summary>Rounded, left-aligned item with a transparent background.</summary>
    private static IControlTemplate CreateItemTemplate() =>
        new FuncControlTemplate((_, scope) =>
        {
            // The margin insets the rounded highlight from the list edges, and padding on the
            // presenter indents the content. Background stays transparent until styles targeting
            // "Bd" change it.
            var border = new Border
            {
                Name = "Bd",
                Background = TransparentWhite,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(10, 2, 10, 2),
            };
            scope.Register("Bd", border);

            var presenter = new ContentPresenter();
            border.Child = presenter;
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty), BindingPriority.Template);
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty), BindingPriority.Template);
            presenter.VerticalAlignment = VerticalAlignment.Center;
            presenter.HorizontalAlignment = HorizontalAlignment.Left;
            presenter.Padding = new Thickness(12, 0, 0, 0);
            return border;
        });

    /// <summary>Rounded drop-down selector with an arrow and a shadowed popup list.</summary>
    private IControlTemplate CreateComboBoxTemplate() =>
        new FuncControlTemplate((_, scope) =>
        {
            var root = new Grid();

            // This ToggleButton fills the whole control and acts as its click target. Its own
            // template is only a transparent panel, so it draws nothing.
            var toggle = new ToggleButton
            {
                Name = "toggle",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            root.Children.Add(toggle);
            scope.Register("toggle", toggle);
            // A two-way binding keeps the toggle and IsDropDownOpen in step in both directions.
            // ClickMode.Press opens the list on mouse down, and Focusable false leaves keyboard
            // focus on the ComboBox.
            toggle.Bind(ToggleButton.IsCheckedProperty, new TemplateBinding(ComboBox.IsDropDownOpenProperty) { Mode = BindingMode.TwoWay }, BindingPriority.Template);
            toggle.Focusable = false;
            toggle.ClickMode = ClickMode.Press;
            toggle.Template = new FuncControlTemplate((_, _) => new Panel { Background = TransparentWhite });

            // Added after the toggle, so it draws on top of it. IsHitTestVisible false lets clicks
            // pass through to the toggle underneath.
            var border = new Border { Name = "Bd" };
            root.Children.Add(border);
            scope.Register("Bd", border);
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty), BindingPriority.Template);
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty), BindingPriority.Template);
            border.BorderThickness = new Thickness(1);
            border.CornerRadius = new CornerRadius(8);
            border.IsHitTestVisible = false;

            // The star column gives the selected item the remaining width, and the Auto column
            // sizes to the 16-pixel arrow.
            var content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            border.Child = content;

            var presenter = new ContentPresenter();
            content.Children.Add(presenter);
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ComboBox.SelectionBoxItemProperty), BindingPriority.Template);
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ComboBox.SelectionBoxItemTemplateProperty), BindingPriority.Template);
            // The control's Padding is applied as the presenter's Margin, because a
            // ContentPresenter inside a Border has no padding of its own here.
            presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty), BindingPriority.Template);
            presenter.VerticalAlignment = VerticalAlignment.Center;
            presenter.HorizontalAlignment = HorizontalAlignment.Left;
            presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty), BindingPriority.Template);

            // Stretch.None draws the two line segments at their own coordinates inside the fixed
            // 16 by 16 box instead of scaling them. The right margin keeps the arrow off the
            // rounded edge.
            var arrow = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M 0 1.5 L 4 6.5 L 8 1.5"),
                Stroke = this.FindResource("Brush.TextSecondary") as IBrush,
                StrokeThickness = 1.5,
                Stretch = Stretch.None,
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 10, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            Grid.SetColumn(arrow, 1);
            content.Children.Add(arrow);

            var popup = new Popup { Name = "PART_Popup" };
            root.Children.Add(popup);
            scope.Register("PART_Popup", popup);
            popup.Placement = PlacementMode.Bottom;
            // The popup and the toggle are both bound two-way to IsDropDownOpen. When the popup
            // closes by itself, the shared property also unchecks the toggle.
            popup.Bind(Popup.IsOpenProperty, new TemplateBinding(ComboBox.IsDropDownOpenProperty) { Mode = BindingMode.TwoWay }, BindingPriority.Template);
            // Binding to the templated parent's Bounds.Width makes the drop-down list exactly as
            // wide as the closed box.
            popup.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent),
            });

            // The top margin leaves a 4-pixel gap between the box and the list.
            var popupBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFFFFFFFu),
                BorderBrush = this.FindResource("Brush.CardBorder") as IBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 4, 0, 0),
                Padding = new Thickness(4),
                BoxShadow = BoxShadows.Parse("0 2 10 0 #141E4FD6"),
            };
            popup.Child = popupBorder;

            // The list grows up to 280 pixels tall, and any longer content scrolls inside this
            // viewer.
            var scrollViewer = new ScrollViewer { MaxHeight = 280 };
            popupBorder.Child = scrollViewer;

            // Registered under this name so the ComboBox can place its item containers here.
            var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
            scrollViewer.Content = itemsPresenter;
            scope.Register("PART_ItemsPresenter", itemsPresenter);

            return root;
        });
}
