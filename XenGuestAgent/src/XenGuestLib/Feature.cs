using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using XenIfaceLib;

namespace XenGuestLib
{
    /// <summary>
    /// A feature of the agent. While advertised it writes its advert key (control/feature-x = 1) and watches
    /// its control key; report features write on Refresh only what changed since their last write.
    /// </summary>
    public abstract class Feature
    {
        static readonly List<Feature> features = new List<Feature>();

        protected readonly XenStore xenstore;
        readonly string advert, control;
        readonly Dictionary<string, string> reported = new Dictionary<string, string>();
        XenIfaceWatch watch;

        protected Feature(XenStore xenstore, string advert = null, string control = null)
        {
            this.xenstore = xenstore;
            this.advert = advert;
            this.control = control;
        }

        static Feature[] All
        {
            get { lock (features) return features.ToArray(); }
        }

        static void Each(string what, Action<Feature> action)
        {
            foreach (Feature feature in All)
            {
                try
                {
                    action(feature);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(feature.GetType().Name + "." + what + ": " + e.Message);
                }
            }
        }

        public static void Add(Feature feature)
        {
            lock (features) features.Add(feature);
        }

        /// <summary>Writes every advert, starts the control watches, then reports everything and kicks.</summary>
        public static void Advertise()
        {
            Each("Advertise", f => f.Start());
            RefreshAll(true);
            foreach (XenStore store in All.Select(f => f.xenstore).Distinct())
                store.Kick(true);
        }

        public static void Unadvertise()
        {
            Each("Unadvertise", f => f.Stop());
        }

        /// <summary>Asks every feature to report; true when any of them wrote something.</summary>
        public static bool RefreshAll(bool force)
        {
            bool changed = false;
            Each("Refresh", f => changed |= f.Refresh(force));
            return changed;
        }

        public static void OnResumeAll()
        {
            Each("OnResume", f => f.OnResume());
        }

        public static void CleanupAll()
        {
            Unadvertise();
            lock (features) features.Clear();
        }

        void Start()
        {
            if (advert != null)
                xenstore.Write(advert, "1");
            if (control != null && watch == null)
                watch = xenstore.Watch(control, () => OnControl(xenstore.Read(control)));
        }

        void Stop()
        {
            if (watch != null)
                xenstore.Unwatch(watch);
            watch = null;
            lock (reported) reported.Clear();
            if (advert != null)
                xenstore.Remove(advert);
            OnUnadvertise();
        }

        /// <summary>Called when the control key changes; value is null when the key is absent.</summary>
        protected virtual void OnControl(string value)
        {
        }

        protected virtual bool Refresh(bool force)
        {
            return false;
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnUnadvertise()
        {
        }

        /// <summary>Writes the value unless it is the one last written (always when forced); true when written.</summary>
        protected bool Report(bool force, string name, string value)
        {
            lock (reported)
            {
                string last;
                if (!force && reported.TryGetValue(name, out last) && last == value)
                    return false;
                reported[name] = value;
            }
            xenstore.Write(name, value);
            return true;
        }

        /// <summary>Removes what was reported under the prefix and is not in keep; true when anything went.</summary>
        protected bool RemoveStale(string prefix, ICollection<string> keep)
        {
            string[] stale;
            lock (reported)
            {
                stale = reported.Keys.Where(k => k.StartsWith(prefix) && !keep.Contains(k.Substring(prefix.Length).Split('/')[0])).ToArray();
                foreach (string name in stale)
                    reported.Remove(name);
            }
            foreach (string node in stale.Select(k => prefix + k.Substring(prefix.Length).Split('/')[0]).Distinct())
                xenstore.Remove(node);
            return stale.Length > 0;
        }
    }

    /// <summary>
    /// A feature that acts on the host's requests under one folder: the host writes the inputs, then action.
    /// It acts only when state is absent, writes state InProgress, then what Act returns or Failed with a
    /// one-line error when Act throws, and always removes action.
    /// </summary>
    public abstract class RequestFeature : Feature
    {
        protected readonly string folder;

        protected RequestFeature(XenStore xenstore, string advert, string folder) : base(xenstore, advert, folder + "/action")
        {
            this.folder = folder;
        }

        protected abstract string Act(string action);

        protected string Input(string name)
        {
            return xenstore.Read(folder + "/" + name);
        }

        protected static void Expect(string action, string expected)
        {
            if (action != expected)
                throw new InvalidOperationException("unknown action " + action);
        }

        /// <summary>The input, or an error that names it when it is absent or empty.</summary>
        protected string Required(string name)
        {
            string value = Input(name);
            if (string.IsNullOrEmpty(value))
                throw new InvalidOperationException("missing " + name);
            return value;
        }

        protected override void OnControl(string action)
        {
            if (action == null)
                return;
            try
            {
                if (Input("state") != null)
                    return;
                xenstore.Write(folder + "/state", "InProgress");
                string state;
                try
                {
                    state = Act(action);
                }
                catch (Exception e)
                {
                    xenstore.Write(folder + "/error", e.Message.Split('\n')[0].Trim());
                    state = "Failed";
                }
                xenstore.Write(folder + "/state", state);
            }
            finally
            {
                xenstore.Remove(folder + "/action");
            }
        }
    }
}
