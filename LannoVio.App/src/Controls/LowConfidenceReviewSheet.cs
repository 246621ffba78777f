using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace LannoVio.App.Controls;

/// <summary>
/// Review prompt for low-confidence voice input: an overlay card (backdrop +
/// panel) that fades and scales in, shows what was heard and how sure the
/// recognizer was, and completes with <c>true</c> (send) or <c>false</c>
/// (discard / cancel).
/// </summary>
public partial class LowConfidenceReviewSheet : ContentView
{
    private TaskCompletionSource<bool>? _pending;

    private const uint OpenMs = 200;
    private const uint CloseMs = 140;
    private const double BackdropOpacity = 0.45;

    public LowConfidenceReviewSheet()
    {
        InitializeComponent();
    }

    /// <summary>True while a review is waiting for a decision.</summary>
    public bool IsReviewing => Volatile.Read(ref _pending) != null;

    /// <summary>
    /// Shows the sheet with <paramref name="message"/> and completes with
    /// <c>true</c> when the user chooses to send, <c>false</c> otherwise.
    /// A review still pending is completed with <c>false</c> first.
    /// </summary>
    public Task<bool> ReviewAsync(string message, double? confidence)
    {
        // Settles the previous caller with false before anything else, so no earlier awaiter is
        // left waiting once its card is replaced.
        Interlocked.Exchange(ref _pending, null)?.TrySetResult(false);

        MessageLabel.Text = message;
        // Confidence is read as a fraction: 0.634 rounds to 63 and shows "63%". Null falls back to
        // wording with no number.
        ConfidenceLabel.Text = confidence.HasValue
            ? $"I'm only {(int)Math.Round(confidence.Value * 100)}% sure I heard this correctly."
            : "I wasn't sure I heard this correctly.";

        // Continuations run asynchronously so the awaiter never resumes inline on the tap handler
        // or inside the exchange.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Set before the animation starts so IsReviewing is already true when AnimateInAsync
        // reaches its finally block.
        _pending = tcs;

        // Cancel any in-flight close animation so a previous close can't
        // snap us to hidden mid-open, then start from the hidden pose.
        Backdrop.CancelAnimations();
        Panel.CancelAnimations();
        Backdrop.Opacity = 0;
        Panel.Opacity = 0;
        Panel.Scale = 0.92;
        IsVisible = true;
        _ = AnimateInAsync();

        return tcs.Task;
    }

    private async Task AnimateInAsync()
    {
        try
        {
            await Task.WhenAll(
                Backdrop.FadeTo(BackdropOpacity, OpenMs, Easing.CubicOut),
                Panel.FadeTo(1, OpenMs, Easing.CubicOut),
                Panel.ScaleTo(1, OpenMs, Easing.CubicOut));
        }
        catch
        {
        }
        finally
        {
            // Snap to the open pose only while a review is still pending; a close or cancel that
            // has already won keeps the hidden pose.
            if (IsReviewing)
            {
                // The open may have been cancelled mid-flight; land on the final pose.
                Backdrop.Opacity = BackdropOpacity;
                Panel.Opacity = 1;
                Panel.Scale = 1;
            }
        }
    }

    private async Task CloseAsync(bool send)
    {
        // The exchange lets only one of Send, Discard or Cancel complete a given review; a second
        // tap finds null and returns.
        var completed = Interlocked.Exchange(ref _pending, null);
        if (completed is null) return; // not reviewing / closed before a decision

        // The result is delivered before the fade, so the caller does not wait the 140 ms close.
        completed.TrySetResult(send);

        try
        {
            Backdrop.CancelAnimations();
            Panel.CancelAnimations();
            await Task.WhenAll(
                Backdrop.FadeTo(0, CloseMs, Easing.CubicIn),
                Panel.FadeTo(0, CloseMs, Easing.CubicIn));
        }
        catch
        {
        }
        finally
        {
            // A new review may have started while closing; leave it alone.
            if (!IsReviewing)
            {
                ForceHidden();
            }
        }
    }

    /// <summary>Cancel-without-send (back gesture): completes with false and hides at once.</summary>
    public void Cancel()
    {
        Interlocked.Exchange(ref _pending, null)?.TrySetResult(false);
        ForceHidden();
    }

    private void ForceHidden()
    {
        try
        {
            Backdrop.CancelAnimations();
            Panel.CancelAnimations();
        }
        catch
        {
        }

        IsVisible = false;
        Backdrop.Opacity = 0;
        Panel.Opacity = 0;
        // Scale goes back to 1, not 0.92, because ReviewAsync always sets the starting scale
        // itself.
        Panel.Scale = 1;
    }

    private async void Send_Tapped(object sender, TappedEventArgs e)
    {
        await CloseAsync(true);
    }

    private async void Discard_Tapped(object sender, TappedEventArgs e)
    {
        await CloseAsync(false);
    }
}
