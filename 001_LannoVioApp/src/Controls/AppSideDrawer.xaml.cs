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
    public static readonly BindableProperty ShowPortalItemProperty = BindableProperty.Create(nameof(ShowPortalItem), typeof(bool), typeof(AppSideDrawer), defaultValue: false, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    public static readonly BindableProperty ShowSecurityFooterProperty = BindableProperty.Create(nameof(ShowSecurityFooter), typeof(bool), typeof(AppSideDrawer), defaultValue: false, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// The footer text is shown by default, unlike the other Show flags, which all start false.
    /// FooterText itself defaults to empty, so with no value set the visible footer has no text.
    /// </summary>
    public static readonly BindableProperty ShowFooterTextProperty = BindableProperty.Create(nameof(ShowFooterText), typeof(bool), typeof(AppSideDrawer), defaultValue: true, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    public static readonly BindableProperty ShowFooterBrandProperty = BindableProperty.Create(nameof(ShowFooterBrand), typeof(bool), typeof(AppSideDrawer), defaultValue: false, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    /// <summary>
    /// The profile strings default to empty rather than null, so a card shown without bindings has
    /// empty text values.
    /// </summary>
    public static readonly BindableProperty ProfileTitleProperty = BindableProperty.Create(nameof(ProfileTitle), typeof(string), typeof(AppSideDrawer), defaultValue: string.Empty, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    public static readonly BindableProperty ProfileInitialsProperty = BindableProperty.Create(nameof(ProfileInitials), typeof(string), typeof(AppSideDrawer), defaultValue: string.Empty, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
    public static readonly BindableProperty ProfileSubtitleProperty = BindableProperty.Create(nameof(ProfileSubtitle), typeof(string), typeof(AppSideDrawer), defaultValue: string.Empty, defaultBindingMode: BindingMode.OneWay, propertyChanged: OnVisualPropertyChanged);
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
    public static readonly BindableProperty PortalCommandProperty = BindableProperty.Create(nameof(PortalCommand), typeof(System.Windows.Input.ICommand), typeof(AppSideDrawer));
}
