using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Ralmevik.Core.Features
{
    /// <summary>
    /// What the side pane shows in place of the findings while the server rejects the licence of
    /// a profile: the profile's title, a notice, and buttons to renew the licence or close the
    /// pane. A renewal that fails leaves the view as it is, with an error line.
    /// </summary>
    public class LicenseExpiredView : UserControl
    {
        public LicenseExpiredView(Func<string, string> getText, string title, Func<Task> renew, Action close)
        {
            var error = new TextBlock { Text = getText("errorDialog.header") ?? "Something went wrong.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            var renewButton = new Button { Content = getText("licenseIssueDialog.renew") ?? "Renew", Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 6, 0) };
            var closeButton = new Button { Content = getText("licenseIssueDialog.close") ?? "Close", Padding = new Thickness(6, 2, 6, 2) };
            renewButton.Click += async (sender, e) =>
            {
                renewButton.IsEnabled = false;
                error.Visibility = Visibility.Collapsed;
                try
                {
                    await renew();
                }
                catch (Exception)
                {
                    // renew logs its failure and rethrows it for the view to show.
                    error.Visibility = Visibility.Visible;
                }
                renewButton.IsEnabled = true;
            };
            closeButton.Click += (sender, e) => close();

            Content = new StackPanel
            {
                Margin = new Thickness(8),
                Children =
                {
                    new TextBlock { Text = title ?? getText("licenseIssueDialog.title") ?? "License", FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = getText("licenseIssueDialog.expired") ?? "The license for this dictionary has expired.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) },
                    new StackPanel { Orientation = Orientation.Horizontal, Children = { renewButton, closeButton } },
                    error
                }
            };
        }
    }
}
