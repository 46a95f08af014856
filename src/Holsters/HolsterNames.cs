/*
 * Resolves, stores and sanitizes holster names kept in the current layout, and builds the text and
 * color for each holster list entry. Extras keep their name on the layout's ExtraHolster entry,
 * and built-in slots keep theirs on the placement's Label. Set cleans and de-duplicates a name
 * before storing it, then returns whatever Resolve now yields. Uniqueness is checked against every
 * registered slot's resolved name and against layout extras that have no live slot.
 */
using System.Collections.Generic;
using System.Text;
using CustomHolsters.Layouts;
using UnityEngine;

namespace CustomHolsters.Holsters
{
    /// Display names for holsters: the vanilla location name unless the player
    /// renames it.
    public static class HolsterNames
    {
        /// <summary>
        /// Maximum length enforced by Clean.
        /// </summary>
        public const int MaxLength = 28;

        /// <summary>
        /// Lookup order is the extra's stored name, then the placement label, then the slot's
        /// display name, then its id. A null slot gives "-".
        /// </summary>
        public static string Resolve(HolsterSlot slot)
        {
            if (slot == null)
            {
                return "-";
            }
            HolsterLayout layout = LayoutManager.Current;
            if (layout != null)
            {
                if (slot.IsExtra && layout.Extras.TryGetValue(slot.Id, out ExtraHolster extra))
                {
                    if (!string.IsNullOrWhiteSpace(extra?.Name))
                    {
                        return extra.Name;
                    }
                }
                HolsterPlacement p = layout.Get(slot.Id);
                if (p != null && !string.IsNullOrWhiteSpace(p.Label))
                {
                    return p.Label;
                }
            }
            return slot.DisplayName ?? slot.Id;
        }

        /// <summary>
        /// Extras always count as custom-named, and built-in slots only when their label is
        /// non-blank.
        /// </summary>
        public static bool HasCustomName(HolsterSlot slot)
        {
            HolsterLayout layout = LayoutManager.Current;
            if (slot == null || layout == null)
            {
                return false;
            }
            if (slot.IsExtra)
            {
                return true;
            }
            HolsterPlacement p = layout.Get(slot.Id);
            return !string.IsNullOrWhiteSpace(p?.Label);
        }

        /// Set (or clear, with blank) a display name; vanilla slots fall back to
        /// their location name when cleared. Returns the resolved name.
        public static string Set(HolsterSlot slot, string name)
        {
            HolsterLayout layout = LayoutManager.Current;
            if (slot == null || layout == null)
            {
                return null;
            }
            // Blank input cleans to "", which is the clearing case.
            name = Clean(name);
            if (name.Length > 0)
            {
                // Passing this slot as the exception lets a holster keep its own name without
                // gaining a suffix.
                name = Unique(name, slot);
            }
            if (slot.IsExtra)
            {
                // A missing extra entry returns null without marking the layout edited.
                if (!layout.Extras.TryGetValue(slot.Id, out ExtraHolster extra) || extra == null)
                {
                    return null;
                }
                // Clearing an extra's name gives it its kind's default name, made unique.
                extra.Name = name.Length > 0 ? name : Unique(ExtraKinds.DefaultName(extra.Kind), slot);
            }
            else
            {
                HolsterPlacement p = layout.GetOrCreate(slot.Id);
                p.Label = name.Length > 0 ? name : null;
            }
            LayoutManager.MarkEdited();
            return Resolve(slot);
        }

        /// A name no other holster currently uses, comparing ignoring case.
        public static string Unique(string name, HolsterSlot except)
        {
            if (!Taken(name, except))
            {
                return name;
            }
            // Suffixes start at 2, so a taken "Pistol" becomes "Pistol 2", then "Pistol 3". If
            // every candidate is taken, the name is returned unchanged.
            for (int i = 2; i < 100000; i++)
            {
                string candidate = name + " " + i;
                if (!Taken(candidate, except))
                {
                    return candidate;
                }
            }
            return name;
        }

        /// <summary>
        /// Compares case-insensitively with each other registered slot's resolved name, then with
        /// layout extras that have no registered slot.
        /// </summary>
        private static bool Taken(string name, HolsterSlot except)
        {
            foreach (HolsterSlot s in HolsterRegistry.Slots)
            {
                if (s != except && string.Equals(Resolve(s), name, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            HolsterLayout layout = LayoutManager.Current;
            if (layout != null)
            {
                foreach (KeyValuePair<string, ExtraHolster> kv in layout.Extras)
                {
                    if (except != null && kv.Key == except.Id)
                    {
                        continue;
                    }
                    if (HolsterRegistry.Find(kv.Key) != null)
                    {
                        continue; // a live slot; handled above under its own name
                    }
                    if (string.Equals(kv.Value?.Name, name, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// Single line, no whitespace runs, bounded length.
        public static string Clean(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            bool lastSpace = false;
            string trimmed = name.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // Drops non-whitespace control characters, double quotes and backslashes. Runs of
                // any whitespace, including tabs and newlines, collapse to one space, so "a\t\tb"
                // becomes "a b".
                if ((char.IsControl(c) && !char.IsWhiteSpace(c)) || c == '"' || c == '\\')
                {
                    continue;
                }
                if (char.IsWhiteSpace(c))
                {
                    if (!lastSpace)
                    {
                        sb.Append(' ');
                    }
                    lastSpace = true;
                    continue;
                }
                sb.Append(c);
                lastSpace = false;
            }
            string result = sb.ToString().Trim();
            if (result.Length > MaxLength)
            {
                // Trims again after truncation so a cut cannot leave a trailing space.
                result = result.Substring(0, MaxLength).Trim();
            }
            return result;
        }

        /// Body location name at the holster's current position.
        public static string Location(HolsterSlot slot)
        {
            // Needs calibration, and any exception while computing the pose or the name yields
            // null.
            if (slot == null || !slot.IsValid || !AnchorResolver.IsCalibrated)
            {
                return null;
            }
            try
            {
                HolsterApplier.GetCurrentWorldPose(slot, out Vector3 pos, out _);
                return LocationNamer.Describe(pos);
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// Holster list line: custom name with location in parens, the vanilla
        /// location name, or the internal id for unnamed extras. "+" prefix for
        /// extras; truncated to maxLength.
        public static string ListLabel(HolsterSlot slot, int maxLength = 40)
        {
            // A custom name gains its location in parentheses unless the two match, and extras
            // gain "+ ". For example, this gives "+ Pistol (Left Hip)". An overlong label keeps
            // maxLength - 1 characters plus "~", so its length is exactly maxLength.
            string label = Resolve(slot);
            string location = Location(slot);
            if (HasCustomName(slot) && !string.IsNullOrEmpty(location) && !string.Equals(location, label, System.StringComparison.OrdinalIgnoreCase))
            {
                label = label + " (" + location + ")";
            }
            if (slot.IsExtra)
            {
                label = "+ " + label;
            }
            if (label.Length > maxLength)
            {
                label = label.Substring(0, maxLength - 1) + "~";
            }
            return label;
        }

        /// List colors: "+" extras, ammo pouches, moved holsters.
        public static Color ListColor(HolsterSlot slot)
        {
            // The first match wins: extra, then ammo pouch, then moved, then the default grey.
            if (slot.IsExtra)
            {
                return new Color(0.45f, 1f, 0.55f);
            }
            if (slot.IsAmmoPouch)
            {
                return new Color(1f, 0.6f, 0.3f);
            }
            HolsterPlacement p = LayoutManager.Current?.Get(slot.Id);
            if (p != null && p.Moved)
            {
                return new Color(0.35f, 0.85f, 1f);
            }
            return new Color(0.8f, 0.8f, 0.85f);
        }

        /// <summary>
        /// Fixed suggestion list, not referenced by the methods in this file.
        /// </summary>
        public static readonly string[] QuickNames = new string[]
        {
            "Pistol",
            "Backup Pistol",
            "Rifle",
            "Shotgun",
            "SMG",
            "Sniper",
            "Primary",
            "Secondary",
            "Melee",
            "Knife",
            "Grenades",
            "Medkit",
            "Tool",
            "Gadget",
            "Spare Gun",
            "Quick Draw"
        };
    }
}
