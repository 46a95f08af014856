/*
 * Registers the mod's user preferences under one MelonPreferences category and exposes each entry
 * as a static field that other code reads directly. Init must run before any of those reads, which
 * is why Core calls it first on initialize, and Save writes the category back to file.
 */
using MelonLoader;

namespace CustomHolsters
{
    public static class Settings
    {
        private static MelonPreferences_Category _category;

        /// <summary>
        /// Null until Init runs. When false, the preview's marker update ignores the current layout
        /// and draws every holster at its captured vanilla pose.
        /// </summary>
        public static MelonPreferences_Entry<bool> Enabled;
        public static MelonPreferences_Entry<string> DefaultLayout;
        public static MelonPreferences_Entry<bool> AutoLoadAvatarLayouts;
        public static MelonPreferences_Entry<bool> AutoSave;
        public static MelonPreferences_Entry<bool> ReseatHolsteredItems;
        public static MelonPreferences_Entry<bool> ShowLiveGizmo;
        public static MelonPreferences_Entry<bool> CopyHandRotation;
        /// <summary>
        /// The preview clamps this to 0.15–2.5 and divides by the avatar's height to get one model
        /// scale, e.g. the default 0.6 on a 1.8 m avatar gives 0.333.
        /// </summary>
        public static MelonPreferences_Entry<float> PreviewHeight;

        public static void Init()
        {
            _category = MelonPreferences.CreateCategory("CustomHolsters", "Custom Holsters");

            Enabled = _category.CreateEntry("Enabled", true,
                "Enabled", "Master switch. When off, every holster returns to its vanilla BONELAB position.");

            DefaultLayout = _category.CreateEntry("DefaultLayout", "Default",
                "Default Layout", "Layout used for any avatar that has no layout bound to it.");

            AutoLoadAvatarLayouts = _category.CreateEntry("AutoLoadAvatarLayouts", true,
                "Auto-Load Avatar Layouts",
                "Automatically switch to the layout bound to an avatar when you change into it.");

            AutoSave = _category.CreateEntry("AutoSave", true,
                "Auto-Save", "Save the active layout automatically a moment after each edit.");

            ReseatHolsteredItems = _category.CreateEntry("ReseatHolsteredItems", true,
                "Re-seat Holstered Items",
                "After moving a holster, re-insert whatever it holds so the item " +
                "jumps to the new spot. Disabled automatically inside Fusion lobbies.");

            ShowLiveGizmo = _category.CreateEntry("ShowLiveGizmo", true,
                "Show Live Gizmo", "Draw a small marker on the real holster you are editing.");

            CopyHandRotation = _category.CreateEntry("CopyHandRotation", false,
                "Copy Hand Rotation",
                "When placing a holster at your hand, also copy the hand's rotation.");

            PreviewHeight = _category.CreateEntry("PreviewHeight", 0.6f,
                "Preview Height", "Height in meters of the 3D avatar preview figure.");
        }

        public static void Save()
        {
            // The null-conditional makes a call before Init do nothing instead of throwing.
            _category?.SaveToFile(false);
        }
    }
}
