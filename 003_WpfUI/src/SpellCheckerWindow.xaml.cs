using System;
using System.Windows;
using System.Windows.Controls;

namespace WpfUI
{
    public partial class SpellCheckerWindow : System.Windows.Window
    {
        /// <summary>
        /// Closes itself the moment focus leaves, so each instance lives for one activation; a
        /// closed window cannot be shown again, so a new one is needed each time.
        /// </summary>
        public SpellCheckerWindow()
        {
            InitializeComponent();
            this.Deactivated += SpellCheckerWindow_Deactivated;
            // A window that is already closing loses focus too; it must not be closed again.
            this.Closing += (s, e) => this.Deactivated -= SpellCheckerWindow_Deactivated;
        }

        private void SpellCheckerWindow_Deactivated(object sender, EventArgs e)
        {
            // Close the window when it is no longer in focus
            this.Close();
        }

    }
}
