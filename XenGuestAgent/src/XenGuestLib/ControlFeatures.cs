using System;

namespace XenGuestLib
{
    /// <summary>The host writes control/ping; removing it is the answer.</summary>
    public class FeaturePing : Feature
    {
        public FeaturePing(XenStore xenstore) : base(xenstore, null, "control/ping")
        {
        }

        protected override void OnControl(string value)
        {
            if (value != null)
                xenstore.Remove("control/ping");
        }
    }

    /// <summary>The host writes control/garbagecollect; the agent collects and removes the key.</summary>
    public class FeatureGC : Feature
    {
        public FeatureGC(XenStore xenstore) : base(xenstore, null, "control/garbagecollect")
        {
        }

        protected override void OnControl(string value)
        {
            if (value == null)
                return;
            GC.Collect();
            xenstore.Remove("control/garbagecollect");
        }
    }
}
