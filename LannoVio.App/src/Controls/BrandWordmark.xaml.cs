/*
 * Defines a reusable view that displays a brand wordmark, exposing its sizes, spacing, colours and
 * an optional subtitle as bindable properties so page markup can set, style or bind each one.
 * Every property has a default, so an instance with nothing set still has concrete values. The
 * constructor loads the control's own markup through InitializeComponent.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LannoVio.App.Controls;

/// <summary>
/// Brand mark: "LannoVio" in DMSans ExtraBold + indigo ".Ai", with an optional subtitle line below.
/// </summary>
public partial class BrandWordmark : ContentView
{
    /// <summary>
    /// Each registration gives the property name, value type, owner type and default value; the
    /// defaults here (22, 22, 18, 2, -0.8, 12, 2) apply until a page sets or binds a value.
    /// </summary>
    public static readonly BindableProperty IconSizeProperty =
        BindableProperty.Create(nameof(IconSize), typeof(double), typeof(BrandWordmark), 22d);

    public static readonly BindableProperty FontSizeProperty =
        BindableProperty.Create(nameof(FontSize), typeof(double), typeof(BrandWordmark), 22d);

    /// <summary>
    /// The default of 18 sits below the 22 used for FontSize, so the two text sizes differ unless a
    /// page changes them.
    /// </summary>
    public static readonly BindableProperty AiFontSizeProperty =
        BindableProperty.Create(nameof(AiFontSize), typeof(double), typeof(BrandWordmark), 18d);

    public static readonly BindableProperty IconGapProperty =
        BindableProperty.Create(nameof(IconGap), typeof(double), typeof(BrandWordmark), 2d);

    /// <summary>
    /// A negative default pulls characters closer together than normal spacing.
    /// </summary>
    public static readonly BindableProperty CharacterSpacingProperty =
        BindableProperty.Create(nameof(CharacterSpacing), typeof(double), typeof(BrandWordmark), -0.8d);

    /// <summary>
    /// Colour defaults are parsed from hex strings once, when the static field is initialised, and
    /// that parsed value is the default for every instance.
    /// </summary>
    public static readonly BindableProperty TextColorProperty =
        BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(BrandWordmark), Color.FromArgb("#1A1D2E"));

    /// <summary>
    /// The subtitle is off by default, and its text defaults to an empty string rather than null.
    /// </summary>
    public static readonly BindableProperty ShowSubtitleProperty =
        BindableProperty.Create(nameof(ShowSubtitle), typeof(bool), typeof(BrandWordmark), false);

    public static readonly BindableProperty SubtitleProperty =
        BindableProperty.Create(nameof(Subtitle), typeof(string), typeof(BrandWordmark), string.Empty);

    public static readonly BindableProperty SubtitleFontSizeProperty =
        BindableProperty.Create(nameof(SubtitleFontSize), typeof(double), typeof(BrandWordmark), 12d);

    public static readonly BindableProperty SubtitleColorProperty =
        BindableProperty.Create(nameof(SubtitleColor), typeof(Color), typeof(BrandWordmark), Color.FromArgb("#70789B"));

    public static readonly BindableProperty SubtitleSpacingProperty =
        BindableProperty.Create(nameof(SubtitleSpacing), typeof(double), typeof(BrandWordmark), 2d);

    /// <summary>
    /// Each wrapper reads and writes through GetValue and SetValue, so a value assigned in code and
    /// one arriving from a binding share the same store; the cast in each getter matches the type
    /// registered for that property.
    /// </summary>
    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }
    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }
    public double AiFontSize
    {
        get => (double)GetValue(AiFontSizeProperty);
        set => SetValue(AiFontSizeProperty, value);
    }
    public double IconGap
    {
        get => (double)GetValue(IconGapProperty);
        set => SetValue(IconGapProperty, value);
    }
    public double CharacterSpacing
    {
        get => (double)GetValue(CharacterSpacingProperty);
        set => SetValue(CharacterSpacingProperty, value);
    }
    public Color TextColor
    {
        get => (Color)GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }
    public bool ShowSubtitle
    {
        get => (bool)GetValue(ShowSubtitleProperty);
        set => SetValue(ShowSubtitleProperty, value);
    }
    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }
    public double SubtitleFontSize
    {
        get => (double)GetValue(SubtitleFontSizeProperty);
        set => SetValue(SubtitleFontSizeProperty, value);
    }
    public Color SubtitleColor
    {
        get => (Color)GetValue(SubtitleColorProperty);
        set => SetValue(SubtitleColorProperty, value);
    }
    public double SubtitleSpacing
    {
        get => (double)GetValue(SubtitleSpacingProperty);
        set => SetValue(SubtitleSpacingProperty, value);
    }

    /// <summary>
    /// InitializeComponent must run first, because it builds the child elements declared in markup.
    /// </summary>
    public BrandWordmark()
    {
        InitializeComponent();
    }
}
