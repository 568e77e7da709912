using System;
using System.Collections.Concurrent;

namespace Verity
{
    /// <summary>
    /// Dispatches actions onto Unity's main thread.
    /// </summary>
    public static class UnityMainThread
    {
        private static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();

        /// <summary>
        /// Safe to call from any thread; null actions are dropped.
        /// </summary>
        public static void Post(Action action)
        {
            if (action == null)
                return;

            Queue.Enqueue(action);
        }

        /// <summary>
        /// Call once per frame, from the main thread only (VerityPlugin.Update does this).
        /// </summary>
        public static void Pump()
        {
            // Drains everything queued, including actions posted while draining; one failing
            // action is logged and the rest still run.
            while (Queue.TryDequeue(out Action? action))
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    VerityPlugin.Log?.LogError($"[Verity] Main-thread action failed: {ex}");
                }
            }
        }
    }
}
