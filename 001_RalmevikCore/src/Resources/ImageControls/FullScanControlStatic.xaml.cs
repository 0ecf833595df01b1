using System.Windows.Controls;

namespace Ralmevik.Core.Resources.ImageControls
{
    /// <summary>
    /// Interaction logic for FullScanControlStatic.xaml
    /// </summary>
    public partial class FullScanControlStatic : UserControl
    {
        /// <summary>
        /// Markup defines only a blank 16x16 Canvas, so the side pane's button has a size to click;
        /// drawing content must be added there.
        /// </summary>
        public FullScanControlStatic()
        {
            InitializeComponent();
        }
    }
}
