/*
 * Moves a modal panel out of the keyboard's way: Open subscribes to the app's
 * IKeyboardInsetService and starts it, each keyboard height change slides the panel up by half
 * that height on the main thread, and CloseAsync unsubscribes, stops the service, unfocuses the
 * inputs and hides the keyboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace LannoVio.App.Services;

public sealed class ModalKeyboardTracker
{
    private readonly VisualElement _panel;
    private readonly IReadOnlyList<VisualElement> _inputs;
    private IKeyboardInsetService _insets;
    private bool _isOpen;

    public ModalKeyboardTracker(VisualElement panel, params VisualElement[] inputs)
    {
        _panel = panel;
        _inputs = inputs;
    }

    public void Open()
    {
        if (_isOpen)
            return;

        _isOpen = true;

        // Resolved once and cached; if no service is registered the tracker still counts as open
        // but never moves the panel.
        _insets ??= Microsoft.Maui.IPlatformApplication.Current?.Services
            .GetService<IKeyboardInsetService>();

        if (_insets == null)
            return;

        _insets.KeyboardHeightChanged += OnKeyboardHeightChanged;
        _insets.Start();
    }

    public async Task CloseAsync()
    {
        if (_insets != null)
        {
            _insets.KeyboardHeightChanged -= OnKeyboardHeightChanged;
            _insets.Stop();
        }

        _isOpen = false;
        await DismissKeyboardAsync();
    }

    public async Task DismissKeyboardAsync()
    {
        foreach (var input in _inputs)
            input.Unfocus();

        // Only the first input that is a text input is asked to hide the soft keyboard, and any
        // failure there is ignored.
        if (_inputs.FirstOrDefault(i => i is Microsoft.Maui.ITextInput) is not Microsoft.Maui.ITextInput textInput)
            return;

        try
        {
            await textInput.HideSoftInputAsync(CancellationToken.None);
        }
        catch
        {
            // Best-effort only.
        }
    }

    private void OnKeyboardHeightChanged(object sender, double keyboardHeight)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Rechecked on the main thread because CloseAsync may have run between the event and
            // this queued callback.
            if (!_isOpen)
                return;

            // A 300-unit keyboard gives a shift of -150 over 220 ms; a height of 0 slides the
            // panel back to no offset.
            var targetShift = keyboardHeight > 0 ? -(keyboardHeight / 2) : 0;
            _panel.TranslateTo(0, targetShift, 220, Easing.CubicOut);
        });
    }
}
