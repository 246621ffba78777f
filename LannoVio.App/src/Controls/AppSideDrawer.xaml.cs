/*
 * A slide-in side menu control for .NET MAUI. Pages set bindable properties for the visible
 * entries, profile card text, footer parts and the highlighted entry, and any change re-applies
 * all of them to the parts built from XAML. Per-entry commands are only read when an entry is
 * tapped. ToggleAsync opens or closes the drawer, fading the backdrop and sliding the panel in
 * parallel. Tapping the backdrop closes it, and tapping an entry runs that entry's command once
 * the close animation has finished.
 */
using Microsoft.Maui.Controls;

namespace LannoVio.App.Controls;

public partial class AppSideDrawer : ContentView
{
    /// <summary>
    /// CurrentItem defaults to "Home", so the Home entry counts as the current menu entry until a
    /// page sets another value. Like every visual property here, each change runs
    /// OnVisualPropertyChanged.
    /// </summary>
    public static readonly BindableProperty CurrentItemProperty = BindableProperty.Create(nameof(CurrentItem), typeof(string), typeof(AppSideDrawer), defaultValue: "Home", defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// The profile card stays hidden unless a page turns it on. Setting ProfileTitle,
    /// ProfileInitials or ProfileSubtitle alone leaves this flag false.
    /// </summary>
    public static readonly BindableProperty ShowProfileCardProperty = BindableProperty.Create(nameof(ShowProfileCard), typeof(bool), typeof(AppSideDrawer), defaultValue: false, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// The Portal entry is hidden by default. If CurrentItem is "Portal", ApplyVisualState still
    /// tints its background while it is hidden.
    /// </summary>
    public static readonly BindableProperty ShowPortalItemProperty = BindableProperty.Create(nameof(ShowPortalItem), typeof(bool), typeof(AppSideDrawer), defaultValue: false, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// The security footer label is hidden unless a page sets this flag.
    /// </summary>
    public static readonly BindableProperty ShowSecurityFooterProperty = BindableProperty.Create(nameof(ShowSecurityFooter), typeof(bool), typeof(AppSideDrawer), defaultValue: false, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// The footer text is shown by default, unlike the other Show flags, which all start false.
    /// FooterText itself defaults to empty, so with no value set the visible footer has no text.
    /// </summary>
    public static readonly BindableProperty ShowFooterTextProperty = BindableProperty.Create(nameof(ShowFooterText), typeof(bool), typeof(AppSideDrawer), defaultValue: true, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// The footer brand is hidden unless a page sets this flag; it is toggled separately from the
    /// footer text.
    /// </summary>
    public static readonly BindableProperty ShowFooterBrandProperty = BindableProperty.Create(nameof(ShowFooterBrand), typeof(bool), typeof(AppSideDrawer), defaultValue: false, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// The profile strings default to empty rather than null, so a card shown without bindings has
    /// empty text values.
    /// </summary>
    public static readonly BindableProperty ProfileTitleProperty = BindableProperty.Create(nameof(ProfileTitle), typeof(string), typeof(AppSideDrawer), defaultValue: string.Empty, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    public static readonly BindableProperty ProfileInitialsProperty = BindableProperty.Create(nameof(ProfileInitials), typeof(string), typeof(AppSideDrawer), defaultValue: string.Empty, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    public static readonly BindableProperty ProfileSubtitleProperty = BindableProperty.Create(nameof(ProfileSubtitle), typeof(string), typeof(AppSideDrawer), defaultValue: string.Empty, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// FooterLabel.Text is set from this value whether or not ShowFooterText is on, so turning the
    /// flag on later shows whatever text was last set.
    /// </summary>
    public static readonly BindableProperty FooterTextProperty = BindableProperty.Create(nameof(FooterText), typeof(string), typeof(AppSideDrawer), defaultValue: string.Empty, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// The command properties register no propertyChanged callback, so swapping a command never
    /// runs OnVisualPropertyChanged. They use the default binding mode and have no default value,
    /// so each stays null until a page binds it.
    /// </summary>
    public static readonly BindableProperty ProfileCommandProperty = BindableProperty.Create(nameof(ProfileCommand), typeof(System.Windows.Input.ICommand), typeof(AppSideDrawer));
    public static readonly BindableProperty HomeCommandProperty = BindableProperty.Create(nameof(HomeCommand), typeof(System.Windows.Input.ICommand), typeof(AppSideDrawer));
    public static readonly BindableProperty StartCommandProperty = BindableProperty.Create(nameof(StartCommand), typeof(System.Windows.Input.ICommand), typeof(AppSideDrawer));
    public static readonly BindableProperty JoinCommandProperty = BindableProperty.Create(nameof(JoinCommand), typeof(System.Windows.Input.ICommand), typeof(AppSideDrawer));
    public static readonly BindableProperty SettingsCommandProperty = BindableProperty.Create(nameof(SettingsCommand), typeof(System.Windows.Input.ICommand), typeof(AppSideDrawer));
    public static readonly BindableProperty AccountCommandProperty = BindableProperty.Create(nameof(AccountCommand), typeof(System.Windows.Input.ICommand), typeof(AppSideDrawer));
    /// <summary>
    /// A page can bind PortalCommand while ShowPortalItem is false. Item_Tapped selects it only
    /// when a tap arrives with the parameter "Portal".
    /// </summary>
    public static readonly BindableProperty PortalCommandProperty = BindableProperty.Create(nameof(PortalCommand), typeof(System.Windows.Input.ICommand), typeof(AppSideDrawer));
    /// <summary>
    /// Default property values never raise propertyChanged, so ApplyVisualState is called here
    /// after InitializeComponent to push the defaults into the parts. Without this call the parts
    /// would keep their XAML values until some property changed.
    /// </summary>
    public AppSideDrawer()
    {
        InitializeComponent();
        ApplyVisualState();
    }

    /// <summary>
    /// Matched against the six entry names by exact, case-sensitive string equality. A value that
    /// matches none of them, such as "Profile", "home" or null, leaves every entry transparent.
    /// </summary>
    public string CurrentItem { get => (string)GetValue(CurrentItemProperty); set => SetValue(CurrentItemProperty, value); }
    public bool ShowProfileCard { get => (bool)GetValue(ShowProfileCardProperty); set => SetValue(ShowProfileCardProperty, value); }
    public bool ShowPortalItem { get => (bool)GetValue(ShowPortalItemProperty); set => SetValue(ShowPortalItemProperty, value); }
    public bool ShowSecurityFooter { get => (bool)GetValue(ShowSecurityFooterProperty); set => SetValue(ShowSecurityFooterProperty, value); }
    public bool ShowFooterText { get => (bool)GetValue(ShowFooterTextProperty); set => SetValue(ShowFooterTextProperty, value); }
    public bool ShowFooterBrand { get => (bool)GetValue(ShowFooterBrandProperty); set => SetValue(ShowFooterBrandProperty, value); }
    public string ProfileTitle { get => (string)GetValue(ProfileTitleProperty); set => SetValue(ProfileTitleProperty, value); }
    public string ProfileInitials { get => (string)GetValue(ProfileInitialsProperty); set => SetValue(ProfileInitialsProperty, value); }
    public string ProfileSubtitle { get => (string)GetValue(ProfileSubtitleProperty); set => SetValue(ProfileSubtitleProperty, value); }
    public string FooterText { get => (string)GetValue(FooterTextProperty); set => SetValue(FooterTextProperty, value); }
    public System.Windows.Input.ICommand? ProfileCommand { get => (System.Windows.Input.ICommand?)GetValue(ProfileCommandProperty); set => SetValue(ProfileCommandProperty, value); }
    public System.Windows.Input.ICommand? HomeCommand { get => (System.Windows.Input.ICommand?)GetValue(HomeCommandProperty); set => SetValue(HomeCommandProperty, value); }
    public System.Windows.Input.ICommand? StartCommand { get => (System.Windows.Input.ICommand?)GetValue(StartCommandProperty); set => SetValue(StartCommandProperty, value); }
    public System.Windows.Input.ICommand? JoinCommand { get => (System.Windows.Input.ICommand?)GetValue(JoinCommandProperty); set => SetValue(JoinCommandProperty, value); }
    public System.Windows.Input.ICommand? SettingsCommand { get => (System.Windows.Input.ICommand?)GetValue(SettingsCommandProperty); set => SetValue(SettingsCommandProperty, value); }
    public System.Windows.Input.ICommand? AccountCommand { get => (System.Windows.Input.ICommand?)GetValue(AccountCommandProperty); set => SetValue(AccountCommandProperty, value); }
    public System.Windows.Input.ICommand? PortalCommand { get => (System.Windows.Input.ICommand?)GetValue(PortalCommandProperty); set => SetValue(PortalCommandProperty, value); }

    /// <summary>
    /// This one static callback is shared by all visual properties. It ignores the old and new
    /// values and re-applies the whole state, so it does not matter which property changed.
    /// </summary>
    private static void OnVisualPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        => ((AppSideDrawer)bindable).ApplyVisualState();

    /// <summary>
    /// Writes every part from the current property values on each call instead of just the changed
    /// one. The result therefore depends only on the final values, not on the order in which pages
    /// set them. Panel stands in as the check that the named parts exist yet.
    /// </summary>
    private void ApplyVisualState()
    {
        // Property defaults are applied before InitializeComponent has built the parts.
        if (Panel is null) return;
        DrawerProfile.IsVisible = ShowProfileCard;
        ProfileTitleLabel.Text = ProfileTitle;
        ProfileInitialsLabel.Text = ProfileInitials;
        ProfileSubtitleLabel.Text = ProfileSubtitle;
        DrawerPortal.IsVisible = ShowPortalItem;
        SecurityFooterLabel.IsVisible = ShowSecurityFooter;
        FooterBrand.IsVisible = ShowFooterBrand;
        FooterLabel.IsVisible = ShowFooterText;
        FooterLabel.Text = FooterText;
        // Example: with CurrentItem "Settings", only DrawerSettings gets the #EEF0FD background
        // and the other five become transparent. A hidden Portal entry is still included in the
        // loop.
        foreach (var (name, item) in new[] { ("Home", DrawerHome), ("Start", DrawerStart), ("Join", DrawerJoin), ("Settings", DrawerSettings), ("Account", DrawerAccount), ("Portal", DrawerPortal) })
            item.BackgroundColor = name == CurrentItem ? Color.FromArgb("#EEF0FD") : Colors.Transparent;
    }

    /// <summary>Closes the drawer at once, with no animation.</summary>
    public void Reset()
    {
        // Puts the drawer in its closed resting state: hidden, with a transparent backdrop and the
        // panel shifted left by its requested width. CloseAsync leaves it in the same state once
        // its animations end.
        IsVisible = false;
        Backdrop.Opacity = 0;
        Panel.TranslationX = -Panel.WidthRequest;
    }

    /// <summary>
    /// Opens if the control is hidden and closes if it is visible. Opening always starts from
    /// Reset's positions, so the slide begins off to the left even if an earlier close was cut
    /// short. The backdrop fades in over 220 ms and the panel slides in over 280 ms. The task
    /// completes when the longer of the two finishes.
    /// </summary>
    public async Task ToggleAsync()
    {
        if (IsVisible)
        {
            await CloseAsync();
            return;
        }
        // Reset runs before IsVisible becomes true, so the first frame shown already has the panel
        // off to the left and the backdrop transparent.
        Reset();
        IsVisible = true;
        // Both animations are awaited together, so they run at the same time rather than one after
        // the other.
        await Task.WhenAll(
            Backdrop.FadeTo(1, 220, Easing.CubicOut),
            Panel.TranslateTo(0, 0, 280, Easing.CubicOut));
    }

    /// <summary>
    /// Reverses the opening animations with shorter durations: the backdrop fades out over 180 ms
    /// and the panel slides out over 220 ms. IsVisible is cleared only after both finish, so the
    /// panel stays visible while it slides out.
    /// </summary>
    private async Task CloseAsync()
    {
        await Task.WhenAll(
            Backdrop.FadeTo(0, 180, Easing.CubicIn),
            Panel.TranslateTo(-Panel.WidthRequest, 0, 220, Easing.CubicIn));
        IsVisible = false;
    }

    /// <summary>
    /// An async void event handler, as tap events require. It closes the drawer without running any
    /// command.
    /// </summary>
    private async void Backdrop_Tapped(object? sender, TappedEventArgs e) => await CloseAsync();

    /// <summary>Closes the drawer, then runs the command of the entry tapped (none for an entry the page left unset).</summary>
    private async void Item_Tapped(object? sender, TappedEventArgs e)
    {
        // The tap parameter is matched as a string. A missing, non-string or unknown parameter
        // yields null, so the drawer still closes but no command runs.
        var command = e.Parameter switch
        {
            "Profile" => ProfileCommand,
            "Home" => HomeCommand,
            "Start" => StartCommand,
            "Join" => JoinCommand,
            "Settings" => SettingsCommand,
            "Account" => AccountCommand,
            "Portal" => PortalCommand,
            _ => null,
        };
        // The drawer closes first so that the command runs only after the close animation has
        // finished.
        await CloseAsync();
        // The null-conditional call together with the "== true" check skips both an unbound
        // command and one whose CanExecute returns false. Both calls pass null as the parameter.
        if (command?.CanExecute(null) == true)
            command.Execute(null);
    }
}
