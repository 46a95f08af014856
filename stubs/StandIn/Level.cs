// Stand-in for the game's level: loading makes a player rig facing +Z at the origin (a humanoid
// avatar, a physics rig carrying the holster containers, a controller rig with headset and hands)
// and fires BoneLib's level hooks. Also makes avatars and stand-in guns for the host.
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace StandIn
{
    public static class Level
    {
        public const float ReferenceHeight = 1.76f;

        public static RigManager Rig { get; private set; }

        public static void Load()
        {
            if (Rig != null) Unload();
            var rigObject = new GameObject("[RigManager (Blank)]");
            var rig = rigObject.AddComponent<RigManager>();

            var physics = Child(rigObject.transform, "PhysicsRig", Vector3.zero).gameObject.AddComponent<PhysicsRig>();
            physics.m_pelvis = Child(physics.transform, "Pelvis", Vector3.zero);
            physics.m_chest = Child(physics.transform, "Chest", Vector3.zero);
            physics.m_head = Child(physics.transform, "Head", Vector3.zero);
            var pistol = SlotType.Sidearm | SlotType.WeaponPistol;
            var longGun = SlotType.LongGun | SlotType.WeaponLongGun | SlotType.WeaponPistol;
            AddContainer(physics, physics.m_pelvis, BodyRegion.SideLf, new Vector3(-0.17f, -0.03f, 0.02f), new Vector3(-10f, 0f, 5f), pistol);
            AddContainer(physics, physics.m_pelvis, BodyRegion.SideRt, new Vector3(0.17f, -0.03f, 0.02f), new Vector3(-10f, 0f, -5f), pistol);
            AddContainer(physics, physics.m_chest, BodyRegion.BackLf, new Vector3(-0.12f, 0.06f, -0.16f), new Vector3(0f, 0f, -35f), longGun);
            var backRt = AddContainer(physics, physics.m_chest, BodyRegion.BackRt, new Vector3(0.12f, 0.06f, -0.16f), new Vector3(0f, 0f, 35f), longGun);
            AddReceiver(backRt, SlotType.WeaponSMG);
            var pouch = Child(physics.m_pelvis, "AmmoPouch", new Vector3(-0.10f, -0.02f, 0.13f));
            pouch.gameObject.AddComponent<InventoryAmmoReceiver>();
            AddTrigger(pouch);
            physics.BodySlots.Add((pouch, pouch.localPosition));

            var controller = Child(rigObject.transform, "ControllerRig", Vector3.zero).gameObject.AddComponent<OpenControllerRig>();
            controller.headset = Child(controller.transform, "Headset", new Vector3(0f, 1.64f, 0.05f));
            rig.physicsRig = physics;
            rig.ControllerRig = controller;
            rig.SwitchAvatar(CreateAvatar("Stand-in Avatar", ReferenceHeight));

            Player.RigManager = rig;
            Player.Head = controller.headset;
            Player.LeftHand = Child(controller.transform, "LeftHand", new Vector3(-0.25f, 0.95f, 0.25f)).gameObject.AddComponent<Hand>();
            Player.RightHand = Child(controller.transform, "RightHand", new Vector3(0.25f, 0.95f, 0.25f)).gameObject.AddComponent<Hand>();
            Rig = rig;
            Hooking.FireLevelLoaded(new LevelInfo());
        }

        /// <summary>Fires the unload hook first, then the scene's objects go.</summary>
        public static void Unload()
        {
            Hooking.FireLevelUnloaded();
            foreach (var root in GameObject.Roots.ToList()) Object.Destroy(root);
            Player.RigManager = null;
            Player.Head = null;
            Player.LeftHand = null;
            Player.RightHand = null;
            Rig = null;
        }

        /// <summary>
        /// A humanoid of the given height, its bones and body ellipses in proportion to it; the build
        /// factor widens (above 1) or narrows the body ellipses on top of that.
        /// </summary>
        public static Avatar CreateAvatar(string title, float height, float build = 1f)
        {
            float h = height / ReferenceHeight;
            float s = h * build;
            var go = new GameObject("Avatar " + title);
            var avatar = go.AddComponent<Avatar>();
            avatar.height = height;
            avatar.Title = title;
            avatar.Barcode = "StandIn.Avatar." + title.Replace(" ", "");
            avatar.HipsEllipseX = 0.16f * s; avatar.HipsEllipseZ = 0.11f * s; avatar.HipsEllipseNegZ = 0.13f * s;
            avatar.WaistEllipseX = 0.14f * s; avatar.WaistEllipseZ = 0.10f * s; avatar.WaistEllipseNegZ = 0.10f * s;
            avatar.ChestEllipseX = 0.17f * s; avatar.ChestEllipseZ = 0.12f * s; avatar.ChestEllipseNegZ = 0.11f * s;
            avatar.NeckEllipseX = 0.055f * s; avatar.NeckEllipseZ = 0.055f * s; avatar.NeckEllipseNegZ = 0.055f * s;
            avatar.ForeheadEllipseX = 0.08f * s; avatar.ForeheadEllipseZ = 0.10f * s; avatar.ForeheadEllipseNegZ = 0.10f * s;
            avatar.upperarmEllipse = new Avatar.SoftEllipse(0.05f * s, 0.05f * s);
            avatar.forearmEllipse = new Avatar.SoftEllipse(0.04f * s, 0.04f * s);
            avatar.thighUpperEllipse = new Avatar.SoftEllipse(0.085f * s, 0.085f * s);
            avatar.calfEllipse = new Avatar.SoftEllipse(0.055f * s, 0.055f * s);

            var animator = go.AddComponent<Animator>();
            void Bone(HumanBodyBones bone, float x, float y) => animator.Bones[bone] = Child(go.transform, bone.ToString(), new Vector3(x, y, 0f) * h);
            Bone(HumanBodyBones.Hips, 0f, 0.98f);
            Bone(HumanBodyBones.Spine, 0f, 1.08f);
            Bone(HumanBodyBones.Chest, 0f, 1.22f);
            Bone(HumanBodyBones.UpperChest, 0f, 1.34f);
            Bone(HumanBodyBones.Neck, 0f, 1.48f);
            Bone(HumanBodyBones.Head, 0f, 1.60f);
            for (int side = -1; side <= 1; side += 2)
            {
                bool left = side < 0;
                Bone(left ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder, 0.06f * side, 1.42f);
                Bone(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm, 0.18f * side, 1.40f);
                Bone(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm, 0.20f * side, 1.12f);
                Bone(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand, 0.21f * side, 0.86f);
                Bone(left ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg, 0.09f * side, 0.93f);
                Bone(left ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg, 0.10f * side, 0.50f);
                Bone(left ? HumanBodyBones.LeftFoot : HumanBodyBones.RightFoot, 0.10f * side, 0.08f);
            }

            var body = Child(go.transform, "Body", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = new Mesh { name = "Body" };
            body.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            return avatar;
        }

        /// <summary>A stand-in gun lying at the origin, ready to be put into a receiver.</summary>
        public static InteractableHost SpawnGun(string name)
        {
            var gun = new GameObject("Gun " + name);
            gun.AddComponent<WeaponSlot>();
            return gun.AddComponent<InteractableHost>();
        }

        private static Transform AddContainer(PhysicsRig physics, Transform joint, BodyRegion region, Vector3 offset, Vector3 euler, SlotType accepts)
        {
            var container = Child(joint, region.ToString(), offset);
            container.localRotation = Quaternion.Euler(euler);
            container.gameObject.AddComponent<SlotContainer>().bodyRegion = region;
            container.gameObject.AddComponent<MarrowEntity>();
            container.gameObject.AddComponent<MarrowBody>();
            container.gameObject.AddComponent<Rigidbody>();
            container.gameObject.AddComponent<ConfigurableJoint>();
            Child(container, "Strap", new Vector3(0f, 0.05f, 0f)).gameObject.AddComponent<InteractableHost>();
            AddReceiver(container, accepts);
            physics.BodySlots.Add((container, offset));
            return container;
        }

        private static void AddReceiver(Transform container, SlotType accepts)
        {
            var receiver = Child(container, "Receiver " + accepts, Vector3.zero);
            receiver.gameObject.AddComponent<InventorySlotReceiver>().slotType = accepts;
            AddTrigger(receiver);
        }

        private static void AddTrigger(Transform holder)
        {
            var trigger = holder.gameObject.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 0.12f;
        }

        private static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = localPosition;
            return t;
        }
    }
}
