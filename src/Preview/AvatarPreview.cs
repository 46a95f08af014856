using System.Collections.Generic;
using BoneLib;
using CustomHolsters.Holsters;
using CustomHolsters.Layouts;
using CustomHolsters.Menu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace CustomHolsters.Preview
{
    /// <summary>
    /// A pedestal of the CURRENT local avatar, rendered next to the player with one small
    /// marker per holster.
    ///
    /// The copy is built once from the real avatar and scaled and rotated as one
    /// object - so scale and rotation are a single transform each.
    /// </summary>
    public static class AvatarPreview
    {
        /// <summary>
        /// The front notch and live gizmo reuse the selected colour.
        /// </summary>
        private static readonly Color SelectedColor = new Color(1.0f, 0.85f, 0.1f, 1f);   // yellow
        private static readonly Color MovedColor = new Color(0.1f, 0.85f, 1.0f, 1f);      // cyan
        private static readonly Color VanillaColor = new Color(0.85f, 0.85f, 0.85f, 1f);  // grey
        private static readonly Color AmmoColor = new Color(1.0f, 0.5f, 0.15f, 1f);       // orange
        private static readonly Color ExtraColor = new Color(0.3f, 0.9f, 0.3f, 1f);       // green
        private static readonly Color DiscColor = new Color(0.15f, 0.17f, 0.2f, 1f);

        /// <summary>Meshes baked out of the game's skinned renderers, destroyed with the preview.</summary>
        private static readonly List<Mesh> _bakedMeshes = new List<Mesh>();

        private static GameObject _root;
        private static Transform _turntable;
        private static Transform _model;

        private static GameObject _liveGizmo;
        private static Transform _liveGizmoTarget;

        /// <summary>
        /// Fallback standing height in metres, used when the avatar reports 0.1 m or less; sizes
        /// below are scaled relative to it.
        /// </summary>
        private static float _avatarHeight = AnchorResolver.ReferenceHeight;
        private static float _modelScale = 1f;

        private static float _yaw;
        private static float _pitch;

        public static bool AutoSpin;
        public static bool IsVisible => _root != null;

        /// <summary>Holster id -> marker.</summary>
        private static readonly Dictionary<string, Marker> _markers = new Dictionary<string, Marker>();

        /// <summary>Captured during Rebuild, in avatar-local space, so Tick never touches avatar bones.</summary>
        private static readonly Dictionary<string, Vector3> _vanillaPos = new Dictionary<string, Vector3>();
        /// <summary>
        /// Keyed by slot id; a slot with no entry here has its marker hidden.
        /// </summary>
        private static readonly Dictionary<string, Quaternion> _vanillaRot =
            new Dictionary<string, Quaternion>();
        /// <summary>
        /// Anchor arrays are indexed by the enum's int value, which assumes BodyAnchor values run
        /// 0..Count-1.
        /// </summary>
        private static readonly int AnchorCount = System.Enum.GetValues(typeof(BodyAnchor)).Length;
        private static readonly Vector3[] _anchorPos = new Vector3[AnchorCount];
        private static readonly Quaternion[] _anchorRot = new Quaternion[AnchorCount];
        private static readonly bool[] _anchorValid = new bool[AnchorCount];

        public static float Yaw => _yaw;

        /// <summary>Slot id the user is currently editing (drawn extra-large).</summary>
        public static string SelectedId;

        // ------------------------------------------------------------ visibility

        public static void SetVisible(bool visible)
        {
            if (visible)
                Rebuild();
            else
                Destroy();
        }

        /// <summary>Rebuilds the figure from current markers and the real avatar. Needs the
        /// avatar's bones, but Tick updates markers with none.</summary>
        public static void Rebuild()
        {
            // Always starts from nothing, so calling Rebuild repeatedly never stacks copies.
            Destroy();

            RigManager rig = Player.RigManager;
            Il2CppSLZ.VRMK.Avatar avatar = rig != null ? rig.avatar : null;
            // Markers resolve against calibrated anchors, so an uncalibrated rig cannot be drawn.
            if (avatar == null || !AnchorResolver.IsCalibrated)
            {
                HolsterMenuNotify("Load into a level with an avatar first.");
                return;
            }

            try
            {
                Transform src = avatar.transform;
                // A height of 0.1 m or less is treated as unknown.
                _avatarHeight = avatar.height > 0.1f ? avatar.height : AnchorResolver.ReferenceHeight;

                _root = new GameObject("[Custom Holsters] Preview");
                _turntable = new GameObject("Turntable").transform;
                _turntable.SetParent(_root.transform, false);
                _model = new GameObject("Model").transform;
                _model.SetParent(_turntable, false);

                // Baking must precede the scale below: offsets are taken in unscaled avatar-local
                // metres.
                BakeRenderers(src);
                BakeAnchorsAndVanilla(src);
                BuildDisc();
                BuildMarkers();

                // ONE scale, applied once.
                _modelScale = Mathf.Clamp(Settings.PreviewHeight.Value, 0.15f, 2.5f) / _avatarHeight;
                _model.localScale = Vector3.one * _modelScale;

                // Stand the figure on the disc, at feet.
                _model.localPosition = new Vector3(0f, -_avatarHeight * 0.5f * _modelScale, 0f);

                Recenter();
                ApplyRotation();
                UpdateMarkers();
            }
            catch (System.Exception ex)
            {
                Core.Log.Error($"Failed to build avatar preview: {ex}");
                // A partial build is removed so IsVisible never reports a half-made figure.
                Destroy();
            }
        }

        public static void Destroy()
        {
            if (_root != null)
                Object.Destroy(_root);
            _root = null;
            _turntable = null;
            _model = null;

            // Baked meshes are not owned by any GameObject, so they must be destroyed separately
            // or they leak.
            foreach (var mesh in _bakedMeshes)
                if (mesh != null)
                    Object.Destroy(mesh);
            _bakedMeshes.Clear();

            _markers.Clear();
            _vanillaPos.Clear();
            _vanillaRot.Clear();
            DestroyLiveGizmo();
        }

        /// <summary>Places the figure ~0.6 m in front of the player's head, facing them.</summary>
        public static void Recenter()
        {
            if (_root == null) return;

            Transform head = Player.Head;
            Vector3 pos = head != null ? head.position : Vector3.zero;
            // Flattened to the horizontal so looking up or down does not tilt the figure.
            Vector3 fwd = head != null ? Vector3.ProjectOnPlane(head.forward, Vector3.up) : Vector3.forward;
            // Looking straight up or down leaves almost no horizontal component, so world forward
            // is used instead.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();

            // 0.6 m ahead of the head and 0.3 m below it.
            Vector3 at = pos + fwd * 0.6f + Vector3.down * 0.3f;
            // Looks back along -fwd so the figure's front faces the player.
            _root.transform.SetPositionAndRotation(at, Quaternion.LookRotation(-fwd, Vector3.up));
        }

        public static void Rotate(float degrees)
        {
            _yaw = HolsterApplier.Wrap(_yaw + degrees);
            ApplyRotation();
        }

        /// <summary>Asymmetric placements (back, shoulders) are only readable from behind/above.</summary>
        public static void Tilt(float degrees)
        {
            // Clamped to ±75° so the figure never flips over the top.
            _pitch = Mathf.Clamp(_pitch + degrees, -75f, 75f);
            ApplyRotation();
        }

        public static void SetView(float yaw)
        {
            _yaw = yaw;
            _pitch = 0f;
            ApplyRotation();
        }

        // ------------------------------------------------------------ update

        public static void Tick()
        {
            if (_root == null)
            {
                DestroyLiveGizmo();
                return;
            }

            if (AutoSpin)
            {
                // Auto-spin turns at 30° per second, independent of frame rate.
                _yaw = HolsterApplier.Wrap(_yaw + 30f * Time.deltaTime);
                ApplyRotation();
            }

            try
            {
                UpdateMarkers();
                UpdateLiveGizmo();
            }
            catch (System.Exception ex) { Core.Log.Error($"Avatar preview update failed: {ex}"); Destroy(); }
        }

        // ------------------------------------------------------------ build

        /// <summary>
        /// Bakes every visible skinned mesh in the avatar into a static mesh, keeping its
        /// real materials, so the result reads as the actual avatar rather than a flat stand-in.
        /// </summary>
        private static void BakeRenderers(Transform src)
        {
            // Everything is expressed relative to the avatar root, so the copy is independent of
            // where the player stands.
            Quaternion inv = Quaternion.Inverse(src.rotation);
            Vector3 avatarPos = src.position;

            foreach (SkinnedMeshRenderer smr in src.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (smr == null || !smr.enabled || smr.sharedMesh == null) continue;
                Mesh baked = new Mesh();
                // The second argument bakes the renderer's scale into the vertices, so the static
                // copy is placed with unit scale.
                smr.BakeMesh(baked, true);
                _bakedMeshes.Add(baked);

                Transform t = smr.transform;
                // The material array is shared with the game, not copied, so the copy shows the
                // real materials.
                AddStatic("Baked " + smr.name, baked, smr.sharedMaterials,
                          inv * (t.position - avatarPos), inv * t.rotation, Vector3.one);
            }

            foreach (MeshRenderer mr in src.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (mr == null || !mr.enabled) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;

                Transform t = mr.transform;
                // Plain meshes carry no baked scale, so their world scale is applied to the
                // transform instead.
                AddStatic("Static " + mr.name, mf.sharedMesh, mr.sharedMaterials,
                          inv * (t.position - avatarPos), inv * t.rotation, t.lossyScale);
            }
        }

        private static void AddStatic(string name, Mesh mesh, Il2CppReferenceArray<Material> materials,
                                      Vector3 localPos, Quaternion localRot, Vector3 localScale)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_model, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            go.transform.localScale = localScale;
            // Layer 0 so the copy is not hidden or treated as game geometry by layer-based rules.
            go.layer = 0;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = materials;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            // Give the shader fallback a representative source shader.
            if (materials != null && materials.Length > 0 && materials[0] != null)
                PreviewMaterials.SetFallbackShader(materials[0].shader);
        }

        /// <summary>
        /// Captures every anchor FRAME and every vanilla holster pose in avatar-local space.
        ///
        /// Frames, not just positions: an anchored placement is stored as a rotated offset.
        /// </summary>
        private static void BakeAnchorsAndVanilla(Transform src)
        {
            Quaternion inv = Quaternion.Inverse(src.rotation);
            Vector3 avatarPos = src.position;

            foreach (BodyAnchor a in System.Enum.GetValues(typeof(BodyAnchor)))
            {
                int k = (int)a;
                _anchorValid[k] = AnchorResolver.TryGetFrame(a, out Vector3 pos, out Quaternion rot);
                if (!_anchorValid[k]) continue;
                // Anchors that fail to resolve are flagged invalid; placements on them fall back
                // to vanilla poses.
                _anchorPos[k] = inv * (pos - avatarPos);
                _anchorRot[k] = inv * rot;
            }

            foreach (var slot in HolsterRegistry.Slots)
            {
                if (!slot.IsValid) continue;
                _vanillaPos[slot.Id] = inv * (slot.VanillaWorldPosition - avatarPos);
                _vanillaRot[slot.Id] = inv * slot.VanillaWorldRotation;
            }
        }

        private static void BuildDisc()
        {
            float diameter = _avatarHeight * 0.45f;
            GameObject disc = Primitive(PrimitiveType.Cylinder, "Turntable Disc", _model);

            // Thin flat cylinder, slightly below the feet.
            disc.transform.localPosition = new Vector3(0f, -0.01f, 0f);
            disc.transform.localScale = new Vector3(diameter, 0.008f, diameter);
            SetColor(disc.GetComponent<Renderer>(), DiscColor);

            // A small marker at the front so rotation and tilt are readable.
            GameObject notch = Primitive(PrimitiveType.Cube, "Front Notch", _model);
            notch.transform.localPosition = new Vector3(0f, 0f, diameter * 0.5f);
            // Scaled to the avatar's height so the notch keeps the same size on the figure for any
            // avatar.
            notch.transform.localScale = new Vector3(0.04f, 0.012f, 0.06f) * (_avatarHeight / AnchorResolver.ReferenceHeight);
            SetColor(notch.GetComponent<Renderer>(), SelectedColor);
        }

        /// <summary>One ball per slot with a short axis gizmo, so the orientation
        /// of each holster is readable from the figure.</summary>
        private static void BuildMarkers()
        {
            foreach (var slot in HolsterRegistry.Slots)
            {
                // Also skips a duplicate slot id, so only the first slot with an id gets a marker.
                if (!slot.IsValid || _markers.ContainsKey(slot.Id)) continue;

                Marker m = new Marker();
                m.Root = new GameObject("Marker " + slot.Id);
                m.Root.transform.SetParent(_model, false);

                GameObject ball = Primitive(PrimitiveType.Sphere, "Ball", m.Root.transform);
                m.Ball = ball.GetComponent<Renderer>();

                // x = red, y = green, z = blue.
                AddAxis(m.Root.transform, Vector3.right, new Color(1f, 0.25f, 0.25f));
                AddAxis(m.Root.transform, Vector3.up, new Color(0.3f, 1f, 0.3f));
                AddAxis(m.Root.transform, Vector3.forward, new Color(0.3f, 0.5f, 1f));

                _markers[slot.Id] = m;
            }
        }

        private static void AddAxis(Transform parent, Vector3 dir, Color color)
        {
            GameObject axis = Primitive(PrimitiveType.Cube, "Axis", parent);
            // Each bar is 1.8 units long and offset by 0.9 units, so it starts at the ball's
            // centre.
            axis.transform.localPosition = dir * 0.9f;
            Vector3 s = new Vector3(0.15f, 0.15f, 0.15f);
            if (dir.x != 0) s.x = 1.8f;
            if (dir.y != 0) s.y = 1.8f;
            if (dir.z != 0) s.z = 1.8f;
            axis.transform.localScale = s;
            SetColor(axis.GetComponent<Renderer>(), color);
        }

        private static void ApplyRotation()
        {
            if (_turntable != null)
                _turntable.localRotation = Quaternion.Euler(_pitch, _yaw, 0f);
        }

        private static void UpdateMarkers()
        {
            HolsterLayout layout = LayoutManager.Current;
            // Size relative to the avatar so markers stay a readable constant size on the figure.
            float markerSize = 0.035f * (_avatarHeight / AnchorResolver.ReferenceHeight);

            foreach (var slot in HolsterRegistry.Slots)
            {
                if (!_markers.TryGetValue(slot.Id, out Marker m) || m.Root == null) continue;

                // With the master switch off every marker shows its vanilla spot, matching the
                // real holsters.
                HolsterPlacement p = layout != null && Settings.Enabled.Value
                    ? layout.Get(slot.Id) : null;
                // A placement on an anchor that did not resolve is shown at its vanilla pose
                // instead.
                bool moved = p != null && p.Moved && _anchorValid[(int)p.Anchor];

                // Resolved in avatar-local space; the marker is parented to the model, so its
                // orientation is automatically the orientation the figure will show.
                Vector3 mp;
                Quaternion mr;
                if (moved)
                {
                    int a = (int)p.Anchor;
                    // Same maths as the applied holster: the offset is mapped by the body fit,
                    // scaled by OffsetScale and rotated into the anchor frame.
                    mp = _anchorPos[a] + _anchorRot[a] * HolsterApplier.LocalOffset(p);
                    mr = _anchorRot[a] * Quaternion.Euler(p.Rotation.ToVector3());
                }
                else if (!_vanillaPos.TryGetValue(slot.Id, out mp) ||
                         !_vanillaRot.TryGetValue(slot.Id, out mr))
                {
                    m.Root.SetActive(false);
                    continue;
                }

                bool selected = slot.Id == SelectedId;

                m.Root.SetActive(true);
                m.Root.transform.localPosition = mp;
                m.Root.transform.localRotation = mr;
                // The selected marker is drawn 1.7 times as large.
                m.Root.transform.localScale = Vector3.one * markerSize * (selected ? 1.7f : 1f);

                Color c = selected ? SelectedColor
                    : slot.IsExtra ? ExtraColor
                    : moved ? MovedColor
                    : slot.IsAmmoPouch ? AmmoColor
                    : VanillaColor;

                // The colour key avoids reassigning the material every frame; it starts at -1 so
                // the first pass always sets it.
                int key = selected ? 0 : slot.IsExtra ? 4 : moved ? 1 : slot.IsAmmoPouch ? 2 : 3;
                if (m.ColorKey != key)
                {
                    m.ColorKey = key;
                    SetColor(m.Ball, c);
                }
            }
        }

        /// <summary>A gizmo on the real holster, parented to it so it rides rigidly with it.</summary>
        private static void UpdateLiveGizmo()
        {
            HolsterSlot slot = string.IsNullOrEmpty(SelectedId) ? null : HolsterRegistry.Find(SelectedId);
            if (!Settings.ShowLiveGizmo.Value || slot == null || !slot.IsValid)
            {
                DestroyLiveGizmo();
                return;
            }

            // Recreated when the selection moves to another holster or the old target was
            // destroyed.
            if (_liveGizmo == null || _liveGizmoTarget != slot.Target)
            {
                DestroyLiveGizmo();
                _liveGizmoTarget = slot.Target;
                _liveGizmo = new GameObject("[Custom Holsters] Live Gizmo");
                _liveGizmo.transform.SetParent(slot.Target, false);

                GameObject ball = Primitive(PrimitiveType.Sphere, "Ball", _liveGizmo.transform);
                SetColor(ball.GetComponent<Renderer>(), SelectedColor);
                AddAxis(_liveGizmo.transform, Vector3.right, new Color(1f, 0.25f, 0.25f));
                AddAxis(_liveGizmo.transform, Vector3.up, new Color(0.3f, 1f, 0.3f));
                AddAxis(_liveGizmo.transform, Vector3.forward, new Color(0.3f, 0.5f, 1f));
            }

            // Keep a constant world size even under a scaled avatar.
            float lossy = Mathf.Max(slot.Target.lossyScale.x, 0.0001f);
            _liveGizmo.transform.localPosition = Vector3.zero;
            _liveGizmo.transform.localRotation = Quaternion.identity;
            _liveGizmo.transform.localScale = Vector3.one * (0.03f / lossy);
        }

        private static void DestroyLiveGizmo()
        {
            if (_liveGizmo != null) Object.Destroy(_liveGizmo);
            _liveGizmo = null;
            _liveGizmoTarget = null;
        }

        private static GameObject Primitive(PrimitiveType type, string name, Transform parent)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;

            // Pure display aid; no collider.
            Collider col = go.GetComponent<Collider>();
            // Removed immediately, not at frame end, so the collider can never touch physics for a
            // frame.
            if (col != null) Object.DestroyImmediate(col);

            go.transform.SetParent(parent, false);
            go.layer = 0;

            Renderer r = go.GetComponent<Renderer>();
            if (r != null)
            {
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            return go;
        }

        /// <summary>Solid color via the pooled material cache - see PreviewMaterials.</summary>
        private static void SetColor(Renderer renderer, Color color)
        {
            if (renderer == null) return;
            Material m = PreviewMaterials.Get(color);
            // A null material from the cache leaves the renderer's current material in place.
            if (m != null) renderer.sharedMaterial = m;
        }

        private static void HolsterMenuNotify(string message)
        {
            HolsterMenu.Notify(message, warning: true, seconds: 2.5f);
        }

        // ------------------------------------------------------------ types

        private sealed class Marker
        {
            public GameObject Root;
            public Renderer Ball;
            /// <summary>
            /// -1 matches no colour key, forcing the first SetColor.
            /// </summary>
            public int ColorKey = -1;
        }
    }
}
