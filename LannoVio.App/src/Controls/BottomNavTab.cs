/*
 * Enum naming the tabs of the app's bottom navigation bar.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using UiIcons = LannoVio.App.UI.Icons;

namespace LannoVio.App.Controls;

public enum BottomNavTab { Home, Start, Join, Settings, Login }
