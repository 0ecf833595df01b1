/*
 * Lets a finding be logged only the first time that exact object instance is seen. ShouldLog
 * refuses null, then, under a lock, checks a weak table keyed by object identity and records the
 * finding, so every later call for the same instance returns false.
 */
using System.Runtime.CompilerServices;

namespace Ralmevik.Core.Utils
{
    public sealed class FindingWarningGate
    {
        private readonly ConditionalWeakTable<object, object> reported = new ConditionalWeakTable<object, object>();
        private readonly object sync = new object();

        public bool ShouldLog(object finding)
        {
            if (finding == null) return false;
            lock (sync)
            {
                if (reported.TryGetValue(finding, out _)) return false;
                reported.Add(finding, new object());
                return true;
            }
        }
    }
}
