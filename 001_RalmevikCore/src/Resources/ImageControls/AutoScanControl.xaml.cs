using System.Windows.Controls;

namespace Ralmevik.Core.Resources.ImageControls
{
    /// <summary>
    /// Interaction logic for AutoScanControl.xaml
    /// </summary>
    public partial class AutoScanControl : UserControl
    {
        /// <summary>
        /// Markup defines only an empty named Canvas; drawing content must be added there.
        /// </summary>
        public AutoScanControl()
        {
            // Loads the XAML; KeyboardWithCheckmark is null until this runs.
            InitializeComponent();
        }
    }
}
