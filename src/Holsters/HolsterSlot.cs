using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace CustomHolsters.Holsters
{
    /// <summary>How ReseatItems tells Fusion about the items it takes out and puts back.</summary>
    public enum ReseatMode
    {
        /// <summary>Out and back in, as the game does it.</summary>
        Local,
        /// <summary>Out with Fusion told, back in untold: others stop seeing it at the vanilla spot.</summary>
        NetworkHide,
        /// <summary>Back in with Fusion told: others see it in the holster again.</summary>
        NetworkShow
    }

    /// <summary>
    /// One holster on the rig: the transform the mod moves (Target), its receivers, and the vanilla
    /// pose it had when captured.
    /// </summary>
    public class HolsterSlot
    {
        public string Id;
        /// <summary>
        /// The scan id from before location naming, kept for HolsterRegistry.Migrate.
        /// </summary>
        public string LegacyId;
        public string DisplayName;
        public Transform Target;
        /// <summary>
        /// The object an added holster owns and destroys; null for built-in holsters.
        /// </summary>
        public GameObject Owner;
        public readonly List<InventorySlotReceiver> Receivers = new List<InventorySlotReceiver>();
        public bool IsAmmoPouch;
        public bool IsExtra;
        public string ExtraKind;
        /// <summary>
        /// True while the target sits at a layout placement instead of its vanilla pose.
        /// </summary>
        public bool Overridden;
        /// <summary>
        /// True while the held items are hidden from Fusion's slot messages.
        /// </summary>
        public bool NetHidden;

        // The vanilla pose relative to the target's parent, so it follows the body as it moves. An
        // added holster has no parent, so its pose is in world space.
        private Transform _vanillaParent;
        private Vector3 _vanillaPosition;
        private Quaternion _vanillaRotation = Quaternion.identity;

        // Each receiver trigger with the radius it had when collected.
        private readonly List<KeyValuePair<SphereCollider, float>> _triggers = new List<KeyValuePair<SphereCollider, float>>();

        public string Name => HolsterNames.Resolve(this);

        public bool IsValid => Target != null;

        public Vector3 VanillaWorldPosition => _vanillaParent != null ? _vanillaParent.TransformPoint(_vanillaPosition) : _vanillaPosition;

        public Quaternion VanillaWorldRotation => _vanillaParent != null ? _vanillaParent.rotation * _vanillaRotation : _vanillaRotation;

        public SlotType Accepts
        {
            get
            {
                SlotType accepts = SlotType.None;
                foreach (InventorySlotReceiver r in Receivers)
                {
                    if (r != null)
                    {
                        accepts |= r.slotType;
                    }
                }
                return accepts;
            }
        }

        public bool HasItem
        {
            get
            {
                foreach (InventorySlotReceiver r in Receivers)
                {
                    if (r != null && r._slottedWeapon != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void CaptureVanilla()
        {
            _vanillaParent = Target.parent;
            _vanillaPosition = Target.localPosition;
            _vanillaRotation = Target.localRotation;
        }

        public void RestoreVanilla()
        {
            Target.localPosition = _vanillaPosition;
            Target.localRotation = _vanillaRotation;
            Overridden = false;
        }

        public void CollectTriggers()
        {
            _triggers.Clear();
            // A pouch has no receivers: its triggers sit under its target, with its InventoryAmmoReceiver.
            if (IsAmmoPouch && Target != null)
            {
                CollectTriggers(Target);
            }
            foreach (InventorySlotReceiver r in Receivers)
            {
                if (r != null)
                {
                    CollectTriggers(r);
                }
            }
        }

        private void CollectTriggers(Component root)
        {
            foreach (SphereCollider c in root.GetComponentsInChildren<SphereCollider>(true))
            {
                if (c != null && c.isTrigger)
                {
                    _triggers.Add(new KeyValuePair<SphereCollider, float>(c, c.radius));
                }
            }
        }

        /// <summary>
        /// Scales every trigger from its collected radius, so 1 is vanilla.
        /// </summary>
        public void ApplyGrabRadius(float multiplier)
        {
            foreach (KeyValuePair<SphereCollider, float> kv in _triggers)
            {
                if (kv.Key != null)
                {
                    kv.Key.radius = kv.Value * multiplier;
                }
            }
        }

        public bool Holds(InventorySlotReceiver receiver)
        {
            return Receivers.Contains(receiver);
        }

        /// <summary>
        /// Takes each held item out and puts it back into the same receiver, so it lands at the
        /// holster's current pose. Whether Fusion hears of the insertion is up to FusionShare's patch.
        /// </summary>
        public void ReseatItems(ReseatMode mode)
        {
            foreach (InventorySlotReceiver r in Receivers)
            {
                if (r == null || r._slottedWeapon == null)
                {
                    continue;
                }
                InteractableHost host = r._weaponHost;
                r.DropWeapon();
                r.InsertInSlot(host);
            }
        }

        public void DropAll()
        {
            foreach (InventorySlotReceiver r in Receivers)
            {
                if (r != null && r._slottedWeapon != null)
                {
                    r.DropWeapon();
                }
            }
        }
    }
}
