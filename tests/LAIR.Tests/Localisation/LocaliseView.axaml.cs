/*
 * Code-behind that loads the markup for the localisation test view.
 */
using Avalonia.Controls;

namespace LAIR.Tests.Localisation;

public partial class LocaliseView : UserControl
{
    public LocaliseView()
    {
        InitializeComponent();
    }
}
