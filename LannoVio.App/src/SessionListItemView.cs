using LannoVio.App.Services;
using LannoVio.App.Services.Api;

namespace LannoVio.App;

/// <summary>
/// View-shape record for one row of the sessions list.
/// </summary>
/// <param name="Mode">Drives which mode label renders (Single or Conversation).</param>
/// <param name="PrimaryLanguageCode">ISO 639-1 code for the primary leg's flag.</param>
/// <param name="SecondaryLanguageCode">ISO 639-1 code for the secondary leg's flag;
/// ignored when <paramref name="Mode"/> is Single.</param>
/// <param name="PrimaryFlagAsset">Image path for the primary flag.</param>
/// <param name="SecondaryFlagAsset">Same for the secondary flag.</param>
public sealed record SessionListItemView(
    string Title,
    string Subtitle,
    SessionIdentity Identity,
    bool IsActive,
    SessionMode Mode,
    string PrimaryLanguageCode,
    string SecondaryLanguageCode,
    string PrimaryFlagAsset,
    string SecondaryFlagAsset,
    bool CanEnd = true,
    string MinUsedLabel = "",
    bool HasMinUsed = false);
