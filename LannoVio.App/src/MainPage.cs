/*
 * Nests a private, mutable row model inside the partial MainPage. It holds display text, two
 * flag-and-language pairs, and booleans for one session-list entry.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LannoVio.App
{
    public partial class MainPage : ContentPage
    {
        private sealed class SessionListItemView
        {
            public string? PrimaryFlagAsset { get; set; }
            public string? PrimaryLanguageCode { get; set; }
            public string? SecondaryFlagAsset { get; set; }
            public string? SecondaryLanguageCode { get; set; }
            public string? Title { get; set; }
            public string? Subtitle { get; set; }
            public bool HasMinUsed { get; set; }
            public string? MinUsedLabel { get; set; }
            /// <summary>
            /// IsActive and CanEnd are independent settable flags, and nothing here keeps them
            /// consistent.
            /// </summary>
            public bool IsActive { get; set; }
            public bool CanEnd { get; set; }
        }
    }
}
