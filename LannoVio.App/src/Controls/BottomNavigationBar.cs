using Microsoft.Maui.Graphics;

namespace LannoVio.App.Controls;

/// <summary>
/// The tab bar at the foot of the root pages: one button a tab, the current one highlighted.
/// A tap raises TabSelected with its tab; the page decides where it goes.
/// </summary>
public class BottomNavigationBar : ContentView
{
    public static readonly BindableProperty CurrentTabProperty =
        BindableProperty.Create(nameof(CurrentTab), typeof(BottomNavTab), typeof(BottomNavigationBar), BottomNavTab.Home,
            propertyChanged: (bindable, _, _) => ((BottomNavigationBar)bindable).ApplySelection());

    private readonly Dictionary<BottomNavTab, Button> _buttons = new();

    public event EventHandler<BottomNavTab>? TabSelected;

    public BottomNavTab CurrentTab
    {
        get => (BottomNavTab)GetValue(CurrentTabProperty);
        set => SetValue(CurrentTabProperty, value);
    }

    public BottomNavigationBar()
    {
        var grid = new Grid { BackgroundColor = Colors.White, Padding = new Thickness(8, 6) };
        foreach (var tab in Enum.GetValues<BottomNavTab>())
        {
            // The Login tab opens the account page, and is labelled so.
            var button = new Button
            {
                Text = tab == BottomNavTab.Login ? "Account" : tab.ToString(),
                BackgroundColor = Colors.Transparent,
                FontSize = 12
            };
            button.Clicked += (_, _) => TabSelected?.Invoke(this, tab);
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.Add(button, grid.ColumnDefinitions.Count - 1);
            _buttons[tab] = button;
        }

        Content = grid;
        ApplySelection();
    }

    private void ApplySelection()
    {
        foreach (var (tab, button) in _buttons)
        {
            var isActive = tab == CurrentTab;
            button.TextColor = isActive ? Color.FromArgb("#3B4ECC") : Color.FromArgb("#8B8FA8");
            button.FontFamily = isActive ? "DMSansBold" : "DMSansRegular";
        }
    }
}
