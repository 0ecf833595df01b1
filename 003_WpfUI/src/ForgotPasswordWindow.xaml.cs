/*
 * Window that opens centred over its owner and stays above other windows; its click and load
 * handlers do nothing.
 */
using System.Windows;
using System.Windows.Controls;


namespace WpfUI
{
    public partial class ForgotPasswordWindow : System.Windows.Window
    {
        public ForgotPasswordWindow()
        {
            this.InitializeComponent();
            // CenterOwner has an effect only when Owner is set before the window is shown.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Topmost = true;

        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
        
    }
}
