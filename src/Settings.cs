/*
 * Declares the mod's MelonPreferences category and its entries, which other code reads through
 * these static fields once Init has run. Init creates each entry with a default value, a display
 * name and a description, and values already saved in the preferences file take precedence over
 * the defaults. A stored config version below CurrentConfigVersion triggers a one-time migration
 * that turns ShareWithEveryone on, stamps the current version and saves.
 */
using MelonLoader;

namespace CustomHolsters
{
    public static class Settings
    {
        /// <summary>
        /// Null until Init runs; Save checks for this and does nothing before then.
        /// </summary>
        private static MelonPreferences_Category _category;

        /// <summary>
        /// All entries stay null until Init, so they can be read only after it.
        /// </summary>
        public static MelonPreferences_Entry<bool> Enabled;
        public static MelonPreferences_Entry<string> DefaultLayout;
        public static MelonPreferences_Entry<bool> AutoLoadAvatarLayouts;
        public static MelonPreferences_Entry<bool> AutoSave;
        public static MelonPreferences_Entry<bool> ReseatHolsteredItems;
        public static MelonPreferences_Entry<bool> ShowLiveGizmo;
        public static MelonPreferences_Entry<bool> CopyHandRotation;
        public static MelonPreferences_Entry<float> PreviewHeight;
        public static MelonPreferences_Entry<bool> ExtrasInFusion;
        public static MelonPreferences_Entry<bool> ShareWithEveryone;
        public static MelonPreferences_Entry<bool> NotifyAvatarFit;
        /// <summary>
        /// Version of the stored settings, compared with CurrentConfigVersion in Init.
        /// </summary>
        public static MelonPreferences_Entry<int> ConfigVersion;

        /// <summary>
        /// Raising this constant reruns the migration block for every config saved with a lower
        /// version.
        /// </summary>
        public const int CurrentConfigVersion = 3;

        public static void Init()
        {
            // "CustomHolsters" identifies the category in the preferences file; the second
            // argument is only its display name.
            _category = MelonPreferences.CreateCategory("CustomHolsters", "Custom Holsters");

            Enabled = _category.CreateEntry("Enabled", true, "Enabled",
                "Master switch. When off, every holster returns to its vanilla BONELAB position and added holsters are removed.");
            DefaultLayout = _category.CreateEntry("DefaultLayout", "Default", "Default Layout",
                "Layout used for any avatar that has no layout bound to it.");
            AutoLoadAvatarLayouts = _category.CreateEntry("AutoLoadAvatarLayouts", true, "Auto-Load Avatar Layouts",
                "Automatically switch to the layout bound to an avatar when you change into it.");
            AutoSave = _category.CreateEntry("AutoSave", true, "Auto-Save",
                "Save the active layout automatically a moment after each edit.");
            ReseatHolsteredItems = _category.CreateEntry("ReseatHolsteredItems", true, "Re-seat Holstered Items",
                "After moving a holster, re-insert whatever it holds so the item jumps to the new spot. "
                + "Inside Fusion lobbies the mod re-seats only when needed for sharing.");
            ShowLiveGizmo = _category.CreateEntry("ShowLiveGizmo", true, "Show Live Gizmo",
                "Show a yellow pin above the real holster you are editing.");
            CopyHandRotation = _category.CreateEntry("CopyHandRotation", false, "Copy Hand Rotation",
                "When placing a holster at your hand, also copy the hand's rotation.");
            PreviewHeight = _category.CreateEntry("PreviewHeight", 0.6f, "Preview Height",
                "Height in meters of the 3D avatar preview figure.");
            ExtrasInFusion = _category.CreateEntry("ExtrasInFusion", true, "Added Holsters In Fusion",
                "Keep holsters you added working inside Fusion lobbies. Everyone (with or without the mod) "
                + "sees what's in them.");
            ShareWithEveryone = _category.CreateEntry("ShareWithEveryone", true, "Show Holsters To Everyone",
                "In Fusion lobbies, players WITHOUT Custom Holsters also see items in your moved holsters "
                + "where you put them.");
            NotifyAvatarFit = _category.CreateEntry("NotifyAvatarFit", true, "Avatar Fit Popup",
                "Show a popup when your holsters are re-fitted to a new avatar.");
            // The default is the current version, so a fresh config starts current and skips
            // migration; only a stored lower number, e.g. 2, enters the block below.
            ConfigVersion = _category.CreateEntry("ConfigVersion", CurrentConfigVersion, "Config Version",
                "Used by the mod to update old settings. Don't change.");

            if (ConfigVersion.Value < CurrentConfigVersion)
            {
                // Overwrites the user's stored choice, so every upgraded config ends up with
                // sharing on.
                ShareWithEveryone.Value = true;
                ConfigVersion.Value = CurrentConfigVersion;
                Save();
            }
        }

        public static void Save()
        {
            // The false argument saves without printing a log message; a call before Init does
            // nothing.
            _category?.SaveToFile(false);
        }
    }
}
