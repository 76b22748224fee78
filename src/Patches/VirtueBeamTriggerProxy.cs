using System;
using HarmonyLib;
using UnityEngine;
using Object = System.Object;

namespace UltraSlop.Patches
{
    /// <summary>
    /// A trigger proxy placed on individual beam objects.
    /// Routes OnTriggerEnter collisions to the owning VirtueInsignia.
    /// </summary>
    public class VirtueBeamTriggerProxy : MonoBehaviour
    {
        public VirtueInsignia insignia;

        private void OnTriggerEnter(Collider other)
        {
            if (insignia == null) return;
            // This runs before the message is forwarded, so any hasHitTarget it sets is already in
            // place when the insignia's own handler runs.
            VirtueAttackHelper.HandleTrigger(insignia, other);
            
            // Forward the collision to the insignia's own handler
            insignia.SendMessage("OnTriggerEnter", other, SendMessageOptions.DontRequireReceiver);
        }
    }
}
