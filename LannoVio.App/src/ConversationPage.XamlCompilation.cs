using Microsoft.Maui.Controls;
using LannoVio.Core.Models;
using LannoVio.Core.Helpers;
using LannoVio.App.ViewModels;

namespace LannoVio.App
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConversationPage : ContentPage
    {
    }
}
