/*
 * Scans a rig for inventory slot receivers and ammo receivers and groups them by a resolved target
 * transform into HolsterSlot entries in the shared Slots list. It also provides lookup by id or by
 * receiver. Scan gives provisional ids taken from body regions or object names.
 * AssignLocationNames later replaces non-extra ids with location-based ones once calibration is
 * available. LegacyId keeps the scan-time id so Migrate can re-key layout entries saved under it.
 * Mirror partners and sides are derived from side tokens in ids, and Prettify turns ids into
 * readable titles.
 */
using System.Collections.Generic;
using System;
using System.Text;
using CustomHolsters.Layouts;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace CustomHolsters.Holsters
{
    /// Discovers the rig's holster/pouch slots from InventorySlotReceivers.
    /// Receivers sharing a slot root (back has a left and right receiver) are
    /// merged into one holster.
    public static class HolsterRegistry
    {
        /// <summary>
        /// Shared list that Scan rebuilds from scratch. Applier and naming code iterate it
        /// directly.
        /// </summary>
        public static readonly List<HolsterSlot> Slots = new List<HolsterSlot>();

        public static RigManager Rig { get; private set; }

        // True once location IDs have been assigned.
        public static bool NamesAssigned { get; private set; }

        public static bool Ready => Rig != null && Slots.Count > 0;

        /// <summary>
        /// Linear scan that returns the first slot whose id matches exactly.
        /// </summary>
        public static HolsterSlot Find(string id)
        {
            foreach (HolsterSlot s in Slots)
            {
                if (s.Id == id)
                {
                    return s;
                }
            }
            return null;
        }

        public static HolsterSlot FindByReceiver(InventorySlotReceiver receiver)
        {
            if (receiver == null)
            {
                return null;
            }
            foreach (HolsterSlot s in Slots)
            {
                if (s.Holds(receiver))
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// With restore, each valid slot gets its vanilla pose and a grab radius of 1. Exceptions
        /// are ignored per slot, so one failure does not stop the rest. Extras are then destroyed
        /// and all registry state is reset.
        /// </summary>
        public static void Clear(bool restore)
        {
            if (restore)
            {
                foreach (HolsterSlot s in Slots)
                {
                    try
                    {
                        if (s.IsValid)
                        {
                            s.RestoreVanilla();
                            s.ApplyGrabRadius(1f);
                        }
                    }
                    catch (Exception) { }
                }
            }
            ExtraHolsters.DestroyAll(Slots);
            Slots.Clear();
            Rig = null;
            NamesAssigned = false;
        }

        public static void Scan(RigManager rig)
        {
            Clear(false);
            if (rig == null)
            {
                return;
            }
            Rig = rig;
            // Keyed by the target's native pointer, so every receiver under the same container
            // merges into one slot.
            Dictionary<IntPtr, HolsterSlot> byTarget = new Dictionary<IntPtr, HolsterSlot>();
            Dictionary<string, int> idCounts = new Dictionary<string, int>();

            // The true argument includes receivers on inactive objects.
            var receivers = rig.GetComponentsInChildren<InventorySlotReceiver>(true);
            for (int i = 0; i < receivers.Length; i++)
            {
                InventorySlotReceiver receiver = receivers[i];
                if (receiver == null)
                {
                    continue;
                }
                Transform target = ResolveTarget(receiver.transform, rig.transform, out string baseId);
                if (!byTarget.TryGetValue(target.Pointer, out HolsterSlot slot))
                {
                    slot = CreateSlot(target, baseId, idCounts, false);
                    byTarget[target.Pointer] = slot;
                }
                slot.Receivers.Add(receiver);
            }

            var pouches = rig.GetComponentsInChildren<InventoryAmmoReceiver>(true);
            for (int i = 0; i < pouches.Length; i++)
            {
                InventoryAmmoReceiver pouch = pouches[i];
                if (pouch == null)
                {
                    continue;
                }
                Transform target = ResolveTarget(pouch.transform, rig.transform, out _);
                // A pouch creates a slot only for a target no receiver has already claimed.
                // Pouches are never added to Receivers.
                if (!byTarget.ContainsKey(target.Pointer))
                {
                    HolsterSlot slot = CreateSlot(target, "AmmoPouch", idCounts, true);
                    byTarget[target.Pointer] = slot;
                }
            }

            // Vanilla poses and triggers are captured only after every slot exists.
            for (int i = 0; i < Slots.Count; i++)
            {
                HolsterSlot slot = Slots[i];
                slot.CaptureVanilla();
                slot.CollectTriggers();
            }

            Core.Log.Msg("Found " + Slots.Count + " holsters: " + string.Join(", ", Slots.ConvertAll(s => s.Id)));
        }

        /// Assigns body-location IDs from each slot's vanilla world position,
        /// now that the avatar pose is known.
        public static void AssignLocationNames()
        {
            // Needs calibration. Skipped slots keep their previous id, and NamesAssigned is set
            // even if no slot was renamed.
            if (!AnchorResolver.IsCalibrated)
            {
                return;
            }
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (HolsterSlot s in Slots)
            {
                if (!s.IsValid || s.IsExtra)
                {
                    continue;
                }
                string name = s.IsAmmoPouch ? "Ammo Pouch" : LocationNamer.Describe(s.VanillaWorldPosition);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                // Repeated locations are numbered: the second "Left Hip" becomes "Left Hip 2",
                // with id "LeftHip2", which is the display name without spaces.
                counts.TryGetValue(name, out int n);
                n = counts[name] = n + 1;
                s.Id = (s.DisplayName = n == 1 ? name : name + " " + n).Replace(" ", "");
            }
            NamesAssigned = true;
            List<string> names = new List<string>();
            foreach (HolsterSlot s in Slots)
            {
                names.Add(s.DisplayName);
            }
            Core.Log.Msg("Holster names: " + string.Join(", ", names));
        }

        /// Re-keys pre-naming layout entries to the assigned location IDs by
        /// their legacy id. Returns true if anything changed.
        public static bool Migrate(HolsterLayout layout)
        {
            if (layout == null || !NamesAssigned)
            {
                return false;
            }
            bool changed = false;
            foreach (HolsterSlot s in Slots)
            {
                if (s.IsExtra || string.IsNullOrEmpty(s.LegacyId) || s.LegacyId == s.Id)
                {
                    continue;
                }
                // An entry already stored under the new id wins, and in that case the legacy entry
                // is left where it is.
                if (layout.Holsters.TryGetValue(s.LegacyId, out HolsterPlacement p) && !layout.Holsters.ContainsKey(s.Id))
                {
                    layout.Holsters[s.Id] = p;
                    layout.Holsters.Remove(s.LegacyId);
                    changed = true;
                }
            }
            return changed;
        }

        public static void RecaptureVanilla()
        {
            foreach (HolsterSlot s in Slots)
            {
                if (s.IsValid)
                {
                    s.CaptureVanilla();
                }
            }
        }

        /// Counterpart slot for mirror-edit (e.g. LegLf -> LegRt). Null if the
        /// id has no side token or the partner doesn't exist.
        public static HolsterSlot FindMirrorPartner(HolsterSlot slot)
        {
            if (slot == null)
            {
                return null;
            }
            string partnerId = MirrorId(slot.Id);
            if (partnerId == slot.Id)
            {
                return null;
            }
            return Find(partnerId);
        }

        /// <summary>
        /// The first pair with either token present wins, and every occurrence of that token is
        /// swapped. For example, "LegLf" becomes "LegRt" and "Hip_L" becomes "Hip_R". An id with no
        /// token is returned unchanged, which FindMirrorPartner treats as having no partner.
        /// </summary>
        public static string MirrorId(string id)
        {
            string[,] pairs = new string[,]
            {
                { "Lf", "Rt" },
                { "Left", "Right" },
                { "_L", "_R" },
                { ".L", ".R" }
            };
            for (int i = 0; i < pairs.GetLength(0); i++)
            {
                string a = pairs[i, 0];
                string b = pairs[i, 1];
                if (id.Contains(a))
                {
                    return id.Replace(a, b);
                }
                if (id.Contains(b))
                {
                    return id.Replace(b, a);
                }
            }
            return id;
        }

        /// -1 = left, 1 = right, 0 = neither.
        public static int SideOf(string id)
        {
            // Left tokens are tested first, so an id holding both sides counts as left. Unlike
            // MirrorId, "_L" and "_R" count here only at the end of the id.
            if (id.Contains("Lf") || id.Contains("Left") || id.EndsWith("_L"))
            {
                return -1;
            }
            if (id.Contains("Rt") || id.Contains("Right") || id.EndsWith("_R"))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Duplicate base ids get "#n": the second "BackLf" becomes "BackLf#2". LegacyId keeps this
        /// scan-time id.
        /// </summary>
        private static HolsterSlot CreateSlot(Transform target, string baseId, Dictionary<string, int> idCounts, bool ammo)
        {
            idCounts.TryGetValue(baseId, out int n);
            n = idCounts[baseId] = n + 1;
            string id = n == 1 ? baseId : baseId + "#" + n;
            HolsterSlot slot = new HolsterSlot
            {
                Id = id,
                LegacyId = id,
                DisplayName = Prettify(id),
                Target = target,
                IsAmmoPouch = ammo
            };
            Slots.Add(slot);
            return slot;
        }

        /// <summary>
        /// Walks up from the receiver toward the rig root to find the nearest SlotContainer and
        /// names it by its body region. An undefined enum value prints as a number, so an empty or
        /// digit-led name falls back to the cleaned object name. With no container, the receiver
        /// itself is the target.
        /// </summary>
        private static Transform ResolveTarget(Transform receiver, Transform rigRoot, out string id)
        {
            Transform t = receiver;
            while (t != null && t != rigRoot)
            {
                SlotContainer container = t.GetComponent<SlotContainer>();
                if (container != null)
                {
                    id = container.bodyRegion.ToString();
                    if (string.IsNullOrEmpty(id) || char.IsDigit(id[0]))
                    {
                        id = Clean(container.gameObject.name);
                    }
                    return container.transform;
                }
                t = t.parent;
            }
            id = Clean(receiver.gameObject.name);
            return receiver;
        }

        /// <summary>
        /// Keeps only letters, digits and underscores, and gives "Holster" if nothing remains.
        /// </summary>
        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "Holster";
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsLetterOrDigit(c) || c == '_')
                {
                    sb.Append(c);
                }
            }
            if (sb.Length <= 0)
            {
                return "Holster";
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits off any "#n" suffix, turns an ending of Lf, Rt or Ct into a leading side word,
        /// splits camel case and turns underscores into spaces. For example, "ThighLf#2" becomes
        /// "Left Thigh #2". Titles containing " Side" have it renamed to " Hip".
        /// </summary>
        public static string Prettify(string id)
        {
            string s = id;
            string suffix = "";
            int hash = id.IndexOf('#');
            if (hash >= 0)
            {
                s = id.Substring(0, hash);
                suffix = " " + id.Substring(hash);
            }
            if (s == "AmmoPouch")
            {
                return "Ammo Pouch" + suffix;
            }
            string prefix = "";
            if (s.EndsWith("Lf"))
            {
                prefix = "Left ";
                s = s.Substring(0, s.Length - 2);
            }
            else if (s.EndsWith("Rt"))
            {
                prefix = "Right ";
                s = s.Substring(0, s.Length - 2);
            }
            else if (s.EndsWith("Ct"))
            {
                prefix = "Center ";
                s = s.Substring(0, s.Length - 2);
            }
            StringBuilder outSb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '_')
                {
                    outSb.Append(' ');
                    continue;
                }
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(s[i - 1]) && s[i - 1] != '_')
                {
                    outSb.Append(' ');
                }
                outSb.Append(c);
            }
            string title = (prefix + outSb.ToString().Trim()).Trim();
            if (title.EndsWith(" Side"))
            {
                title = title.Replace(" Side", " Hip");
            }
            if (title == "Left Side")
            {
                title = "Left Hip";
            }
            if (title == "Right Side")
            {
                title = "Right Hip";
            }
            return title + suffix;
        }
    }
}
