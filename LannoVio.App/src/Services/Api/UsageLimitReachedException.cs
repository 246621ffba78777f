namespace LannoVio.App.Services.Api;

/// <summary>
/// Thrown when a plan's usage limits have been hit.
/// </summary>
public sealed class UsageLimitReachedException : Exception
{
    public UsageLimitKind Kind { get; }

    /// <summary>
    /// A null server message falls back to the per-kind default text; an empty string is kept as
    /// is.
    /// </summary>
    public UsageLimitReachedException(UsageLimitKind kind, string? serverMessage)
        : base(serverMessage ?? DefaultMessage(kind))
    {
        Kind = kind;
    }

    /// <summary>
    /// Any kind not listed, including values added later, gets the translation-minutes message.
    /// </summary>
    private static string DefaultMessage(UsageLimitKind kind) => kind switch
    {
        UsageLimitKind.Telehealth => "You've used all your telehealth minutes. Upgrade your plan to continue video sessions.",
        UsageLimitKind.Sessions => "You've reached your session limit. Upgrade your plan to continue.",
        UsageLimitKind.PaymentOverdue => "Your subscription payment is overdue. Please settle your invoice to continue.",
        _ => "You've used all your translation minutes. Upgrade your plan to continue."
    };
}
