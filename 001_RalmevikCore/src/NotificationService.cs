/*
 * Brings up the single shared notification window, showing it when hidden and activating it when
 * it is already visible.
 */
using System.Windows.Threading;
using Ralmevik.Core.Notification; // Need this to show NotificationView in WPF

public static class NotificationService
{

    public static void ShowNotificationView()
    {
        // CurrentDispatcher belongs to the calling thread, so the work runs synchronously on that
        // thread.
        Dispatcher.CurrentDispatcher.Invoke(() =>
        {
            var view = NotificationView.Instance;
            if (!view.IsVisible)
            {
                view.Show();
            }
            else
            {
                view.Activate();
            }
        });
    }

}
