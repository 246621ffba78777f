using Expression = System.Linq.Expressions.Expression;
using ParameterExpression = System.Linq.Expressions.ParameterExpression;
using Constant = System.Linq.Expressions.ConstantExpression;
using BindingFlags = System.Reflection.BindingFlags;
using LannoVio.App.UI;
using Microsoft.Maui.Controls.Shapes;
using Thickness = Microsoft.Maui.Thickness;
using CornerRadius = Microsoft.Maui.CornerRadius;
#if ANDROID
using FileProvider = AndroidX.Core.Content.FileProvider;
#endif
using LannoVio.Core.Security;
using LannoVio.Core.Services;

namespace LannoVio.App.Views;

public partial class TwoDeviceJoinPage : global::Microsoft.Maui.Controls.ContentPage
{
    private enum PartnerStatus { Waiting, Connected, Ready }
}
