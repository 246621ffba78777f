/*
 * Shows a slide-in sheet for picking a language from LanguageCatalog.Options and returns the
 * choice through an awaitable task. PickAsync sets the title and current code, creates a
 * TaskCompletionSource and opens the panel. Every way of closing (row tap, backdrop, close button,
 * back button, Cancel) goes through CloseAsync, which animates the panel out and completes that
 * task with the chosen option or null. While the sheet is open, each change to the search text
 * rebuilds the filtered list. An optional keyboard inset service shifts the panel up by half the
 * keyboard height, and the _closing flag stops overlapping closes.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using LannoVio.App.Services;

namespace LannoVio.App.Controls
{
    public partial class LanguagePickerSheet : ContentView
    {
        #region Constants

        /// <summary>
        /// The row whose code equals this, ignoring case, gets the separate default row template.
        /// </summary>
        private const string DefaultLangCode = "en-US";

        #endregion

        #region Fields

        /// <summary>
        /// Task returned by the current PickAsync call, or null when no pick is in progress.
        /// CloseAsync or a newer PickAsync completes it.
        /// </summary>
        private TaskCompletionSource<LanguageOption?>? _pending;
        /// <summary>
        /// Compared with each option's code, ignoring case, to mark the selected row and to find
        /// the row to scroll to.
        /// </summary>
        private string? _selectedLangCode;
        /// <summary>
        /// True while CloseAsync runs. Repeated close requests then do nothing, and keyboard
        /// changes reset the panel instead of moving it.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Lets OpenAsync clear the search text without TextChanged running a filter pass, since
        /// OpenAsync filters explicitly right afterwards.
        /// </summary>
        private bool _suppressFilter;
        /// <summary>
        /// Resolved from the app services on the first open and then cached. It stays null if no
        /// service is registered, and keyboard tracking is then skipped.
        /// </summary>
        private IKeyboardInsetService? _keyboardInsets;
        /// <summary>
        /// List bound to the collection view. Each filter pass replaces it with a new list instead
        /// of changing it in place.
        /// </summary>
        private List<LanguageItemVm> _filtered = [];

        #endregion

        #region Types

        /// <summary>
        /// Wraps an option together with whether it matches the current code, and exposes the
        /// option fields that the row templates bind to.
        /// </summary>
        private sealed record LanguageItemVm(LanguageOption Option, bool IsSelected)
        {
            public string Title => Option.Title;
            public string NativeName => Option.NativeName;
            public bool HasNativeName => Option.HasNativeName;
            public string FlagAsset => Option.FlagAsset;
            public string LangCode => Option.LangCode;
            public bool IsDefault => string.Equals(Option.LangCode, DefaultLangCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns DefaultRow for the default-language row view model and StandardRow for any other
        /// item.
        /// </summary>
        private sealed class LanguageRowTemplateSelector : DataTemplateSelector
        {
            #region Properties

            public required DataTemplate DefaultRow { get; init; }
            public required DataTemplate StandardRow { get; init; }

            #endregion

            #region Methods

            protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            {
                return item is LanguageItemVm { IsDefault: true }
                    ? DefaultRow
                    : StandardRow;
            }

            #endregion
        }

        #endregion

        #region Constructors

        public LanguagePickerSheet()
        {
            InitializeComponent();

            // Both templates must exist in the view's resources under these keys, or the cast or
            // lookup fails when the sheet is built.
            LanguageCollectionView.ItemTemplate = new LanguageRowTemplateSelector
            {
                DefaultRow = (DataTemplate)Resources["DefaultLanguageRowTemplate"],
                StandardRow = (DataTemplate)Resources["LanguageRowTemplate"]
            };
            LanguageCollectionView.ItemsSource = _filtered;
        }

        #endregion

        #region Public Methods

        public async Task<LanguageOption?> PickAsync(string title, string? currentLangCode = null, string? subtitle = null)
        {
            // A pick that is already pending is resolved with null so its caller is not left
            // waiting when a new pick starts.
            _pending?.TrySetResult(null);
            _selectedLangCode = currentLangCode;
            TitleLabel.Text = title;

            SubtitleLabel.Text = subtitle ?? string.Empty;
            SubtitleLabel.IsVisible = !string.IsNullOrWhiteSpace(subtitle);

            // Continuations run asynchronously, so the awaiting caller does not resume inline
            // inside CloseAsync before _pending is cleared.
            _pending = new TaskCompletionSource<LanguageOption?>(TaskCreationOptions.RunContinuationsAsynchronously);
            await OpenAsync();
            // Completes only when CloseAsync runs or another PickAsync replaces this one, and
            // always after the open animation has finished.
            return await _pending.Task;
        }

        /// <summary>
        /// Returns true when the sheet takes the back press. It returns false when the sheet is
        /// hidden or already closing, so the caller can handle the press itself.
        /// </summary>
        public bool HandleBackButton()
        {
            if (!IsVisible || _closing)
            {
                return false;
            }

            _ = CloseAsync(null);
            return true;
        }

        public void Cancel()
        {
            if (!IsVisible)
            {
                return;
            }

            _ = CloseAsync(null);
        }

        #endregion

        #region Private Methods - Lifecycle

        private async Task OpenAsync()
        {
            _closing = false;
            _suppressFilter = true;
            SearchEntry.Text = string.Empty;
            _suppressFilter = false;

            // The panel starts 500 units to the right with a transparent overlay, so the open
            // animation slides it to 0 and fades the overlay to 1.
            Panel.TranslationX = 500;
            Panel.TranslationY = 0;
            Overlay.Opacity = 0;
            IsVisible = true;

            await Task.Delay(1);

            // An empty query lists every catalog option, with selection flags taken from the code
            // passed to PickAsync.
            RefreshFilter(string.Empty);
            ScrollToSelected();
            StartKeyboardTracking();

            await Task.WhenAll(
                Panel.TranslateTo(0, 0, 300, Easing.CubicOut),
                Overlay.FadeTo(1, 250, Easing.CubicOut));
        }

        private async Task CloseAsync(LanguageOption? result)
        {
            // A close already in progress wins. For example, a row tap during a backdrop close
            // returns here, and the pick still resolves to null.
            if (_closing)
            {
                return;
            }

            _closing = true;
            StopKeyboardTracking();
            await DismissKeyboardAsync();

            // Removes any keyboard offset so the exit slide runs horizontally from the resting
            // position.
            Panel.TranslationY = 0;

            await Task.WhenAll(
                Panel.TranslateTo(500, 0, 200, Easing.CubicIn),
                Overlay.FadeTo(0, 180, Easing.CubicIn));

            IsVisible = false;
            // Clearing the text fires TextChanged, which refilters the hidden list back to all
            // options.
            SearchEntry.Text = string.Empty;
            _closing = false;

            // Completing the task after the animation means the awaiting PickAsync returns only
            // once the sheet is hidden.
            _pending?.TrySetResult(result);
            _pending = null;
        }

        #endregion

        #region Private Methods - Keyboard

        private void StartKeyboardTracking()
        {
            // The height handler is subscribed on each open and unsubscribed on each close, so
            // handlers do not stack up.
            _keyboardInsets ??= IPlatformApplication.Current?.Services.GetService<IKeyboardInsetService>();

            if (_keyboardInsets is null)
            {
                return;
            }

            _keyboardInsets.KeyboardHeightChanged += Keyboard_HeightChanged;
            _keyboardInsets.Start();
        }

        private void StopKeyboardTracking()
        {
            if (_keyboardInsets is null)
            {
                return;
            }

            _keyboardInsets.KeyboardHeightChanged -= Keyboard_HeightChanged;
            _keyboardInsets.Stop();
        }

        private void Keyboard_HeightChanged(object? sender, double keyboardHeight)
        {
            // Panel changes are posted to the main thread, whatever thread raised the event.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!IsVisible || _closing)
                {
                    Panel.TranslationY = 0;
                    return;
                }

                // For example, a keyboard height of 300 moves the panel to Y -150, and a height of
                // 0 returns it to 0.
                var translationY = keyboardHeight > 0 ? -(keyboardHeight / 2.0) : 0;
                Panel.TranslateTo(0, translationY, 220, Easing.CubicOut);
            });
        }

        private async Task DismissKeyboardAsync()
        {
            SearchEntry.Unfocus();

            // Errors while hiding the soft input are ignored, so closing goes on.
            try
            {
                await SearchEntry.HideSoftInputAsync(CancellationToken.None);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pressing return in the search box only dismisses the keyboard; it does not choose an
        /// item.
        /// </summary>
        private async void SearchEntry_Completed(object? sender, EventArgs e)
        {
            await DismissKeyboardAsync();
        }

        #endregion

        #region Private Methods - Filtering

        private void SearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_suppressFilter)
            {
                return;
            }

            RefreshFilter(e.NewTextValue ?? string.Empty);
        }

        private void RefreshFilter(string query)
        {
            // The query is trimmed, so a query of only whitespace lists every option.
            var normalized = query.Trim();
            var filtered = new List<LanguageItemVm>(LanguageCatalog.Options.Count);

            foreach (var option in LanguageCatalog.Options)
            {
                if (normalized.Length > 0)
                {
                    // An option is kept if the query occurs anywhere in its title, native name or
                    // code, ignoring case. For example, "en" would match a code such as "en-US".
                    var matchesTitle = option.Title.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0;
                    var matchesNative = option.NativeName.IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0;
                    var matchesCode = (option.LangCode ?? string.Empty).IndexOf(normalized, StringComparison.OrdinalIgnoreCase) >= 0;

                    if (!matchesTitle && !matchesNative && !matchesCode)
                    {
                        continue;
                    }
                }

                var isSelected = string.Equals(option.LangCode, _selectedLangCode, StringComparison.OrdinalIgnoreCase);
                filtered.Add(new LanguageItemVm(option, isSelected));
            }

            _filtered = filtered;
            // Assigning the new list as ItemsSource makes the collection view show the new rows.
            LanguageCollectionView.ItemsSource = _filtered;
        }

        private void ScrollToSelected()
        {
            // Finds the first row whose code matches and centers it without animation. Nothing
            // scrolls if no row matches.
            var selected = _filtered.FirstOrDefault(l => string.Equals(l.LangCode, _selectedLangCode, StringComparison.OrdinalIgnoreCase));

            if (selected is not null)
            {
                LanguageCollectionView.ScrollTo(selected, null, ScrollToPosition.Center, animate: false);
            }
        }

        #endregion

        #region Event Handlers

        private async void LanguageItem_Tapped(object? sender, TappedEventArgs e)
        {
            // Only taps whose element has a row view model as its binding context choose a
            // language; other taps are ignored.
            if (sender is BindableObject { BindingContext: LanguageItemVm vm })
            {
                await CloseAsync(vm.Option);
            }
        }

        private async void Backdrop_Tapped(object? sender, TappedEventArgs e)
        {
            await CloseAsync(null);
        }

        private async void Close_Tapped(object? sender, TappedEventArgs e)
        {
            await CloseAsync(null);
        }

        private void Panel_Tapped(object? sender, TappedEventArgs e)
        {
        }

        #endregion
    }
}
