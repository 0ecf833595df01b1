/*
 * Code-behind that only loads the control's XAML through InitializeComponent; no behaviour is
 * added in code.
 */
using System.Windows.Controls;

namespace Ralmevik.Core.Resources.ImageControls
{
    /// <summary>
    /// Interaction logic for SoftwareInstallerAnimation.xaml
    /// </summary>
    public partial class SoftwareInstallerAnimation : UserControl
    {
        public SoftwareInstallerAnimation()
        {
            InitializeComponent();
        }
    }
}
