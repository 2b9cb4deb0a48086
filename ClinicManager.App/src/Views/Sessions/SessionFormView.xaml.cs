/*
 * User control code-behind that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace ClinicManager.App.Views.Sessions
{
    public partial class SessionFormView : UserControl
    {
        public SessionFormView()
        {
            InitializeComponent();
        }
    }
}
