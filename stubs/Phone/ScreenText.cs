// Stand-in for the phone's display: renders the top page of the app's window as text, and finds what the user points at.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using LannoVio.Stubs.Device;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace LannoVio.Stubs.Phone;

internal static class ScreenText
{
    // Views made from item templates, kept per item so that what was shown is what is tapped.
    private static readonly ConditionalWeakTable<ItemsView, ConditionalWeakTable<object, View>> ItemViews = new();

    public static Page? TopPage()
    {
        var window = Screen.Window;
        var page = window?.Navigation.ModalStack.LastOrDefault() ?? window?.Page;
        while (page is IPageContainer<Page> { CurrentPage: { } inner }) page = inner;
        return page;
    }

    /// <summary>The screen: the top page's title and visible elements, then any open dialog.</summary>
    public static string Render()
    {
        var text = new StringBuilder();
        var page = TopPage();
        if (page is null) return "(no window)";
        text.AppendLine($"== {page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : ": " + page.Title)} ==");
        foreach (var (element, depth) in Visible(page, 0))
        {
            var line = Describe(element);
            if (line is not null) text.Append(' ', depth * 2).AppendLine(line);
        }
        if (Screen.OpenDialog is { } dialog)
        {
            text.AppendLine($"-- {dialog.Kind}: {dialog.Title} --");
            if (!string.IsNullOrEmpty(dialog.Message)) text.AppendLine(dialog.Message);
            if (dialog.Kind == "prompt") text.AppendLine($"entry: \"{dialog.Text}\" ({dialog.Placeholder})");
            text.AppendLine(string.Join("  ", dialog.Buttons.Select(b => $"[{b}]")));
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>Each visible element under <paramref name="root"/> with its depth, list items through their templates.</summary>
    public static IEnumerable<(Element Element, int Depth)> Visible(Element root, int depth)
    {
        if (root is VisualElement { IsVisible: false } or VisualElement { Opacity: <= 0 }) yield break;
        yield return (root, depth);
        var children = root switch
        {
            ItemsView items => ItemsOf(items),
            _ => ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>(),
        };
        foreach (var child in children)
            foreach (var shown in Visible(child, Describe(root) is null ? depth : depth + 1))
                yield return shown;
    }

    private static IEnumerable<Element> ItemsOf(ItemsView items)
    {
        if (items.ItemsSource?.Cast<object>().Any() != true && items.EmptyView is Element empty) yield return empty;
        foreach (var item in items.ItemsSource?.Cast<object>() ?? [])
        {
            if (items.ItemTemplate is null)
            {
                yield return new Label { Text = item.ToString() };
                continue;
            }
            yield return ItemViews.GetValue(items, _ => new()).GetValue(item, _ =>
            {
                var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
                var view = (View)template.CreateContent();
                view.BindingContext = item;
                view.Parent = items;
                return view;
            });
        }
    }

    public static string? Name(Element element)
    {
        if (!string.IsNullOrEmpty(element.StyleId)) return element.StyleId;
        // x:Name without a StyleId: the field of the page that holds the element.
        for (var parent = element.Parent; parent is not null; parent = parent.Parent)
        {
            if (parent is not Page page) continue;
            return page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(f => ReferenceEquals(f.GetValue(page), element))?.Name;
        }
        return null;
    }

    public static string? Text(Element element) => element switch
    {
        Label label => label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text,
        Button button => button.Text,
        RadioButton radio => radio.Content?.ToString(),
        InputView input => input.Text,
        Picker picker => picker.Title,
        _ => null,
    };

    public static bool IsTappable(Element element)
        => element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

    private static string? Describe(Element element)
    {
        var name = Name(element) is { } n ? $"[{n}]" : "";
        return element switch
        {
            Label label => $"label{name}: {Text(label)}",
            Button button => $"button{name}: {button.Text}",
            ImageButton => $"button{name}",
            RadioButton radio => $"radio{name}: {Text(radio)} {(radio.IsChecked ? "(on)" : "(off)")}",
            SearchBar search => $"search{name}: \"{search.Text}\" ({search.Placeholder})",
            Entry entry => $"entry{name}: \"{(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}\" ({entry.Placeholder})",
            Editor editor => $"editor{name}: \"{editor.Text}\" ({editor.Placeholder})",
            Switch toggle => $"switch{name}: {(toggle.IsToggled ? "on" : "off")}",
            CheckBox check => $"checkbox{name}: {(check.IsChecked ? "on" : "off")}",
            Picker picker => $"picker{name}: {picker.Title} = {picker.SelectedItem ?? (picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : "(none)")}",
            ItemsView items => $"list{name}:",
            WebView web => $"web{name}: {(web.Source as UrlWebViewSource)?.Url}",
            ActivityIndicator { IsRunning: true } => $"busy{name}",
            _ when IsTappable(element) => $"tappable{name}:",
            _ when name.Length > 0 && element is Layout or Border or ContentView or ScrollView => $"{element.GetType().Name.ToLowerInvariant()}{name}:",
            _ => null,
        };
    }

    /// <summary>The visible element the user means: by name first, then by its text or placeholder.</summary>
    public static Element? Find(string target)
    {
        var page = TopPage();
        if (page is null) return null;
        var shown = Visible(page, 0).Select(v => v.Element).ToList();
        return shown.FirstOrDefault(e => string.Equals(Name(e), target, StringComparison.OrdinalIgnoreCase))
            ?? shown.FirstOrDefault(e => string.Equals(Text(e)?.Trim(), target, StringComparison.OrdinalIgnoreCase))
            ?? shown.FirstOrDefault(e => e is InputView or SearchBar
                && string.Equals((e as Entry)?.Placeholder ?? (e as Editor)?.Placeholder ?? (e as SearchBar)?.Placeholder, target, StringComparison.OrdinalIgnoreCase));
    }
}
