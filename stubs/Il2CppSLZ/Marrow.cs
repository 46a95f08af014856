// Stand-in for the game's rig and inventory classes (Il2CppSLZ.Marrow, .Interaction, and the
// avatar of Il2CppSLZ.VRMK): the rig with its avatar, physics rig and controller rig; holster
// containers, slot receivers that take in and let go of items, and the ammo pouch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    [System.Flags]
    public enum SlotType
    {
        None = 0,
        WeaponPistol = 1,
        WeaponSMG = 2,
        WeaponLongGun = 4,
        WeaponMelee = 8,
        Sidearm = 16,
        LongGun = 32,
        LongGunBack = 64
    }

    public enum BodyRegion { SideLf, SideRt, BackLf, BackRt }

    public class Barcode { public string ID; }
    public class AvatarCrate { public string Title; }
    public class AvatarCrateReference { public Barcode Barcode; public AvatarCrate Crate; }

    public class RigManager : MonoBehaviour
    {
        public Il2CppSLZ.VRMK.Avatar avatar;
        public PhysicsRig physicsRig;
        public ControllerRig ControllerRig;
        public AvatarCrateReference AvatarCrate;

        /// <summary>Puts a new avatar on this rig; the body, and with it the holsters, follows its size.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchAvatar(Il2CppSLZ.VRMK.Avatar newAvatar)
        {
            if (avatar != null) Destroy(avatar.gameObject);
            avatar = newAvatar;
            newAvatar.transform.SetParent(transform, false);
            AvatarCrate = new AvatarCrateReference { Barcode = new Barcode { ID = newAvatar.Barcode }, Crate = new AvatarCrate { Title = newAvatar.Title } };
            physicsRig.SetBodySlot(newAvatar);
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_pelvis, m_chest, m_head;

        /// <summary>Each holster container with its pose on a body of the reference height.</summary>
        public readonly List<(Transform Container, Vector3 Offset)> BodySlots = new List<(Transform, Vector3)>();

        /// <summary>Moves the body joints and the holster containers to this avatar's proportions.</summary>
        public void SetBodySlot(Il2CppSLZ.VRMK.Avatar avatar)
        {
            float s = avatar.height / StandIn.Level.ReferenceHeight;
            m_pelvis.localPosition = new Vector3(0f, 0.98f * s, 0f);
            m_chest.localPosition = new Vector3(0f, 1.30f * s, 0f);
            m_head.localPosition = new Vector3(0f, 1.64f * s, 0f);
            foreach (var (container, offset) in BodySlots) container.localPosition = offset * s;
        }
    }

    public class ControllerRig : MonoBehaviour { }
    public class OpenControllerRig : ControllerRig { public Transform headset; }
    public class Hand : MonoBehaviour { }

    public class SlotContainer : MonoBehaviour { public BodyRegion bodyRegion; }
    public class InventoryAmmoReceiver : MonoBehaviour { }
    public class InteractableHost : MonoBehaviour { }
    public class WeaponSlot : MonoBehaviour { }

    public class InventorySlotReceiver : MonoBehaviour
    {
        public SlotType slotType;
        public WeaponSlot _slottedWeapon;
        public InteractableHost _weaponHost;

        /// <summary>Takes the item in, snapping it to this receiver's pose at this moment.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InsertInSlot(InteractableHost host)
        {
            if (_slottedWeapon != null || host == null) return;
            _weaponHost = host;
            _slottedWeapon = host.GetComponent<WeaponSlot>();
            host.transform.SetPositionAndRotation(transform.position, transform.rotation);
        }

        /// <summary>Lets the held item go; it stays where it is.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropWeapon()
        {
            _slottedWeapon = null;
            _weaponHost = null;
        }
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : UnityEngine.MonoBehaviour { }
    public class MarrowBody : UnityEngine.MonoBehaviour { }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : UnityEngine.MonoBehaviour
    {
        public struct SoftEllipse
        {
            public float XRadius, ZRadius;
            public SoftEllipse(float x, float z) { XRadius = x; ZRadius = z; }
        }

        public float height = StandIn.Level.ReferenceHeight;
        public float HipsEllipseX, HipsEllipseZ, HipsEllipseNegZ;
        public float WaistEllipseX, WaistEllipseZ, WaistEllipseNegZ;
        public float ChestEllipseX, ChestEllipseZ, ChestEllipseNegZ;
        public float NeckEllipseX, NeckEllipseZ, NeckEllipseNegZ;
        public float ForeheadEllipseX, ForeheadEllipseZ, ForeheadEllipseNegZ;
        public SoftEllipse upperarmEllipse, forearmEllipse, thighUpperEllipse, calfEllipse;

        // The crate it was spawned from (the stand-in keeps it on the avatar).
        public string Barcode, Title;
    }
}
