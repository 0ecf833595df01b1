/*
 * Plain data holder for a notification's title, content and numeric id.
 */
namespace Ralmevik.Core.Notification
{
    public class NotificationItem
    {
        public string title { get; set; }
        public string content { get; set; }
        public int id { get; set; }
    }
}
