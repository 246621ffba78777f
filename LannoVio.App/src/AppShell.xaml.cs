/*
 * Shell page whose content is built from its paired XAML at construction.
 */
using Microsoft.Maui.Controls;

namespace LannoVio.App
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // Named XAML elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
