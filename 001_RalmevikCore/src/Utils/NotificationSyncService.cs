/*
 * Exposes one shared instance, built lazily on first access to Instance, whose RaiseDismissal
 * calls every handler attached to NotificationDismissed, or does nothing when none are attached.
 */
using System;

namespace Ralmevik.Core.Utils
{
    public class NotificationSyncService
    {
        private static readonly Lazy<NotificationSyncService> _instance = new Lazy<NotificationSyncService>(() => new NotificationSyncService());
        public static NotificationSyncService Instance => _instance.Value;

        public event Action NotificationDismissed;

        public void RaiseDismissal()
        {
            NotificationDismissed?.Invoke();
        }
    }
}
