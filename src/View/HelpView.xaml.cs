/*
 * Help page that only loads its XAML content.
 */
using System.Windows.Controls;

namespace LinkTo.View;

public partial class HelpView : Page
{
    public HelpView()
    {
        InitializeComponent();
    }
}
