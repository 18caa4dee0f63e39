using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace GardeVioService
{
    /// <summary>
    /// Sign-in history is static, so every instance shares one per-user window; the comparer treats
    /// usernames differing only in case as the same user.
    /// </summary>
    public sealed class LoginFrequencyMonitor
    {
        // Track the last N logins per user to detect frequency spikes
        private static readonly ConcurrentDictionary<string, Queue<DateTime>> _userLogins
            = new ConcurrentDictionary<string, Queue<DateTime>>(StringComparer.OrdinalIgnoreCase);

        // Per-user hydration guard. Without this, the live stream and the startup/periodic DB
        // prepopulation race: under concurrent scoring the live stream can balloon the queue
        // past the burst threshold and trip a false 🚨 before the DB prepopulation lands. We
        // populate from the DB exactly once per user, regardless of which call site reaches
        // first. Live logins always still feed into the queue afterwards.
        private static readonly ConcurrentDictionary<string, bool> _hydrated
            = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static readonly TimeSpan BurstWindow = TimeSpan.FromHours(1);
        private const int BurstThreshold = 5; // >5 logins in 1 hour = suspicious
        private static readonly TimeSpan DormancyThreshold = TimeSpan.FromDays(14);

        /// <summary>
        /// A burst takes precedence over dormancy, so only one reason is returned; a null reason
        /// with score 0 means nothing unusual.
        /// </summary>
        public (float score, string reason) Score(string username, DateTime loginTime, DateTime? lastLoginTime, IEnumerable<DateTime> historicalTimestamps = null)
        {
            // A null or empty username is never tracked and never scores.
            if (string.IsNullOrEmpty(username)) return (0, null);

            var queue = _userLogins.GetOrAdd(username, _ => new Queue<DateTime>());
            float score = 0;
            string reason = null;

            lock (queue)
            {
                // First time we see this user with DB history — seed the queue from the
                // historical timestamps. Single-shot under the queue lock so any live logins
                // that arrived in parallel observe a fully-hydrated queue and cannot inflate
                // the count past the threshold.
                if (!_hydrated.ContainsKey(username) && historicalTimestamps != null)
                {
                    var live = queue.ToList();
                    foreach (var ts in historicalTimestamps)
                    {
                        // Only history strictly before this sign-in and within the hour is seeded,
                        // and none a live call has queued, so no sign-in is counted twice.
                        if (loginTime - ts <= BurstWindow && ts < loginTime && !live.Contains(ts))
                            queue.Enqueue(ts);
                    }
                    // Seeded history may be older than the live sign-ins; the cleanup below peeks
                    // at the oldest, so the queue is put back in time order.
                    var ordered = queue.OrderBy(t => t).ToList();
                    queue.Clear();
                    ordered.ForEach(queue.Enqueue);
                    // Set even when the history is empty, so later calls never seed again for this
                    // user.
                    _hydrated[username] = true;
                }

                // Clean out old entries
                while (queue.Count > 0 && loginTime - queue.Peek() > BurstWindow)
                    queue.Dequeue();

                // Add current login
                queue.Enqueue(loginTime);

                int loginsInWindow = queue.Count;

                if (loginsInWindow > BurstThreshold)
                {
                    // Six sign-ins score 0.35, seven 0.40; the cap of 1.0 is reached at nineteen.
                    score = Math.Min(1.0f, 0.30f + (loginsInWindow - BurstThreshold) * 0.05f);
                    reason = $"Login frequency spike ({loginsInWindow}x in 1h)";
                }
                else if (lastLoginTime.HasValue)
                {
                    var gap = loginTime - lastLoginTime.Value;
                    if (gap > DormancyThreshold)
                    {
                        score = 0.40f;
                        // Days counts whole days only, so a gap of 14 days and 5 hours passes the
                        // threshold and reports 14.
                        reason = $"Account was inactive for {gap.Days} days";
                    }
                }
            }

            return (score, reason);
        }
    }
}
