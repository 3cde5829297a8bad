/*
 * Code-behind for a header control that only loads its markup.
 */
using Microsoft.UI.Xaml.Controls;

namespace Synenor.Desktop.Controls;

public sealed partial class UserProfileHeader : UserControl
{
    public UserProfileHeader()
    {
        InitializeComponent();
    }
}
