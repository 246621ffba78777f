namespace LannoVio.App.Services.Api
{
    /// <summary>
    /// Represents a parsed join link with token and shared secret.
    /// </summary>
    /// <param name="Token">The join token for authentication.</param>
    /// <param name="SharedSecret">The shared secret carried by the join link.</param>
    public sealed record JoinLinkData(string Token, string SharedSecret);
}
