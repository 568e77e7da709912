// Stand-in for the Unity engine's player loop: the host's entry that runs one frame at a time.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> PendingDestroy = new List<Object>();

        /// <summary>
        /// Advances the clock, then runs Start (once), Update, the coroutines and LateUpdate on every
        /// active behaviour, and last destroys what was destroyed during the frame.
        /// </summary>
        public static void RunFrame(float deltaSeconds)
        {
            Time.unscaledTime += deltaSeconds;
            List<MonoBehaviour> behaviours = Live().ToList();
            foreach (MonoBehaviour b in behaviours.Where(IsRunning).Where(b => !b.Started))
            {
                b.Started = true;
                b.Invoke("Start");
            }
            foreach (MonoBehaviour b in behaviours.Where(IsRunning))
                b.Invoke("Update");
            foreach (MonoBehaviour b in behaviours.Where(IsRunning))
            {
                foreach (Coroutine c in b.Coroutines.ToList())
                    c.Step();
                b.Coroutines.RemoveAll(c => c.Done);
            }
            foreach (MonoBehaviour b in behaviours.Where(IsRunning))
                b.Invoke("LateUpdate");

            List<Object> doomed = PendingDestroy.ToList();
            PendingDestroy.Clear();
            doomed.ForEach(DestroyNow);
        }

        private static bool IsRunning(MonoBehaviour b) =>
            !b.IsDestroyed && b.enabled && b.Awoken && b.gameObject.activeInHierarchy;

        private static IEnumerable<MonoBehaviour> Live() =>
            Objects.Where(g => !g.IsDestroyed).SelectMany(g => g.Components.OfType<MonoBehaviour>());

        internal static IEnumerable<Object> FindAll(System.Type type) =>
            Objects.Where(g => !g.IsDestroyed && g.activeInHierarchy)
                .SelectMany(g => g.Components.Cast<Object>().Prepend(g))
                .Where(type.IsInstanceOfType);

        internal static void AwakeOnce(MonoBehaviour behaviour)
        {
            if (behaviour.Awoken) return;
            behaviour.Awoken = true;
            behaviour.Invoke("Awake");
        }

        internal static void AwakeTree(GameObject go)
        {
            foreach (MonoBehaviour b in go.Components.OfType<MonoBehaviour>().ToList())
                AwakeOnce(b);
            foreach (Transform child in go.transform.Children.ToList())
                if (child.gameObject.activeSelf) AwakeTree(child.gameObject);
        }

        internal static void DestroyAtEndOfFrame(Object obj)
        {
            if (!(obj is null)) PendingDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.IsDestroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList())
                    DestroyNow(child.gameObject);
                foreach (Component c in go.Components.ToList())
                    DestroyComponent(c);
                go.transform.SetParent(null, false);
                go.IsDestroyed = true;
                Objects.Remove(go);
            }
            else if (obj is Component component)
            {
                DestroyComponent(component);
                component.gameObject.Components.Remove(component);
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                b.Coroutines.ForEach(r => r.Stop());
                if (b.Awoken) b.Invoke("OnDestroy");
            }
            c.IsDestroyed = true;
        }
    }
}
