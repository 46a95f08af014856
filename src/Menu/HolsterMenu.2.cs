/*
 * Builds and drives an in-game BoneMenu for editing holster placements, saved layouts, the avatar
 * preview and global settings, all held in static state on one class. Build runs once and creates
 * every page and element. It subscribes to LayoutManager events so labels and the load list follow
 * layout changes. Menu callbacks edit the current layout through HolsterApplier, LayoutManager,
 * Mirroring and Presets, then call the Refresh methods to rewrite labels and slider values.
 * OnRigReady refills the holster chooser after each rig rebuild. Tick, called each frame, runs the
 * delayed-action countdown and refreshes the status line every 1.5 seconds.
 */
using UnityEngine;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using CustomHolsters.Compat;
using CustomHolsters.Holsters;
using CustomHolsters.Layouts;
using CustomHolsters.Preview;

namespace CustomHolsters.Menu
{
    // In-game menu for moving holsters, managing saved layouts and the avatar
    // preview. Pages: Holster Editor, 3D Avatar Preview, Layouts, Settings & Resets.
    public static class HolsterMenu
    {
        // Colours.
        private static readonly Color Accent = new(0.35f, 0.85f, 1f, 1f);
        /// <summary>
        /// Gold marks the holster editor page, the current entry in the load list and the active
        /// layout label.
        /// </summary>
        private static readonly Color Gold = new(1f, 0.85f, 0.2f, 1f);
        private static readonly Color Soft = new(0.8f, 0.8f, 0.85f, 1f);
        private static readonly Color Muted = new(0.55f, 0.55f, 0.6f, 1f);
        private static readonly Color Good = new(0.4f, 1f, 0.55f, 1f);
        private static readonly Color Danger = new(1f, 0.4f, 0.35f, 1f);
        /// <summary>
        /// Tint for the three position sliders, in centimetres.
        /// </summary>
        private static readonly Color PosColor = new(0.55f, 0.9f, 1f, 1f);
        /// <summary>
        /// Tint for the three rotation sliders, in degrees.
        /// </summary>
        private static readonly Color RotColor = new(1f, 0.7f, 0.95f, 1f);

        // Step size for the +/- adjustments. 
        private enum StepSize
        {
            /// <summary>
            /// Fine moves 0.5 cm or 1 degree per press (see ApplyStep).
            /// </summary>
            Fine,
            /// <summary>
            /// Normal moves 1 cm or 5 degrees per press, and is the starting step.
            /// </summary>
            Normal,
            /// <summary>
            /// Coarse moves 5 cm or 15 degrees per press; CycleStep wraps from here back to Fine.
            /// </summary>
            Coarse
        }

        /// <summary>
        /// Set once the menu exists. Every Refresh method and Tick return early until then, because
        /// the elements they write to are still null.
        /// </summary>
        private static bool _built;
        // Pages.
        private static Page _root, _editor, _choose, _anchors, _quick;
        private static Page _preview, _layouts, _load, _settings;
        // Dynamic labels, refreshed whenever something changes.
        private static FunctionElement _status, _selected, _state, _anchorButton, _stepButton;
        /// <summary>
        /// Text of these labels is rewritten by RefreshLayoutLabels and RefreshStatus.
        /// </summary>
        private static FunctionElement _layoutLabel, _avatarLabel, _fusionLabel;
        private static FloatElement _px, _py, _pz, _rx, _ry, _rz, _grab, _globalGrab, _previewSize;
        private static BoolElement _enabled, _scaleWithAvatar, _previewToggle;

        /// <summary>
        /// Raw selection counter. SelectOffset may push it out of range or below zero, and the
        /// Selected getter wraps it back into range.
        /// </summary>
        private static int _selectedIndex;
        private static StepSize _step = StepSize.Normal;
        /// <summary>
        /// Text from the Layout Name field, read later by Save As New and New Vanilla Layout.
        /// </summary>
        private static string _pendingName = "My Layout";

        // Countdown before an action, so the player has time to get their
        // arms where they want them before it runs.
        private static int _countdownShown;
        /// <summary>
        /// Prefix shown in each countdown notification, for example "Stand straight, arms
        /// relaxed... 2".
        /// </summary>
        private static string _countdownMessage;
        /// <summary>
        /// Action run once the countdown ends. StartCountdown replaces it, so starting a second
        /// countdown drops the first one.
        /// </summary>
        private static System.Action _countdownAction;
        /// <summary>
        /// Realtime second at which the countdown fires; -1 means no countdown is pending.
        /// </summary>
        private static float _countdownEnd = -1f;

        /// <summary>
        /// Starts at 0, so the first Tick after Build refreshes the status at once.
        /// </summary>
        private static float _nextStatusRefresh;

        /// <summary>
        /// Creates the whole menu tree once BoneLib's root page exists. Later calls do nothing.
        /// </summary>
        public static void Build()
        {
            if (_built || Page.Root == null)
                return;
            // The flag is set before any pages are made, so a second call cannot add duplicate
            // pages or subscribe the layout events twice.
            _built = true;

            _root = Page.Root.CreatePage("Custom Holsters", Accent);
            TrySetLogo(_root);
            // Toggling this saves the setting immediately and marks grab radii dirty, so the
            // applier recomputes them.
            _enabled = _root.CreateBool("Enabled", Good, Settings.Enabled.Value, v =>
            {
                Settings.Enabled.Value = v;
                Settings.Save();
                HolsterApplier.MarkGrabDirty();
            });
            _enabled.ElementTooltip = "Master switch. Off returns every holster to its vanilla spot.";

            // Pressing the status line forces a refresh; Tick also refreshes it every 1.5 seconds.
            _status = _root.CreateFunction("Status: waiting for a level", Muted, RefreshStatus);

            _editor = _root.CreatePage("Holster Editor", Gold);
            _preview = _root.CreatePage("3D Avatar Preview", Accent);
            _layouts = _root.CreatePage("Layouts", Good);
            _settings = _root.CreatePage("Settings & Resets", Soft);

            // BuildEditor must run before RefreshAll, because RefreshEditor writes to the sliders
            // and labels it creates.
            BuildEditor();
            BuildPreview();
            BuildLayouts();
            BuildSettings();

            // A layout switch changes slider values and the highlighted load entry. A library
            // change only alters the list of names and the default or binding labels.
            LayoutManager.LayoutSwitched += () => { RefreshAll(); RebuildLoadList(); };
            LayoutManager.LibraryChanged += () => { RebuildLoadList(); RefreshLayoutLabels(); };
            RebuildLoadList();
            RefreshAll();
        }

        // Editor

        private static void BuildEditor()
        {
            // Pressing the holster name label does the same as Next Holster.
            _selected = _editor.CreateFunction("Holster: (load a level)", Gold, () => SelectOffset(1));
            _selected.ElementTooltip = "Press to cycle to the next holster.";

            _editor.CreateFunction("< Previous Holster", Soft, () => SelectOffset(-1));
            _editor.CreateFunction("Next Holster >", Soft, () => SelectOffset(1));
            _choose = _editor.CreatePage("Choose Holster...", Soft);

            // Read-only.
            _state = _editor.CreateFunction("Now At: -", Muted, () => { });
            _state.ElementTooltip = "Where this holster is right now. Normal Spot = where BONELAB puts it.";

            // One entry per BodyAnchor value. Choosing one reanchors the selected holster, then
            // returns to the editor page.
            _anchors = _editor.CreatePage("Attach To (body part)", Accent, 0, false);
            foreach (BodyAnchor anchor in System.Enum.GetValues(typeof(BodyAnchor)))
            {
                // Local copy captured by the callback, so each button keeps its own anchor.
                var a = anchor;
                _anchors.CreateFunction(BodyAnchorUtil.Pretty(a), Soft, () =>
                {
                    HolsterSlot slot = Selected;
                    if (slot == null) return;
                    HolsterApplier.Reanchor(slot, a);
                    RefreshEditor();
                    BoneLib.BoneMenu.Menu.OpenPage(_editor);
                });
            }
            _anchorButton = _editor.CreateFunction("Attach To: -", Accent, () => BoneLib.BoneMenu.Menu.OpenPage(_anchors));
            _anchorButton.ElementTooltip = "Choose which body part this holster follows. The holster stays where it is; only its anchor changes.";

            _stepButton = _editor.CreateFunction("", Soft, CycleStep);
            _stepButton.ElementTooltip = "How far each +/- press moves or rotates the holster.";

            // Sliders hold centimetres in the range -150 to 150; SetPosition divides by 100 to
            // store metres.
            _px = _editor.CreateFloat("Left / Right (cm)", PosColor, 0f, 1f, -150f, 150f, v => SetPosition(0, v));
            _py = _editor.CreateFloat("Down / Up (cm)", PosColor, 0f, 1f, -150f, 150f, v => SetPosition(1, v));
            _pz = _editor.CreateFloat("Back / Forward (cm)", PosColor, 0f, 1f, -150f, 150f, v => SetPosition(2, v));
            _rx = _editor.CreateFloat("Pitch (deg)", RotColor, 0f, 5f, -180f, 180f, v => SetRotation(0, v));
            _ry = _editor.CreateFloat("Yaw (deg)", RotColor, 0f, 5f, -180f, 180f, v => SetRotation(1, v));
            _rz = _editor.CreateFloat("Roll (deg)", RotColor, 0f, 5f, -180f, 180f, v => SetRotation(2, v));
            _px.ElementTooltip =
                "Offsets are relative to the chosen body part, measured for a 1.76 m avatar and scaled to yours.";

            // Per-holster multiplier between 0.1 and 5, written to the layout by SetGrabRadius.
            _grab = _editor.CreateFloat("Grab Radius (x)", Good, 1f, 0.1f, 0.1f, 5f, SetGrabRadius);
            _grab.ElementTooltip = "How close your hand/item must be to use this holster. 1 = vanilla.";

            _quick = _editor.CreatePage("Quick Place...", Gold);
            // Builds one sub-page per preset group and places each preset whose Group matches it,
            // so every preset appears under its own group.
            foreach (string group in Presets.Groups())
            {
                Page sub = _quick.CreatePage(group, Soft);
                foreach (HolsterPreset preset in Presets.All)
                {
                    if (preset.Group != group)
                        continue;
                    var p = preset;
                    sub.CreateFunction(p.Name, Soft, () =>
                    {
                        HolsterSlot slot = Selected;
                        if (slot == null) return;
                        Presets.Apply(slot, p);
                        RefreshEditor();
                        Notify(slot.DisplayName + " -> " + p.Name, false);
                    });
                }
            }

            // Both hand-placement buttons wait 3 seconds through StartCountdown, then place the
            // holster at the hand's position.
            _editor.CreateFunction("Place At Left Hand (3s)", Accent, () => StartHandPlacement(true));
            _editor.CreateFunction("Place At Right Hand (3s)", Accent, () => StartHandPlacement(false));
            _editor.CreateFunction("Mirror To Opposite Side", Accent, () =>
            {
                HolsterSlot slot = Selected;
                if (slot == null) return;
                // MirrorToOpposite returns the same slot when it mirrors the holster onto itself;
                // the message tells the two cases apart.
                HolsterSlot other = Mirroring.MirrorToOpposite(slot);
                RefreshEditor();
                Notify(other != slot
                    ? "Mirrored onto " + other.DisplayName
                    : "Mirrored " + slot.DisplayName + " in place", false);
            });
            _editor.CreateFunction("Toggle 3D Preview", Accent, () => SetPreview(!AvatarPreview.IsVisible));
            _editor.CreateFunction("Reset This Holster", Danger, () =>
            {
                HolsterSlot slot = Selected;
                if (slot == null) return;
                HolsterApplier.ResetSlot(slot, true);
                RefreshEditor();
                Notify(slot.DisplayName + " reset to vanilla", false);
            });

            // Sets the slider increments and the step label to the starting step, Normal. This
            // needs the six sliders and the step button created above.
            ApplyStep();
        }

        /// <summary>
        /// Preview page. Every button forwards to AvatarPreview; visibility goes through SetPreview
        /// so the toggle stays in sync.
        /// </summary>
        private static void BuildPreview()
        {
            _previewToggle = _preview.CreateBool("Show Preview", Good, false, v => SetPreview(v));
            _previewToggle.ElementTooltip = "Shows a small figure of your current avatar in front of you with every holster marked.";
            _preview.CreateFunction("Rotate Left 15", Soft, () => AvatarPreview.Rotate(-15f));
            _preview.CreateFunction("Rotate Right 15", Soft, () => AvatarPreview.Rotate(15f));
            _preview.CreateFunction("Tilt Up", Soft, () => AvatarPreview.Tilt(-15f));
            _preview.CreateFunction("Tilt Down", Soft, () => AvatarPreview.Tilt(15f));
            _preview.CreateFunction("View Front", Soft, () => AvatarPreview.SetView(0f));
            _preview.CreateFunction("View Back", Soft, () => AvatarPreview.SetView(180f));
            _preview.CreateFunction("View Left Side", Soft, () => AvatarPreview.SetView(90f));
            _preview.CreateFunction("View Right Side", Soft, () => AvatarPreview.SetView(-90f));
            _preview.CreateBool("Auto Spin", Soft, false, v => AvatarPreview.AutoSpin = v);
            _preview
                .CreateFunction("Recenter In Front Of Me", Accent, () => AvatarPreview.Recenter());
            // Rebuilds only while the preview is visible, so pressing it with the preview hidden
            // does nothing.
            var poseRefresh = _preview.CreateFunction("Refresh Pose", Accent, () =>
            {
                if (AvatarPreview.IsVisible)
                    AvatarPreview.Rebuild();
            });
            poseRefresh.ElementTooltip = "Re-captures your avatar's current pose for the preview figure.";
            // Preview height in metres, from 0.2 to 1.5. It is saved at once, and a visible
            // preview is rebuilt so the new size shows straight away.
            _previewSize = _preview.CreateFloat("Preview Size (m)", Soft, Settings.PreviewHeight.Value, 0.1f, 0.2f, 1.5f,
                v =>
                {
                    Settings.PreviewHeight.Value = v;
                    Settings.Save();
                    if (AvatarPreview.IsVisible) AvatarPreview.Rebuild();
                });
            _preview
                .CreateBool("Live Gizmo On Real Holster", Soft, Settings.ShowLiveGizmo.Value,
                    v =>
                    {
                        Settings.ShowLiveGizmo.Value = v;
                        Settings.Save();
                    });
            var legend = _preview
                .CreateFunction("Legend: Yellow=Editing Cyan=Moved", Muted, () => { });
            legend.ElementTooltip =
                "Yellow = holster being edited, Cyan = moved, White = vanilla, Orange = ammo pouch. Red/green/blue sticks = holster X/Y/Z.";
        }

        /// <summary>
        /// Layouts page. It saves, creates, loads, binds and deletes layouts through LayoutManager
        /// and reports each result by notification.
        /// </summary>
        private static void BuildLayouts()
        {
            // Filled by RefreshLayoutLabels with the active layout's name and a "(default)"
            // marker.
            _layoutLabel = _layouts.CreateFunction("Active: -", Gold, () => { });
            _avatarLabel = _layouts.CreateFunction("Avatar: -", Muted, () => { });
            var nameField = _layouts
                .CreateString("Layout Name", Soft, _pendingName, v => _pendingName = v);
            nameField.ElementTooltip = "Name used by Save As New and New Vanilla Layout.";
            _layouts.CreateFunction("Save", Good, () =>
            {
                LayoutManager.Save();
                Notify("Saved '" + LayoutManager.Current.Name + "'", false);
            });
            _layouts.CreateFunction("Save As New (uses name)", Good, () =>
            {
                // SaveAs returns the name actually used, and the notification shows that name.
                string saved = LayoutManager.SaveAs(_pendingName);
                Notify("Saved as '" + saved + "'", false);
            });
            _layouts.CreateFunction("New Vanilla Layout (uses name)", Soft, () =>
            {
                string created = LayoutManager.CreateNew(_pendingName);
                Notify("Created '" + created + "'", false);
            });
            _load = _layouts.CreatePage("Load Layout...", Accent);
            _layouts.CreateFunction("Use As Default Layout", Soft, () =>
            {
                LayoutManager.SetCurrentAsDefault();
                RefreshLayoutLabels();
                Notify("'" + LayoutManager.Current.Name + "' is now the default", false);
            });
            var bindAvatar = _layouts.CreateFunction("Bind Layout To This Avatar", Accent, () =>
            {
                // Binding needs the avatar barcode, so nothing is bound before an avatar has been
                // detected.
                if (string.IsNullOrEmpty(LayoutManager.CurrentAvatarBarcode))
                {
                    Notify("No avatar detected yet", true);
                    return;
                }
                LayoutManager.BindCurrentAvatar();
                Notify("This avatar now uses '" + LayoutManager.Current.Name + "'", false);
            });
            bindAvatar.ElementTooltip =
                "Whenever you switch into this avatar, this layout loads automatically.";
            _layouts.CreateFunction("Unbind This Avatar", Soft, () =>
            {
                LayoutManager.UnbindCurrentAvatar();
                Notify("Avatar unbound (uses the default layout)", false);
            });
            _layouts.CreateBool("Auto-Load Avatar Layouts", Soft, Settings.AutoLoadAvatarLayouts.Value, v =>
            {
                Settings.AutoLoadAvatarLayouts.Value = v;
                Settings.Save();
            });
            _layouts
                .CreateBool("Auto-Save Edits", Soft, Settings.AutoSave.Value, v =>
                {
                    Settings.AutoSave.Value = v;
                    Settings.Save();
                });
            _layouts.CreateFunction("Delete This Layout", Danger, () =>
            {
                string doomed = LayoutManager.Current.Name;
                // The name is captured before the dialog, so the layout chosen is the one deleted
                // and named even if the current layout changes while the dialog is open.
                BoneLib.BoneMenu.Menu.DisplayDialog("Delete layout?", "Delete '" + doomed + "'? This can't be undone.", null,
                    () =>
                    {
                        LayoutManager.DeleteCurrent(doomed);
                        Notify("Deleted '" + doomed + "'", false);
                    }, null);
            });
            _layouts.CreateFunction("Open Layouts Folder (desktop)", Muted, () =>
            {
                try
                {
                    // Turns backslashes into forward slashes to build a file URL. If opening
                    // fails, the folder path is shown as a notification instead.
                    Application.OpenURL("file:///" + LayoutManager.LayoutDir.Replace('\\', '/'));
                }
                catch (System.Exception)
                {
                    Notify(LayoutManager.LayoutDir, false);
                }
            });
        }

        /// <summary>
        /// Settings page. Some options are stored in the current layout, others in the global
        /// Settings entries, which are saved as soon as they change.
        /// </summary>
        private static void BuildSettings()
        {
            // Starts as true here; RefreshAll then overwrites it with the current layout's value.
            _scaleWithAvatar = _settings.CreateBool("Scale Offsets With Avatar", Soft, true, v =>
            {
                // Stored on the layout, not in Settings. All holsters are re-applied because a
                // change of scaling moves every offset.
                LayoutManager.Current.ScaleWithAvatar = v;
                HolsterApplier.NotifyAllEdited();
                RefreshEditor();
            });
            _scaleWithAvatar.ElementTooltip =
                "On: one layout fits tall and short avatars. Off: offsets are exact meters. Saved per layout.";
            // Stored on the layout and marked edited, so it is saved with that layout.
            _globalGrab = _settings.CreateFloat("Global Grab Radius (x)", Good, 1f, 0.1f, 0.1f, 5f,
                v =>
                {
                    LayoutManager.Current.GlobalGrabRadius = v;
                    HolsterApplier.MarkGrabDirty();
                    LayoutManager.MarkEdited();
                });
            _globalGrab
                .ElementTooltip =
                "Multiplies every holster's grab radius. Saved per layout.";
            var reseat = _settings.CreateBool("Re-seat Holstered Items", Soft, Settings.ReseatHolsteredItems.Value, v =>
            {
                Settings.ReseatHolsteredItems.Value = v;
                Settings.Save();
            });
            reseat
                .ElementTooltip =
                "After moving a holster, snap the item it holds to the new spot. Skipped in Fusion lobbies.";
            _settings.CreateBool("Hand Placement Copies Rotation", Soft, Settings.CopyHandRotation.Value, v =>
            {
                Settings.CopyHandRotation.Value = v;
                Settings.Save();
            });
            _settings.CreateFunction("Copy Left Side -> Right", Accent, () =>
            {
                // CopySide returns how many holsters it changed, and the notification reports that
                // count.
                int changed = Mirroring.CopySide(-1);
                RefreshEditor();
                Notify("Mirrored " + changed + " holster(s) to the right", false);
            });
            _settings.CreateFunction("Copy Right Side -> Left", Accent, () =>
            {
                int changed = Mirroring.CopySide(1);
                RefreshEditor();
                Notify("Mirrored " + changed + " holster(s) to the left", false);
            });

            _settings.CreateFunction("Flip Whole Layout (L <-> R)", Accent, () =>
            {
                Mirroring.FlipWholeLayout();
                RefreshEditor();
                Notify("Layout flipped", false);
            });
            // Runs only after the dialog is confirmed. Each registered slot is reset, and the
            // message says grab radii are kept.
            _settings.CreateFunction("Reset All Positions", Danger, () => Confirm("Reset all positions?",
                "Every holster goes back to its vanilla spot (grab radius kept).", () =>
                {
                    foreach (HolsterSlot s in HolsterRegistry.Slots)
                        HolsterApplier.ResetSlot(s, false);
                    RefreshEditor();
                    Notify("All holsters reset", false);
                }));
            _settings.CreateFunction("Reset All Grab Radii", Danger, () =>
            {
                LayoutManager.Current.GlobalGrabRadius = 1f;
                // Skips null entries in the layout's placement map while resetting each radius to
                // 1.
                foreach (HolsterPlacement pl in LayoutManager.Current.Holsters.Values)
                    if (pl != null)
                        pl.GrabRadius = 1f;
                HolsterApplier.NotifyAllEdited();
                RefreshAll();
                Notify("Grab radii reset", false);
            });
            _settings.CreateFunction("Reset Layout To Vanilla", Danger, () => Confirm("Reset whole layout?",
                "Clears every position and grab radius in '" + LayoutManager.Current.Name + "'.", () =>
                {
                    // Emptying the placement map leaves every holster with no stored placement, so
                    // each reads as unmoved and shows its vanilla spot.
                    LayoutManager.Current.Holsters.Clear();
                    LayoutManager.Current.GlobalGrabRadius = 1f;
                    HolsterApplier.NotifyAllEdited();
                    RefreshAll();
                    Notify("Layout reset to vanilla", false);
                }));
            // Gives the player 3 seconds to stand straight, then schedules setup again. The
            // notification appears even when no Core instance exists.
            var recalibrate = _settings.CreateFunction("Recalibrate (stand straight, 3s)", Soft, () =>
                StartCountdown("Stand straight, arms relaxed", () =>
                {
                    if (Core.Instance != null)
                        Core.Instance.ScheduleSetup(false);
                    Notify("Recalibrated", false);
                }));
            recalibrate
                .ElementTooltip =
                "Re-measures your avatar's body parts. Use if limb holsters look twisted.";
            _settings.CreateFunction("Rescan Holsters", Soft, () =>
            {
                // Clears the holster registry, then schedules setup again so the holsters are
                // found anew.
                HolsterRegistry.Clear(true);
                if (Core.Instance != null)
                    Core.Instance.ScheduleSetup(false);
            });
            _fusionLabel = _settings.CreateFunction("Fusion: -", Muted, RefreshStatus);
            _fusionLabel
                .ElementTooltip =
                "Holster placement is local. Others see your holstered items at default spots.";
            _settings.CreateFunction("Custom Holsters v1.0.1", Muted, () => { });
        }

        // Selection helpers

        private static HolsterSlot Selected
        {
            // Wraps the index into range and stores the wrapped value. For example, -1 with 5
            // slots gives ((-1 % 5) + 5) % 5 = 4, the last slot.
            get
            {
                int count = HolsterRegistry.Slots.Count;
                if (count == 0)
                    return null;
                _selectedIndex = ((_selectedIndex % count) + count) % count;
                HolsterSlot slot = HolsterRegistry.Slots[_selectedIndex];
                // A slot that is no longer valid counts as no selection, so every caller's null
                // check covers both an empty registry and a stale slot.
                return slot.IsValid ? slot : null;
            }
        }

        private static void SelectOffset(int delta)
        {
            // No bounds check here: the Selected getter, called from RefreshEditor, wraps the
            // index.
            _selectedIndex += delta;
            RefreshEditor();
        }

        private static void Select(HolsterSlot slot)
        {
            // A slot that is not in the registry leaves the selection unchanged, but the editor is
            // still refreshed.
            int index = HolsterRegistry.Slots.IndexOf(slot);
            if (index >= 0)
                _selectedIndex = index;
            RefreshEditor();
        }

        /// <summary>
        /// Writes one position axis of the selected holster. Axis 0, 1 or 2 maps to x, y or z, and
        /// any other value falls to z.
        /// </summary>
        private static void SetPosition(int axis, float cm)
        {
            HolsterSlot slot = Selected;
            if (slot == null) return;
            // BeginEdit supplies the placement to change. NotifyEdited afterwards lets the applier
            // pick up the new value.
            HolsterPlacement placement = HolsterApplier.BeginEdit(slot);
            // The slider holds centimetres and the layout holds metres, so 25 cm is stored as
            // 0.25.
            float m = cm / 100f;
            if (axis == 0) placement.Position.x = m;
            else if (axis == 1) placement.Position.y = m;
            else placement.Position.z = m;
            HolsterApplier.NotifyEdited(slot);
            RefreshStateLabel(slot);
        }

        /// <summary>
        /// Same flow as SetPosition, but degrees are stored unchanged.
        /// </summary>
        private static void SetRotation(int axis, float degrees)
        {
            HolsterSlot slot = Selected;
            if (slot == null) return;
            HolsterPlacement placement = HolsterApplier.BeginEdit(slot);
            if (axis == 0) placement.Rotation.x = degrees;
            else if (axis == 1) placement.Rotation.y = degrees;
            else placement.Rotation.z = degrees;
            HolsterApplier.NotifyEdited(slot);
            RefreshStateLabel(slot);
        }

        /// <summary>
        /// Changes only the grab radius. It uses GetOrCreate instead of BeginEdit and marks grab
        /// radii dirty rather than notifying a position edit.
        /// </summary>
        private static void SetGrabRadius(float value)
        {
            HolsterSlot slot = Selected;
            if (slot == null) return;
            LayoutManager.Current.GetOrCreate(slot.Id).GrabRadius = value;
            HolsterApplier.MarkGrabDirty();
            LayoutManager.MarkEdited();
        }

        private static void CycleStep()
        {
            // Steps through the three enum values in order: Fine, Normal, Coarse, then Fine again.
            _step = (StepSize)(((int)_step + 1) % 3);
            ApplyStep();
        }

        private static void ApplyStep()
        {
            // Maps the step to centimetres per press: 0.5 (Fine), 1 (Normal) or 5 (Coarse).
            float pos = _step == StepSize.Fine ? 0.5f : (_step == StepSize.Normal ? 1f : 5f);
            // Maps the step to degrees per press: 1 (Fine), 5 (Normal) or 15 (Coarse).
            float rot = _step == StepSize.Fine ? 1f : (_step == StepSize.Normal ? 5f : 15f);
            _px.IncrementValue = pos;
            _py.IncrementValue = pos;
            _pz.IncrementValue = pos;
            _rx.IncrementValue = rot;
            _ry.IncrementValue = rot;
            _rz.IncrementValue = rot;
            // Label reads, for example, "Step: Normal (1 cm / 5 deg)".
            _stepButton.ElementName = "Step: " + _step + " (" + pos + " cm / " + rot + " deg)";
        }

        // Placement helpers

        private static void StartHandPlacement(bool left)
        {
            HolsterSlot slot = Selected;
            if (slot == null) return;
            // Only the id is captured. After the delay the slot is looked up again, so a rescan
            // during the countdown cannot leave a stale reference, and nothing happens if no slot
            // has that id.
            string id = slot.Id;
            StartCountdown("Hold your " + (left ? "left" : "right") + " hand where " + slot.DisplayName + " should go",
                () =>
                {
                    Il2CppSLZ.Marrow.Hand hand = left ? Player.LeftHand : Player.RightHand;
                    HolsterSlot target = HolsterRegistry.Find(id);
                    if (hand == null || target == null)
                        return;
                    Transform t = hand.transform;
                    // When copying rotation is off, null is passed, and PlaceAt handles the
                    // rotation itself.
                    Quaternion? handRotation = Settings.CopyHandRotation.Value ? t.rotation : (Quaternion?)null;
                    HolsterApplier.PlaceAt(target, t.position, handRotation);
                    RefreshEditor();
                    Notify(target.DisplayName + " placed", false);
                });
        }

        /// <summary>
        /// Arms a 3-second countdown for Tick to run. Shown starts at 4, so the first Tick at
        /// ceil(3) = 3 announces "3", then 2 and 1 follow, each once.
        /// </summary>
        private static void StartCountdown(string message, System.Action action)
        {
            _countdownMessage = message;
            _countdownAction = action;
            _countdownEnd = Time.realtimeSinceStartup + 3f;
            _countdownShown = 4;
        }

        /// <summary>
        /// Shows the action in a BoneMenu dialog rather than running it directly; the delete button
        /// builds the same dialog.
        /// </summary>
        private static void Confirm(string title, string message, System.Action action)
        {
            BoneLib.BoneMenu.Menu.DisplayDialog(title, message, null, action, null);
        }

        private static void SetPreview(bool visible)
        {
            AvatarPreview.SetVisible(visible);
            // The toggle is set from IsVisible after the change, not from the requested value, so
            // it always shows the real preview state.
            if (_previewToggle != null)
                _previewToggle.Value = AvatarPreview.IsVisible;
            RefreshEditor();
        }

        // Called whenever the rig is rebuilt, so the holster list stays current.
        public static void OnRigReady()
        {
            if (!_built)
                return;

            // Old entries are removed first, so a rebuilt rig never leaves duplicate or stale
            // holster buttons.
            _choose.RemoveAll();
            foreach (HolsterSlot slot in HolsterRegistry.Slots)
            {
                var s = slot;
                _choose.CreateFunction(s.DisplayName, s.IsAmmoPouch ? new Color(1f, 0.6f, 0.3f) : Soft, () =>
                {
                    Select(s);
                    BoneLib.BoneMenu.Menu.OpenPage(_editor);
                });
            }

            RefreshAll();
        }

        /// <summary>
        /// Refreshes every label, then copies the two per-layout settings from the current layout
        /// into their controls.
        /// </summary>
        private static void RefreshAll()
        {
            if (!_built)
                return;
            RefreshEditor();
            RefreshLayoutLabels();
            RefreshStatus();
            if (_scaleWithAvatar != null && LayoutManager.Current != null)
                _scaleWithAvatar.Value = LayoutManager.Current.ScaleWithAvatar;
            if (_globalGrab != null && LayoutManager.Current != null)
                _globalGrab.Value = LayoutManager.Current.GlobalGrabRadius;
        }

        /// <summary>
        /// Writes the selected holster's data into the editor labels and sliders, and tells the
        /// preview which holster to highlight.
        /// </summary>
        private static void RefreshEditor()
        {
            if (!_built)
                return;
            HolsterSlot slot = Selected;
            AvatarPreview.SelectedId = slot != null ? slot.Id : null;

            // Without a selected slot, a layout or anchor calibration, offsets cannot be shown, so
            // placeholder labels are used instead.
            if (slot == null || LayoutManager.Current == null || !AnchorResolver.IsCalibrated)
            {
                _selected.ElementName = "Holster: (load a level)";
                _state.ElementName = "Now At: -";
                _anchorButton.ElementName = "Attach To: -";
                return;
            }

            // Index is shown 1-based, for example "(3/12)".
            _selected.ElementName = "Holster: " + slot.DisplayName + "  ("
                                    + (_selectedIndex + 1) + "/" + HolsterRegistry.Slots.Count + ")";

            HolsterPlacement current = LayoutManager.Current.Get(slot.Id);
            HolsterPlacement displayed = current;
            // An unmoved holster has no custom offset to show. Its vanilla world pose is turned
            // into an offset from its default anchor, so the sliders start at its real spot.
            if (displayed == null || !displayed.Moved)
            {
                // Show the vanilla-equivalent anchor and measured offset so sliders
                // start somewhere meaningful.
                displayed = new HolsterPlacement();
                HolsterApplier.CaptureFromWorld(displayed, HolsterApplier.DefaultAnchorFor(slot),
                    slot.VanillaWorldPosition, slot.VanillaWorldRotation);
                // Keeps any stored grab radius even while the position is vanilla.
                displayed.GrabRadius = current != null ? current.GrabRadius : 1f;
            }

            _anchorButton.ElementName = "Attach To: " + BodyAnchorUtil.Pretty(displayed.Anchor) + " >";
            // Metres back to centimetres, rounded to one decimal by Round.
            _px.Value = Round(displayed.Position.x * 100f);
            _py.Value = Round(displayed.Position.y * 100f);
            _pz.Value = Round(displayed.Position.z * 100f);
            _rx.Value = Round(displayed.Rotation.x);
            _ry.Value = Round(displayed.Rotation.y);
            _rz.Value = Round(displayed.Rotation.z);
            _grab.Value = displayed.GrabRadius;
            RefreshStateLabel(slot);
        }

        /// <summary>
        /// Shows "Normal Spot" for unmoved holsters. For moved ones it names the spot from the
        /// holster's current world position and also sets the anchor label.
        /// </summary>
        private static void RefreshStateLabel(HolsterSlot slot)
        {
            HolsterPlacement placement = LayoutManager.Current.Get(slot.Id);
            bool moved = placement != null && placement.Moved;
            if (!moved)
            {
                _state.ElementName = "Now At: Normal Spot";
                _state.ElementColor = Muted;
                return;
            }

            HolsterApplier.GetCurrentWorldPose(slot, out Vector3 pos, out _);
            string where = LocationNamer.Describe(pos);
            // An empty description from LocationNamer falls back to "Custom Spot".
            _state.ElementName = "Now At: " + (string.IsNullOrEmpty(where) ? "Custom Spot" : where);
            _state.ElementColor = Accent;
            _anchorButton.ElementName = "Attach To: " + BodyAnchorUtil.Pretty(placement.Anchor) + " >";
        }

        private static void RefreshLayoutLabels()
        {
            if (!_built || LayoutManager.Current == null)
                return;
            string name = LayoutManager.Current.Name;
            // Default check ignores case, matching how layout names are compared in the load list.
            bool isDefault = string.Equals(name, Settings.DefaultLayout.Value, System.StringComparison.OrdinalIgnoreCase);
            _layoutLabel.ElementName = "Active: " + name + (isDefault ? " (default)" : "");

            string barcode = LayoutManager.CurrentAvatarBarcode;
            if (string.IsNullOrEmpty(barcode))
            {
                _avatarLabel.ElementName = "Avatar: -";
                return;
            }

            // A null binding means this avatar has no layout of its own, shown as "(unbound)".
            string bound = LayoutManager.GetBinding(barcode);
            // Falls back to the barcode when the avatar title is empty.
            string avatarName = string.IsNullOrEmpty(LayoutManager.CurrentAvatarTitle)
                ? barcode
                : LayoutManager.CurrentAvatarTitle;
            _avatarLabel.ElementName = "Avatar: " + Trim(avatarName, 22)
                                       + (bound != null ? " -> " + bound : " (unbound)");
        }

        // Page "Load Layout..." with the current saved layouts.
        private static void RebuildLoadList()
        {
            if (!_built)
                return;
            _load.RemoveAll();
            foreach (string layoutName in LayoutManager.ListLayouts())
            {
                string captured = layoutName;
                // Case-insensitive match against the current layout name picks the highlighted
                // entry.
                bool current = LayoutManager.Current != null
                               && string.Equals(captured, LayoutManager.Current.Name, System.StringComparison.OrdinalIgnoreCase);
                _load.CreateFunction(captured, current ? Gold : Soft, () =>
                {
                    // After a successful load the list is rebuilt so the highlight moves to the
                    // loaded layout; a failure only warns.
                    if (LayoutManager.Load(captured, true))
                    {
                        Notify("Loaded '" + captured + "'", false);
                        RebuildLoadList();
                    }
                    else
                    {
                        Notify("Couldn't load '" + captured + "'", true);
                    }
                });
            }
        }

        /// <summary>
        /// Counts holsters whose placement is marked Moved and writes "Status: moved/total moved |
        /// layout", with the name cut to 16 characters.
        /// </summary>
        private static void RefreshStatus()
        {
            if (!_built)
                return;
            if (HolsterRegistry.Ready)
            {
                int moved = 0;
                foreach (HolsterSlot slot in HolsterRegistry.Slots)
                {
                    HolsterPlacement p = LayoutManager.Current.Get(slot.Id);
                    if (p != null && p.Moved)
                        moved++;
                }

                _status.ElementName = "Status: " + moved + "/" + HolsterRegistry.Slots.Count
                    + " moved | " + Trim(LayoutManager.Current.Name, 16);
            }
            else
            {
                _status.ElementName = "Status: waiting for a level";
            }

            // Fusion label is updated on every call, whether or not the registry is ready.
            _fusionLabel.ElementName = FusionCompat.Status;
        }

        // Called every frame from Core, so countdowns and state stay fresh.
        public static void Tick()
        {
            if (!_built)
                return;
            float now = Time.realtimeSinceStartup;
            if (_countdownEnd > 0f)
            {
                // Rounded up, so 2.3 seconds left shows as 3.
                int seconds = Mathf.CeilToInt(_countdownEnd - now);
                // Each number is announced once, and 0 is never shown; when it reaches 0 the
                // action runs instead.
                if (seconds < _countdownShown && seconds > 0)
                {
                    _countdownShown = seconds;
                    Notify(_countdownMessage + "... " + seconds, false, 0.9f);
                }

                if (now >= _countdownEnd)
                {
                    // The countdown is cleared and the action detached before it runs, so an
                    // action that starts a new countdown keeps that new one.
                    _countdownEnd = -1f;
                    System.Action action = _countdownAction;
                    _countdownAction = null;
                    try
                    {
                        action?.Invoke();
                    }
                    catch (System.Exception ex)
                    {
                        // Errors are logged and not passed on, so a failing action cannot break
                        // the per-frame Tick.
                        Core.Log.Error("Countdown action failed: " + ex);
                    }
                }
            }

            if (now >= _nextStatusRefresh)
            {
                // Status refresh runs at most every 1.5 seconds rather than every frame.
                _nextStatusRefresh = now + 1.5f;
                RefreshStatus();
                // Re-syncs the toggle in case the preview was shown or hidden from somewhere other
                // than this menu.
                if (_previewToggle.Value != AvatarPreview.IsVisible)
                    _previewToggle.Value = AvatarPreview.IsVisible;
            }
        }

        /// <summary>
        /// Shows a BoneLib notification titled "Custom Holsters", as a warning or as information.
        /// It defaults to 2.5 seconds, and countdown steps use 0.9.
        /// </summary>
        public static void Notify(string message, bool warning, float seconds = 2.5f)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = "Custom Holsters",
                    Message = message,
                    Type = warning ? NotificationType.Warning : NotificationType.Information,
                    PopupLength = seconds,
                    ShowTitleOnPopup = true
                });
            }
            catch (System.Exception)
            {
                // If the notification cannot be sent, the message goes to the log instead.
                Core.Log.Msg(message);
            }
        }

        private static float Round(float v)
        {
            // Rounds to one decimal place: 12.345 becomes 123.45, then 123, then 12.3.
            return Mathf.Round(v * 10f) / 10f;
        }

        private static string Trim(string s, int max)
        {
            // Null, empty or short strings are returned unchanged.
            if (string.IsNullOrEmpty(s) || s.Length <= max)
                return s;
            // Keeps max - 1 characters and adds "~", so the result is exactly max long; a
            // 30-character name with max 22 becomes 21 characters plus "~".
            return s.Substring(0, max - 1) + "~";
        }

        // Loads icon.png, which is embedded as a resource, so the
        // menu gets the logo without needing AssetBundles.
        private static void TrySetLogo(Page page)
        {
            try
            {
                System.Reflection.Assembly assembly = typeof(HolsterMenu).Assembly;
                string resource = null;
                // Matches by suffix because manifest resource names carry a namespace prefix. If
                // several names match, the last one wins.
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith("icon.png", System.StringComparison.OrdinalIgnoreCase))
                        resource = name;
                }

                if (resource == null)
                    return;

                byte[] bytes;
                using (System.IO.Stream stream = assembly.GetManifestResourceStream(resource))
                using (var ms = new System.IO.MemoryStream())
                {
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }

                // The 2x2 size is only a starting size; LoadImage replaces it with the image's own
                // size.
                var tex = new Texture2D(2, 2);
                if (ImageConversion.LoadImage(tex, bytes))
                {
                    // Keeps Unity from unloading the texture as an unused asset while the menu
                    // still shows it.
                    tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    tex.name = "CustomHolsters_Icon";
                    page.Logo = tex;
                }
            }
            catch (System.Exception ex)
            {
                // A missing or broken icon only logs a warning; the menu works without a logo.
                Core.Log.Warning("Couldn't load menu icon: " + ex.Message);
            }
        }
    }
}
