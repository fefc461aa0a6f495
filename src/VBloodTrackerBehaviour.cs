using System;
using UnityEngine;

namespace VBloodTracker
{
    // Added by VBloodTrackerPlugin.Load; the game calls Update once a frame.
    public class VBloodTrackerBehaviour : MonoBehaviour
    {
        // IL2CPP creates injected types through this constructor.
        public VBloodTrackerBehaviour(IntPtr ptr) : base(ptr)
        {
        }

        private void Update()
        {
            VBloodTrackerPlugin.OnFrameUpdate();
        }
    }
}
