// Stand-in for the user's hands on the phone: reads commands from stdin and performs them on the app's UI thread.
using System.Reflection;
using Android.Content;
using LannoVio.Stubs.Device;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace LannoVio.Stubs.Phone;

internal static class Commands
{
    public const string Help = """
        commands: screen | tap NAME-OR-TEXT | type NAME-OR-PLACEHOLDER TEXT | submit NAME | pick NAME ITEM | toggle NAME
                  answer BUTTON-OR-TEXT | back | background | resume | open URI | wait SECONDS | quit
        """;

    private static string _shown = "";

    /// <summary>Reads stdin to its end; prints the screen whenever it changes.</summary>
    public static void Run(Func<Android.App.Activity> activity)
    {
        using var watcher = new Timer(_ => Show(force: false), null, 300, 300);
        string? line;
        while ((line = Console.ReadLine()) is not null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine($"> {line}");
            var (verb, rest) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..].Trim()) : (line, "");
            if (verb == "quit") break;
            if (verb == "wait")
            {
                Thread.Sleep(TimeSpan.FromSeconds(double.TryParse(rest, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 1));
                continue;
            }
            OnUiThread(() => Perform(verb, rest, activity()));
            Thread.Sleep(400);
            Show(force: verb == "screen");
        }
        Show(force: false);
        MainLooper.Quit();
    }

    private static void Show(bool force)
    {
        string text = "";
        OnUiThread(() => text = ScreenText.Render());
        lock (Help)
        {
            if (!force && text == _shown) return;
            _shown = text;
            Console.WriteLine(text);
        }
    }

    private static void OnUiThread(Action action) => MainLooper.Context.Send(_ => action(), null);

    internal static void Perform(string verb, string rest, Android.App.Activity activity)
    {
        var dialog = Screen.OpenDialog;
        switch (verb)
        {
            case "screen": break;
            case "answer" when dialog is not null:
                var button = dialog.Buttons.FirstOrDefault(b => string.Equals(b, rest, StringComparison.OrdinalIgnoreCase));
                // A prompt takes the text typed; its buttons accept the text it holds or cancel it.
                if (dialog.Kind != "prompt") Screen.Answer(dialog, button ?? rest);
                else Screen.Answer(dialog, button is null ? rest : button == dialog.Buttons[0] ? dialog.Text ?? "" : null);
                break;
            case "back" when dialog is not null:
                Screen.Answer(dialog, null);
                break;
            case "back":
                var window = (IWindow)Screen.Window!;
                if (!window.BackButtonClicked())
                {
                    // Nothing handled it: a modal page closes, else Android moves the app to the background.
                    if (Screen.Window!.Navigation.ModalStack.Count > 0) _ = Screen.Window.Navigation.PopModalAsync();
                    else DeviceHost.Background(activity);
                }
                break;
            case "background": DeviceHost.Background(activity); break;
            case "resume": DeviceHost.Foreground(activity); break;
            case "open": DeviceHost.NewIntent(activity, new Intent(Intent.ActionView, Android.Net.Uri.Parse(rest))); break;
            case "tap": Tap(Target(rest)); break;
            case "type" or "pick":
                var (name, value) = Split(rest);
                var element = Target(name);
                // The keyboard stops at the view's MaxLength.
                if (verb == "type" && element is InputView input)
                    input.Text = input.MaxLength >= 0 && value.Length > input.MaxLength ? value[..input.MaxLength] : value;
                else if (verb == "type" && element is SearchBar search) search.Text = value;
                else if (verb == "pick") Pick(element, value);
                else Console.WriteLine($"! {name} takes no text");
                break;
            case "submit":
                if (Target(rest) is Entry entry) entry.SendCompleted();
                else if (Target(rest) is SearchBar bar) bar.OnSearchButtonPressed();
                break;
            case "toggle":
                if (Target(rest) is Switch toggle) toggle.IsToggled = !toggle.IsToggled;
                else if (Target(rest) is CheckBox check) check.IsChecked = !check.IsChecked;
                break;
            default: Console.WriteLine(dialog is null ? Help : $"! a {dialog.Kind} is open: answer it or go back"); break;
        }
    }

    private static (string Name, string Value) Split(string rest)
    {
        // The name is the first word, or a quoted phrase.
        if (rest.StartsWith('"') && rest.IndexOf('"', 1) is var end and > 0) return (rest[1..end], rest[(end + 1)..].Trim());
        return rest.IndexOf(' ') is var space and > 0 ? (rest[..space], rest[(space + 1)..].Trim()) : (rest, "");
    }

    private static Element? Target(string name)
    {
        var element = ScreenText.Find(name.Trim('"'));
        if (element is null) Console.WriteLine($"! nothing called \"{name}\" on screen");
        return element;
    }

    private static void Tap(Element? element)
    {
        switch (element)
        {
            case null: return;
            case Button button: button.SendClicked(); return;
            case ImageButton image: image.SendClicked(); return;
            case RadioButton radio: radio.IsChecked = true; return;
            case CheckBox check: check.IsChecked = !check.IsChecked; return;
        }
        // A tap reaches the nearest view with a tap recognizer, or selects the list item it falls on.
        for (var e = element; e is not null; e = e.Parent)
        {
            if (e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
                    .Invoke(tap, [view, null]);
                return;
            }
            if (e.Parent is SelectableItemsView list && list.SelectionMode != SelectionMode.None)
            {
                list.SelectedItem = e.BindingContext;
                return;
            }
        }
        Console.WriteLine("! nothing happens");
    }

    private static void Pick(Element? element, string value)
    {
        switch (element)
        {
            case Picker picker:
                var index = picker.Items.ToList().FindIndex(i => string.Equals(i, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0) Console.WriteLine($"! no \"{value}\" in {ScreenText.Name(picker)}");
                else picker.SelectedIndex = index;
                break;
            case SelectableItemsView list:
                var item = list.ItemsSource?.Cast<object>().FirstOrDefault(i =>
                    ScreenText.Visible(ItemView(list, i), 0).Any(v => string.Equals(ScreenText.Text(v.Element), value, StringComparison.OrdinalIgnoreCase))
                    || string.Equals(i.ToString(), value, StringComparison.OrdinalIgnoreCase));
                if (item is null) Console.WriteLine($"! no \"{value}\" in the list");
                else list.SelectedItem = item;
                break;
            default:
                Console.WriteLine("! that is not a picker or a list");
                break;
        }
    }

    private static Element ItemView(ItemsView list, object item)
        => ScreenText.Visible(list, 0).Select(v => v.Element).FirstOrDefault(e => e.Parent == list && e.BindingContext == item) ?? list;
}
