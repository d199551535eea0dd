/*
 * Avalonia user control that only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace Gml.Launcher.Views.Components;

public partial class ServerListComponent : UserControl
{
    public ServerListComponent()
    {
        // Without this call, none of the markup's declared content is built.
        this.InitializeComponent();
    }
}
