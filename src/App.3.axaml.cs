using System.Text.Json;
using System.Text.Json.Serialization;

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
using Avalonia.Threading;

namespace DiskCleaner;

public partial class App : Application
{
    /// <summary>
    /// Child order sets the z-order: the track is at the bottom, the fill above it, and the
    /// indeterminate block on top.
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
        // The ProgressBar looks up its template parts by these PART_ names, so renaming one breaks
        // the fill or the animation.
        scope.Register("PART_Track", track);
        track.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

        Border indicator = new Border
        {
            Name = "PART_Indicator",
            CornerRadius = new CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0
        };
        root.Children.Add(indicator);
        scope.Register("PART_Indicator", indicator);
        indicator.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));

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
        scrollBlock.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));

        return root;
    });

    public static FuncControlTemplate ScrollThumbTemplate { get; } = CreateThumbTemplate("Brush.ScrollThumb");

    public static FuncControlTemplate ScrollThumbHoverTemplate { get; } = CreateThumbTemplate("Brush.ScrollThumbHover");

    public static FuncControlTemplate ScrollThumbActiveTemplate { get; } = CreateThumbTemplate("Brush.Primary");

    public static FuncControlTemplate ItemContainerTemplate { get; } = new FuncControlTemplate((parent, scope) =>
    {
        Border bd = new Border
        {
            Name = "Bd",
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            CornerRadius = new CornerRadius(6)
        };
        scope.Register("Bd", bd);
        bd.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

        ContentPresenter presenter = new ContentPresenter();
        bd.Child = presenter;
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));

        return bd;
    });

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static FuncControlTemplate CreateThumbTemplate(string brushKey)
    {
        // The brush is looked up each time the template is applied, not kept live. With no current
        // Application or no matching resource, the background is null.
        return new FuncControlTemplate((parent, scope) => new Border
        {
            Background = Current?.FindResource(brushKey) as IBrush,
            CornerRadius = new CornerRadius(1.5),
            Margin = new Thickness(0.5)
        });
    }
}
