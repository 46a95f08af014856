/*
 * Builds and runs the in-game BoneMenu interface for placing, naming, adding, sharing and
 * previewing holsters. It is one static class whose pages are created once by Build; their
 * elements are then kept in static fields. Menu callbacks write into the current layout or the
 * global settings and pass the work to the holster, layout, mirroring and preview helpers. They
 * then call the Refresh methods, which rewrite labels and slider values from that state. The
 * selected holster is stored only as an index into the registry's slot list, and Tick must be
 * called regularly to run the three-second countdowns and the periodic status refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BoneLib.BoneMenu;
using CustomHolsters.Compat;
using CustomHolsters.Holsters;
using CustomHolsters.Layouts;
using CustomHolsters.Preview;
using MelonLoader;
using UnityEngine;

namespace CustomHolsters.Menu
{
    public static class HolsterMenu
    {
        /// <summary>
        /// Three increment levels for the editor sliders. CycleStep walks them in declared order
        /// and wraps after Coarse, and ApplyStep turns each level into a centimetre and degree
        /// increment.
        /// </summary>
        private enum StepSize { Fine, Normal, Coarse }

        /// <summary>
        /// Element colours shared across all pages. Good marks added holsters and additive actions,
        /// Gold marks the holster being edited and the current layout, and Danger marks destructive
        /// actions.
        /// </summary>
        private static readonly Color Accent = new Color(0.35f, 0.85f, 1.0f, 1f);
        private static readonly Color Gold = new Color(1.0f, 0.85f, 0.2f, 1f);
        private static readonly Color Soft = new Color(0.8f, 0.8f, 0.85f, 1f);
        private static readonly Color Muted = new Color(0.55f, 0.55f, 0.6f, 1f);
        private static readonly Color Good = new Color(0.4f, 1.0f, 0.55f, 1f);
        private static readonly Color Danger = new Color(1.0f, 0.4f, 0.35f, 1f);
        /// <summary>
        /// Position sliders use PosColor and rotation sliders use RotColor, so the two groups look
        /// different in the editor.
        /// </summary>
        private static readonly Color PosColor = new Color(0.55f, 0.9f, 1.0f, 1f);
        private static readonly Color RotColor = new Color(1.0f, 0.7f, 0.95f, 1f);

        /// <summary>
        /// Set once by Build. Every refresh and rebuild method returns early while it is false,
        /// because until then the page and element fields below are still null.
        /// </summary>
        private static bool _built;
        /// <summary>
        /// Pages are created once in Build and kept for navigation. _choose and _load are emptied
        /// and refilled whenever the slot list or the layout library changes.
        /// </summary>
        private static Page _root, _editor, _choose, _rename, _anchors, _quick, _extras, _loadouts, _fit, _fusion, _preview, _layouts, _load, _settings;

        /// <summary>
        /// Label elements whose ElementName and ElementColor are rewritten by the Refresh methods.
        /// Most of them have no-op or refresh-only press actions.
        /// </summary>
        private static FunctionElement _status, _selected, _state, _anchorButton, _stepButton, _renameLabel, _extrasLabel, _fitLabel,
            _layoutLabel, _avatarLabel, _fusionLabel, _liveLabel;

        /// <summary>
        /// Editor sliders show position in centimetres and rotation in degrees, rounded to one
        /// decimal. _grab is a per-holster multiplier, _globalGrab is a per-layout multiplier, and
        /// _previewSize is in metres.
        /// </summary>
        private static FloatElement _px, _py, _pz, _rx, _ry, _rz, _grab, _globalGrab, _previewSize;
        /// <summary>
        /// _extrasPageFusionToggle and _fusionPageExtrasToggle show the same setting on two
        /// different pages. SetExtrasInFusion keeps both of them matching whichever one was
        /// pressed.
        /// </summary>
        private static BoolElement _enabled, _scaleWithAvatar, _fitToggle, _shareToggle, _extrasPageFusionToggle, _fusionPageExtrasToggle, _previewToggle;

        /// <summary>
        /// May go negative or past the end after SelectOffset. Selected folds it back into range
        /// each time it is read.
        /// </summary>
        private static int _selectedIndex = 0;
        /// <summary>
        /// The last whole second announced by Tick for the running countdown. StartCountdown sets
        /// it to 4, so the first computed value of 3 is shown.
        /// </summary>
        private static int _countdownShown;
        private static StepSize _step = StepSize.Normal;
        private static string _pendingName = "My Layout";
        private static string _pendingHolsterName = "";
        /// <summary>
        /// Realtime clock value at which the pending countdown action runs. It is -1 when no
        /// countdown is pending, and Tick checks for a value above zero.
        /// </summary>
        private static float _countdownEnd = -1f;
        private static string _countdownMessage;
        private static Action _countdownAction;
        /// <summary>
        /// Next realtime at which Tick refreshes the status, extras and preview toggle. A value of
        /// 0 makes the first Tick refresh at once.
        /// </summary>
        private static float _nextStatusRefresh = 0f;

        /// <summary>
        /// Resolves the stored index to a live slot. It returns null when the registry is empty or
        /// the slot at that index is not valid, so every caller checks for null.
        /// </summary>
        private static HolsterSlot Selected
        {
            get
            {
                int count = HolsterRegistry.Slots.Count;
                if (count == 0) return null;
                // Wraps the index into range in both directions and stores the result back. With 5
                // slots, -1 becomes ((-1 % 5) + 5) % 5 = 4 and 7 becomes 2.
                _selectedIndex = ((_selectedIndex % count) + count) % count;
                HolsterSlot slot = HolsterRegistry.Slots[_selectedIndex];
                return slot.IsValid ? slot : null;
            }
        }

        // ------------------------------------------------------------ building

        public static void Build()
        {
            // A missing BoneMenu root returns without setting _built, so a later call can build
            // the menu. Once it has succeeded, repeat calls do nothing, and the event handlers
            // below are subscribed only once.
            if (_built || Page.Root == null) return;
            _built = true;

            _root = Page.Root.CreatePage("Custom Holsters", Accent, 0, true);
            TrySetLogo(_root);
            // The master switch saves at once, then has grab radii, added holsters and layout
            // application brought up to date with the new value.
            _enabled = _root.CreateBool("Enabled", Good, Settings.Enabled.Value, v =>
            {
                Settings.Enabled.Value = v;
                Settings.Save();
                HolsterApplier.MarkGrabDirty();
                ExtraHolsters.Sync();
                HolsterApplier.OnLayoutReplaced();
            });
            _enabled.ElementTooltip = "Master switch. Off returns every holster to its vanilla spot and removes added holsters.";
            // Pressing the status line forces an immediate RefreshStatus instead of waiting for
            // the periodic one in Tick.
            _status = _root.CreateFunction("Status: waiting for a level", Muted, () => RefreshStatus());

            // Sub-pages are created here so that the Build* methods below can fill the fields they
            // need, such as _editor and _extras.
            _editor = _root.CreatePage("Holster Editor", Gold, 0, true);
            _extras = _root.CreatePage("Add & Remove Holsters", Good, 0, true);
            _loadouts = _root.CreatePage("Pre-made Loadouts", Gold, 0, true);
            _fit = _root.CreatePage("Avatar Fit", Accent, 0, true);
            _preview = _root.CreatePage("3D Avatar Preview", Accent, 0, true);
            _layouts = _root.CreatePage("Layouts", Good, 0, true);
            _fusion = _root.CreatePage("Fusion Multiplayer", Accent, 0, true);
            _settings = _root.CreatePage("Settings & Resets", Soft, 0, true);

            // Each builder fills only its own page. BuildEditor creates the sliders and labels
            // that the RefreshAll call at the end writes to.
            BuildEditor();
            BuildExtras();
            BuildLoadouts();
            BuildFit();
            BuildPreview();
            BuildLayouts();
            BuildFusion();
            BuildSettings();

            // A layout switch can change placements, names and the set of added holsters. For that
            // reason every label is refreshed, and both the holster list and the layout list are
            // rebuilt, with the current layout shown in gold.
            LayoutManager.LayoutSwitched += () =>
            {
                RefreshAll();
                RebuildLoadList();
                RebuildChooseList();
            };
            // A library change alters only the set of saved layouts or the default. Only the load
            // list and the layout labels need redoing here.
            LayoutManager.LibraryChanged += () =>
            {
                RebuildLoadList();
                RefreshLayoutLabels();
            };
            // Fills the layout list and all labels once, so the menu is correct before any event
            // fires.
            RebuildLoadList();
            RefreshAll();
        }

        private static void BuildEditor()
        {
            // The selected-holster label also works as a button and steps forward like Next
            // Holster.
            _selected = _editor.CreateFunction("Holster: (load a level)", Gold, () => SelectOffset(1));
            _selected.ElementTooltip = "Press to cycle to the next holster.";
            _editor.CreateFunction("< Previous Holster", Soft, () => SelectOffset(-1));
            _editor.CreateFunction("Next Holster >", Soft, () => SelectOffset(1));
            // _choose is left empty here and filled by RebuildChooseList once the holster slots
            // are known.
            _choose = _editor.CreatePage("Choose Holster...", Soft, 0, true);
            _rename = _editor.CreatePage("Rename This Holster...", Gold, 0, true);
            BuildRename();
            _state = _editor.CreateFunction("Now At: -", Muted, () => { });
            _state.ElementTooltip = "Where this holster is right now. Normal Spot = where BONELAB puts it.";

            // One button per BodyAnchor enum value. After re-anchoring, the editor is refreshed
            // and reopened so the user sees the new offsets.
            _anchors = _editor.CreatePage("Attach To (body part)", Accent, 0, false);
            foreach (BodyAnchor anchor in Enum.GetValues(typeof(BodyAnchor)))
            {
                _anchors.CreateFunction(BodyAnchorUtil.Pretty(anchor), Soft, () =>
                {
                    // The selection is read when the button is pressed, not when it is built, so
                    // each anchor button acts on whichever holster is selected at that time.
                    HolsterSlot slot = Selected;
                    if (slot != null)
                    {
                        HolsterApplier.Reanchor(slot, anchor);
                        RefreshEditor();
                        BoneLib.BoneMenu.Menu.OpenPage(_editor);
                    }
                });
            }
            _anchorButton = _editor.CreateFunction("Attach To: -", Accent, () => BoneLib.BoneMenu.Menu.OpenPage(_anchors));
            _anchorButton.ElementTooltip = "Choose which body part this holster follows. The holster stays where it is; only its anchor changes.";

            // The label is left blank here and set by ApplyStep at the end of BuildEditor.
            _stepButton = _editor.CreateFunction("", Soft, CycleStep);
            _stepButton.ElementTooltip = "How far each +/- press moves or rotates the holster.";

            // Sliders work in centimetres within plus or minus 150. SetPosition converts each
            // value to metres and writes it to axis 0, 1 or 2, meaning x, y or z.
            _px = _editor.CreateFloat("Left / Right (cm)", PosColor, 0f, 1f, -150f, 150f, value => SetPosition(0, value));
            _py = _editor.CreateFloat("Down / Up (cm)", PosColor, 0f, 1f, -150f, 150f, value => SetPosition(1, value));
            _pz = _editor.CreateFloat("Back / Forward (cm)", PosColor, 0f, 1f, -150f, 150f, value => SetPosition(2, value));
            // Rotation sliders range from -180 to 180 degrees, and SetRotation stores the value
            // unchanged on the matching Euler axis.
            _rx = _editor.CreateFloat("Pitch (deg)", RotColor, 0f, 5f, -180f, 180f, value => SetRotation(0, value));
            _ry = _editor.CreateFloat("Yaw (deg)", RotColor, 0f, 5f, -180f, 180f, value => SetRotation(1, value));
            _rz = _editor.CreateFloat("Roll (deg)", RotColor, 0f, 5f, -180f, 180f, value => SetRotation(2, value));
            _px.ElementTooltip = "Offsets are relative to the chosen body part, measured on your current avatar (scaled to 1.76 m).";

            // Per-holster grab multiplier from 0.1 to 5 in steps of 0.1. The default of 1 is later
            // replaced by the layout's stored value in RefreshEditor.
            _grab = _editor.CreateFloat("Grab Radius (x)", Good, 1f, 0.1f, 0.1f, 5f, SetGrabRadius);
            _grab.ElementTooltip = "How close your hand/item must be to use this holster. 1 = vanilla.";

            _quick = _editor.CreatePage("Quick Place...", Gold, 0, true);
            // Builds one sub-page per preset group and scans all presets for each group, keeping
            // only those whose Group string matches exactly.
            foreach (string group in Presets.Groups())
            {
                Page page = _quick.CreatePage(group, Soft, 0, true);
                foreach (HolsterPreset preset in Presets.All)
                {
                    if (preset.Group != group) continue;
                    page.CreateFunction(preset.Name, Soft, () =>
                    {
                        HolsterSlot slot = Selected;
                        if (slot != null)
                        {
                            Presets.Apply(slot, preset);
                            RefreshEditor();
                            Notify(slot.Name + " -> " + preset.Name, false);
                        }
                    });
                }
            }
            _editor.CreateFunction("Place At Left Hand (3s)", Accent, () => StartHandPlacement(true));
            _editor.CreateFunction("Place At Right Hand (3s)", Accent, () => StartHandPlacement(false));
            // MirrorToOpposite returns the slot that received the mirrored pose. The same slot
            // coming back means it was mirrored onto itself, and the message reports that case
            // separately.
            _editor.CreateFunction("Mirror To Opposite Side", Accent, () =>
            {
                HolsterSlot slot = Selected;
                if (slot != null)
                {
                    HolsterSlot other = Mirroring.MirrorToOpposite(slot);
                    RefreshEditor();
                    Notify(other == slot ? "Mirrored " + slot.Name + " in place" : "Mirrored onto " + other.Name, false);
                }
            });
            var dup = _editor.CreateFunction("Duplicate As New Holster", Good, DuplicateSelected);
            dup.ElementTooltip = "Adds a new holster right next to this one. Use Mirror To Opposite Side on it for a matching pair.";
            _editor.CreateFunction("Toggle 3D Preview", Accent, () => SetPreview(!AvatarPreview.IsVisible));
            // A single reset passes true to ResetSlot, while Reset All Positions passes false. The
            // message differs for added holsters, which go to a default spot rather than a vanilla
            // one.
            _editor.CreateFunction("Reset This Holster", Danger, () =>
            {
                HolsterSlot slot = Selected;
                if (slot != null)
                {
                    HolsterApplier.ResetSlot(slot, true);
                    RefreshEditor();
                    Notify(slot.Name + (slot.IsExtra ? " moved back to its default spot" : " reset to vanilla"), false);
                }
            });

            // Must run after the six sliders and _stepButton exist, because ApplyStep writes their
            // increments and label.
            ApplyStep();
        }

        private static void BuildRename()
        {
            _renameLabel = _rename.CreateFunction("Renaming: -", Gold, () => { });
            // Keeps the typed text until Apply is pressed and treats null as empty. Nothing is
            // renamed while typing.
            var textbox = _rename.CreateString("Type A Name", Soft, "", v => _pendingHolsterName = v ?? "");
            textbox.ElementTooltip = "Type a name, then press Apply Typed Name. Max " + HolsterNames.MaxLength + " characters.";
            _rename.CreateFunction("Apply Typed Name", Good, () =>
            {
                // Blank or whitespace-only input is rejected here. Use Automatic Name is the
                // separate way to clear a name.
                if (string.IsNullOrWhiteSpace(_pendingHolsterName)) { Notify("Type a name first", true); return; }
                RenameSelected(_pendingHolsterName);
            });
            Page quick = _rename.CreatePage("Quick Names...", Soft, 0, true);
            foreach (string name in HolsterNames.QuickNames)
            {
                // Each quick-name button renames the selection and then returns to the rename page
                // instead of staying in the quick-name list.
                quick.CreateFunction(name, Soft, () => { RenameSelected(name); BoneLib.BoneMenu.Menu.OpenPage(_rename); });
            }
            // An empty name passed to RenameSelected clears the custom name.
            var reset = _rename.CreateFunction("Use Automatic Name", Soft, () => RenameSelected(""));
            reset.ElementTooltip = "Removes the custom name. Vanilla holsters go back to their location name.";
            _rename.CreateFunction("< Back To Editor", Muted, () => BoneLib.BoneMenu.Menu.OpenPage(_editor));
        }

        private static void BuildExtras()
        {
            // Pressing the count label re-runs RefreshExtras.
            _extrasLabel = _extras.CreateFunction("Added: 0", Muted, () => RefreshExtras());
            // A null copyFrom makes AddExtra create a fresh holster of the given kind rather than
            // a copy.
            var pistol = _extras.CreateFunction("Add Pistol Holster", Good, () => AddExtra(ExtraKinds.Sidearm, null));
            pistol.ElementTooltip = "A new pistol holster with the hip holster model. It appears at your front belt; move it in the Holster Editor.";
            var rifle = _extras.CreateFunction("Add Any-Gun Holster", Good, () => AddExtra(ExtraKinds.LongGun, null));
            rifle.ElementTooltip = "Takes rifles, shotguns and pistols, like the back slots. It appears on your back; move it in the Holster Editor.";
            var dup = _extras.CreateFunction("Duplicate Selected Holster", Accent, DuplicateSelected);
            dup.ElementTooltip = "Adds a new holster of the same type next to the one selected in the Holster Editor.";
            _extras.CreateFunction("Edit Selected In Holster Editor", Soft, () => BoneLib.BoneMenu.Menu.OpenPage(_editor));
            _extras.CreateFunction("Remove Selected Added Holster", Danger, () =>
            {
                HolsterSlot slot = Selected;
                // Only added holsters can be removed this way. Vanilla ones are refused with a
                // warning.
                if (slot == null || !slot.IsExtra) { Notify("Select an added holster (+) in the Holster Editor first", true); return; }
                // The name is captured before the dialog so the confirmation message and the final
                // notification can still show it after the slot is removed.
                string name = slot.Name;
                Confirm("Remove holster?", "Remove '" + name + "'? Whatever it holds is dropped.", () =>
                {
                    ExtraHolsters.Remove(slot);
                    Notify("Removed '" + name + "'", false);
                    OnHolstersChanged();
                });
            });
            // The layout name is read when the button is pressed, and RemoveAll returns how many
            // holsters it removed for the message.
            _extras.CreateFunction("Remove All Added Holsters", Danger, () =>
                Confirm("Remove all added holsters?", "Removes every holster you added to '" + LayoutManager.Current.Name + "'. Items in them are dropped.", () =>
                {
                    int count = ExtraHolsters.RemoveAll();
                    Notify("Removed " + count + " added holster(s)", false);
                    OnHolstersChanged();
                }));

            // Both Fusion toggles share SetExtrasInFusion so either page can change the setting.
            _extrasPageFusionToggle = _extras.CreateBool("Work In Fusion Lobbies", Soft, Settings.ExtrasInFusion.Value, SetExtrasInFusion);
            _extrasPageFusionToggle.ElementTooltip = "Keep added holsters in Fusion lobbies. Everyone, with or without the mod, sees what's in them.";
            var note = _extras.CreateFunction("Added holsters are saved per layout", Muted, () => { });
            note.ElementTooltip = "Each layout has its own added holsters. They are copies of your avatar's real holsters, so they look and work the same.";
        }

        private static void BuildLoadouts()
        {
            var note = _loadouts.CreateFunction("Each one makes a NEW layout", Muted, () => { });
            note.ElementTooltip = "Your current layout is kept. Switch back any time from Layouts > Load Layout.";
            foreach (Loadout loadout in Loadouts.All)
            {
                // Adds a count suffix only when the loadout has added holsters. For example,
                // AddedCount 2 gives " (+2)", and 0 gives no suffix.
                string count = loadout.AddedCount > 0 ? " (+" + loadout.AddedCount + ")" : "";
                var button = _loadouts.CreateFunction(loadout.Name + count, Soft, () =>
                    Confirm(loadout.Name, loadout.Description + " Creates a new layout; your current one is kept.",
                        () => ApplyLoadout(loadout)));
                button.ElementTooltip = loadout.Description;
            }
        }

        /// <summary>
        /// Loadouts.Apply returns the created layout's name, or null with an optional warning. It
        /// also reports how many parts were applied and skipped.
        /// </summary>
        private static void ApplyLoadout(Loadout loadout)
        {
            int applied, skipped;
            string warning;
            string created = Loadouts.Apply(loadout, out applied, out skipped, out warning);
            // On a null result, the warning from Apply is shown if there is one, otherwise a
            // generic message, and nothing else is refreshed.
            if (created == null) { Notify(warning ?? "Couldn't apply that loadout", true, 4f); return; }
            OnHolstersChanged();
            RebuildLoadList();
            // A loadout that applied only in part is reported as a warning with the skipped count,
            // and shown for longer than the success message.
            if (skipped > 0)
                Notify("Loaded '" + created + "' (" + skipped + " part(s) skipped" + (warning != null ? ": " + warning : "") + ")", true, 5f);
            else
                Notify("Loaded '" + created + "'. Fine-tune it in the Holster Editor.", false, 4f);
        }

        private static void BuildFit()
        {
            _fitLabel = _fit.CreateFunction("Body: -", Muted, () => RefreshFit());
            _fitLabel.ElementTooltip = "What the mod measured on your current avatar.";
            // The starting value true is a placeholder; RefreshAll sets it to the current layout's
            // FitToBody. Toggling writes to the layout and marks every holster edited so it is
            // placed again.
            _fitToggle = _fit.CreateBool("Fit To Avatar Shape", Good, true, v =>
            {
                LayoutManager.Current.FitToBody = v;
                HolsterApplier.NotifyAllEdited();
                RefreshEditor();
                RefreshFit();
            });
            _fitToggle.ElementTooltip = "When you change avatars, moved and added holsters keep the same distance from the body surface, so they don't sink into wide avatars or float off thin ones. Saved per layout.";
            // Like the fit toggle, this one is stored per layout and corrected by RefreshAll after
            // Build.
            _scaleWithAvatar = _fit.CreateBool("Scale With Avatar Height", Soft, true, v =>
            {
                LayoutManager.Current.ScaleWithAvatar = v;
                HolsterApplier.NotifyAllEdited();
                RefreshEditor();
                RefreshFit();
            });
            _scaleWithAvatar.ElementTooltip = "On: one layout fits tall and short avatars. Off: offsets are exact meters (also turns off shape fitting). Saved per layout.";
            var rebase = _fit.CreateFunction("Use This Avatar As Reference", Accent, () =>
            {
                // Rebasing is refused unless shape fitting is active. RebaseAll returns the number
                // of holsters it re-measured.
                if (!BodyFit.FitActive) { Notify("Turn on Fit To Avatar Shape first", true); return; }
                int count = HolsterApplier.RebaseAll();
                RefreshEditor();
                Notify(count + " holster(s) now measured from this avatar", false);
            });
            rebase.ElementTooltip = "Nothing moves now. Other avatars will be fitted starting from this avatar's body. Use it after fine-tuning a layout here.";
            _fit.CreateBool("Popup When Switching Avatars", Soft, Settings.NotifyAvatarFit.Value,
                v => { Settings.NotifyAvatarFit.Value = v; Settings.Save(); });
            var recal = _fit.CreateFunction("Recalibrate (stand straight, 3s)", Soft, StartRecalibrate);
            recal.ElementTooltip = "Re-measures your avatar's body. Use if limb holsters look twisted or the fit looks off.";
        }

        private static void BuildFusion()
        {
            _fusionLabel = _fusion.CreateFunction("Fusion: -", Muted, () => RefreshStatus());
            // Saves the sharing choice and re-applies the layout so the change takes effect, then
            // updates the Fusion labels.
            _shareToggle = _fusion.CreateBool("Everyone Sees My Holsters", Good, Settings.ShareWithEveryone.Value, v =>
            {
                Settings.ShareWithEveryone.Value = v;
                Settings.Save();
                HolsterApplier.OnLayoutReplaced();
                RefreshStatus();
            });
            _shareToggle.ElementTooltip = "Players WITHOUT Custom Holsters see the items in your moved holsters where you actually put them. Off: they see them at the vanilla spots.";
            _fusionPageExtrasToggle = _fusion.CreateBool("Added Holsters In Lobbies", Soft, Settings.ExtrasInFusion.Value, SetExtrasInFusion);
            _fusionPageExtrasToggle.ElementTooltip = "Keep added holsters in Fusion lobbies. Everyone sees what's in them.";
            _liveLabel = _fusion.CreateFunction("Sharing: -", Muted, () => RefreshStatus());
            _liveLabel.ElementTooltip = "How many holstered items your game is currently streaming to the lobby.";
            // Press shows an eight-second explanation popup and changes nothing.
            _fusion.CreateFunction("How Does This Work?", Muted, () =>
                Notify("Items in moved or added holsters are streamed like an item in your hand, so other players see them where your holster really is. They don't need the mod.", false, 8f));
        }

        private static void BuildPreview()
        {
            // Starts off. Tick later keeps this toggle matching the preview's actual visibility if
            // the preview is shown or hidden some other way.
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
            _preview.CreateFunction("Recenter In Front Of Me", Accent, () => AvatarPreview.Recenter());
            var refreshPose = _preview.CreateFunction("Refresh Pose", Accent, () => { if (AvatarPreview.IsVisible) AvatarPreview.Rebuild(); });
            refreshPose.ElementTooltip = "Re-captures your avatar's current pose for the preview figure.";
            // Preview height ranges from 0.2 to 1.5 m in 0.1 steps and is saved at once. The
            // figure is rebuilt only while it is visible.
            _previewSize = _preview.CreateFloat("Preview Size (m)", Soft, Settings.PreviewHeight.Value, 0.1f, 0.2f, 1.5f, v =>
            {
                Settings.PreviewHeight.Value = v;
                Settings.Save();
                if (AvatarPreview.IsVisible) AvatarPreview.Rebuild();
            });
            _preview.CreateBool("Live Gizmo On Real Holster", Soft, Settings.ShowLiveGizmo.Value,
                v => { Settings.ShowLiveGizmo.Value = v; Settings.Save(); });
            var legend = _preview.CreateFunction("Legend: Yellow=Editing Cyan=Moved", Muted, () => { });
            legend.ElementTooltip = "Yellow = holster being edited, Cyan = moved, Green = added by you, White = vanilla, Orange = ammo pouch. Red/green/blue sticks = holster X/Y/Z.";
        }

        private static void BuildLayouts()
        {
            _layoutLabel = _layouts.CreateFunction("Active: -", Gold, () => { });
            _avatarLabel = _layouts.CreateFunction("Avatar: -", Muted, () => { });
            // Only stores the text. Save As New and New Vanilla Layout read _pendingName when
            // pressed.
            _layouts.CreateString("Layout Name", Soft, _pendingName, v => _pendingName = v).ElementTooltip = "Name used by Save As New and New Vanilla Layout.";
            _layouts.CreateFunction("Save", Good, () => { LayoutManager.Save(); Notify("Saved '" + LayoutManager.Current.Name + "'", false); });
            // The notification shows the name returned by SaveAs or CreateNew, which is the name
            // actually used.
            _layouts.CreateFunction("Save As New (uses name)", Good, () => { var created = LayoutManager.SaveAs(_pendingName); Notify("Saved as '" + created + "'", false); });
            _layouts.CreateFunction("New Vanilla Layout (uses name)", Soft, () => { var created = LayoutManager.CreateNew(_pendingName); Notify("Created '" + created + "'", false); });
            _load = _layouts.CreatePage("Load Layout...", Accent, 0, true);
            _layouts.CreateFunction("Use As Default Layout", Soft, () =>
            {
                LayoutManager.SetCurrentAsDefault();
                RefreshLayoutLabels();
                Notify("'" + LayoutManager.Current.Name + "' is now the default", false);
            });
            var bind = _layouts.CreateFunction("Bind Layout To This Avatar", Accent, () =>
            {
                // Binding needs the current avatar's barcode. Without it the binding call is
                // skipped with a warning.
                if (string.IsNullOrEmpty(LayoutManager.CurrentAvatarBarcode)) { Notify("No avatar detected yet", true); return; }
                LayoutManager.BindCurrentAvatar();
                Notify("This avatar now uses '" + LayoutManager.Current.Name + "'", false);
            });
            bind.ElementTooltip = "Whenever you switch into this avatar, this layout loads automatically.";
            _layouts.CreateFunction("Unbind This Avatar", Soft, () => { LayoutManager.UnbindCurrentAvatar(); Notify("Avatar unbound (uses the default layout)", false); });
            _layouts.CreateBool("Auto-Load Avatar Layouts", Soft, Settings.AutoLoadAvatarLayouts.Value,
                v => { Settings.AutoLoadAvatarLayouts.Value = v; Settings.Save(); });
            _layouts.CreateBool("Auto-Save Edits", Soft, Settings.AutoSave.Value,
                v => { Settings.AutoSave.Value = v; Settings.Save(); });
            _layouts.CreateFunction("Delete This Layout", Danger, () =>
            {
                // The layout name is captured when the button is pressed and passed to
                // DeleteCurrent after confirmation.
                string name = LayoutManager.Current.Name;
                BoneLib.BoneMenu.Menu.DisplayDialog("Delete layout?", "Delete '" + name + "'? This can't be undone.", null,
                    () => { LayoutManager.DeleteCurrent(name); Notify("Deleted '" + name + "'", false); }, null);
            });
            _layouts.CreateFunction("Open Layouts Folder (desktop)", Muted, () =>
            {
                try { Application.OpenURL("file:///" + LayoutManager.LayoutDir.Replace('\\', '/')); }
                catch (Exception) { Notify(LayoutManager.LayoutDir, false); }
            });
        }

        private static void BuildSettings()
        {
            // Changes only the current layout's global multiplier. Grab radii are marked for
            // reapplication, and the layout is marked edited rather than saved here.
            _globalGrab = _settings.CreateFloat("Global Grab Radius (x)", Good, 1f, 0.1f, 0.1f, 5f, value =>
            {
                LayoutManager.Current.GlobalGrabRadius = value;
                HolsterApplier.MarkGrabDirty();
                LayoutManager.MarkEdited();
            });
            _globalGrab.ElementTooltip = "Multiplies every holster's grab radius. Saved per layout.";
            _settings.CreateBool("Re-seat Holstered Items", Soft, Settings.ReseatHolsteredItems.Value,
                v => { Settings.ReseatHolsteredItems.Value = v; Settings.Save(); }).ElementTooltip =
                "After moving a holster, snap the item it holds to the new spot (offline). In Fusion lobbies the mod handles this itself.";
            _settings.CreateBool("Hand Placement Copies Rotation", Soft, Settings.CopyHandRotation.Value,
                v => { Settings.CopyHandRotation.Value = v; Settings.Save(); });
            // Mirroring.CopySide takes -1 for left-to-right and 1 for right-to-left, matching the
            // button labels. It returns the number of holsters written.
            _settings.CreateFunction("Copy Left Side -> Right", Accent, () =>
            {
                int n = Mirroring.CopySide(-1);
                RefreshEditor();
                Notify("Mirrored " + n + " holster(s) to the right", false);
            });
            _settings.CreateFunction("Copy Right Side -> Left", Accent, () =>
            {
                int n = Mirroring.CopySide(1);
                RefreshEditor();
                Notify("Mirrored " + n + " holster(s) to the left", false);
            });
            _settings.CreateFunction("Flip Whole Layout (L <-> R)", Accent, () =>
            {
                Mirroring.FlipWholeLayout();
                RefreshEditor();
                Notify("Layout flipped", false);
            });
            _settings.CreateFunction("Reset All Positions", Danger, () =>
                Confirm("Reset all positions?", "Every holster goes back to its vanilla spot (added holsters to their default spot). Names and grab radius are kept.",
                    () =>
                    {
                        // Resets every registered slot, passing false where the single-holster
                        // reset passes true.
                        foreach (HolsterSlot slot in HolsterRegistry.Slots) HolsterApplier.ResetSlot(slot, false);
                        RefreshEditor();
                        Notify("All holsters reset", false);
                    }));
            _settings.CreateFunction("Reset All Grab Radii", Danger, () =>
            {
                LayoutManager.Current.GlobalGrabRadius = 1f;
                // Sets the global multiplier and every stored placement back to 1 and skips null
                // entries. NotifyAllEdited then has all holsters applied again.
                foreach (HolsterPlacement placement in LayoutManager.Current.Holsters.Values) if (placement != null) placement.GrabRadius = 1f;
                HolsterApplier.NotifyAllEdited();
                RefreshAll();
                Notify("Grab radii reset", false);
            });
            _settings.CreateFunction("Reset All Names", Danger, () =>
                Confirm("Reset all names?", "Every holster goes back to its automatic name.", () =>
                {
                    // Passing an empty name clears each holster's custom name, and
                    // OnHolstersChanged then rebuilds the list labels.
                    foreach (HolsterSlot slot in HolsterRegistry.Slots) HolsterNames.Set(slot, "");
                    OnHolstersChanged();
                    Notify("Names reset", false);
                }));
            _settings.CreateFunction("Reset Layout To Vanilla", Danger, () =>
                Confirm("Reset whole layout?", "Clears every position, name, grab radius and added holster in '" + LayoutManager.Current.Name + "'.", () =>
                {
                    // Clears the stored placements and added holsters first. Sync then removes the
                    // added holsters from the rig, and the applier moves every holster back.
                    LayoutManager.Current.Holsters.Clear();
                    LayoutManager.Current.Extras.Clear();
                    LayoutManager.Current.GlobalGrabRadius = 1f;
                    ExtraHolsters.Sync();
                    HolsterApplier.NotifyAllEdited();
                    OnHolstersChanged();
                    Notify("Layout reset to vanilla", false);
                }));
            var recal = _settings.CreateFunction("Recalibrate (stand straight, 3s)", Soft, StartRecalibrate);
            recal.ElementTooltip = "Re-measures your avatar's body parts. Use if limb holsters look twisted.";
            // Drops the registry and asks Core to run setup again, which finds the holsters anew.
            _settings.CreateFunction("Rescan Holsters", Soft, () => { HolsterRegistry.Clear(true); Core.Instance?.ScheduleSetup(false); });
            _settings.CreateFunction("Custom Holsters v1.2.0", Muted, () => { });
        }

        /// <summary>
        /// Shared handler for both Fusion toggles. It saves the value and sets only the toggle that
        /// still differs, so both pages show the same state, then resyncs added holsters.
        /// </summary>
        private static void SetExtrasInFusion(bool v)
        {
            Settings.ExtrasInFusion.Value = v;
            Settings.Save();
            if (_extrasPageFusionToggle != null && _extrasPageFusionToggle.Value != v) _extrasPageFusionToggle.Value = v;
            if (_fusionPageExtrasToggle != null && _fusionPageExtrasToggle.Value != v) _fusionPageExtrasToggle.Value = v;
            ExtraHolsters.Sync();
            RefreshExtras();
        }

        // ------------------------------------------------------------ anchors

        private static void StartRecalibrate()
        {
            // Recalibration reuses the countdown: after three seconds it schedules a fresh setup,
            // so the user has time to stand straight.
            StartCountdown("Stand straight, arms relaxed", () =>
            {
                Core.Instance?.ScheduleSetup(false);
                Notify("Recalibrated", false);
            });
        }

        // ------------------------------------------------------------ adding

        private static void AddExtra(string kind, HolsterSlot copyFrom)
        {
            // ExtraHolsters.Add returns the new slot, or null with an optional reason.
            string why;
            HolsterSlot slot = ExtraHolsters.Add(kind, copyFrom, out why);
            if (slot == null) { Notify(why ?? "Couldn't add a holster", true); return; }
            // Selects the new holster, rebuilds the list and labels, and opens the editor, so it
            // can be moved at once.
            Select(slot);
            OnHolstersChanged();
            string spot = HolsterNames.Location(slot);
            Notify("Added '" + slot.Name + "'" + (string.IsNullOrEmpty(spot) ? "" : " at " + spot) + ". Move or rename it here.", false, 4f);
            BoneLib.BoneMenu.Menu.OpenPage(_editor);
        }

        private static void DuplicateSelected()
        {
            HolsterSlot slot = Selected;
            if (slot == null) { Notify("Select a holster in the Holster Editor first", true); return; }
            if (slot.IsAmmoPouch) { Notify("The ammo pouch can't be duplicated", true); return; }
            // Added holsters keep their own kind. A vanilla holster becomes a LongGun extra if its
            // accepted SlotType mask includes LongGun, otherwise a Sidearm extra.
            string kind = slot.IsExtra ? slot.ExtraKind
                        : (slot.Accepts & Il2CppSLZ.Marrow.SlotType.LongGun) != 0 ? ExtraKinds.LongGun : ExtraKinds.Sidearm;
            AddExtra(kind, slot);
        }

        // ------------------------------------------------------------ rename

        private static void RenameSelected(string name)
        {
            HolsterSlot slot = Selected;
            if (slot == null) { Notify("Load into a level first", true); return; }
            // HolsterNames.Set returns the label now in effect, or null. A null result leaves the
            // menu unchanged with no notification.
            string label = HolsterNames.Set(slot, name);
            if (label != null)
            {
                Notify(string.IsNullOrWhiteSpace(name) ? "Using automatic name '" + label + "'" : "Renamed to '" + label + "'", false);
                OnHolstersChanged();
            }
        }

        // ------------------------------------------------------------ selection + edits

        private static void SelectOffset(int delta)
        {
            // No bounds check here. Selected wraps the index when RefreshEditor reads it.
            _selectedIndex += delta;
            RefreshEditor();
        }

        private static void Select(HolsterSlot slot)
        {
            // A slot that is not in the registry gives -1, which leaves the selection unchanged.
            int index = HolsterRegistry.Slots.IndexOf(slot);
            if (index >= 0) _selectedIndex = index;
            RefreshEditor();
        }

        /// <summary>
        /// Called by each position slider. BeginEdit supplies the placement to change, and
        /// NotifyEdited has the holster placed again.
        /// </summary>
        private static void SetPosition(int axis, float cm)
        {
            HolsterSlot slot = Selected;
            if (slot == null) return;
            HolsterPlacement placement = HolsterApplier.BeginEdit(slot);
            // Slider centimetres are stored as metres, so 12.5 cm becomes 0.125.
            float metres = cm / 100f;
            if (axis == 0) placement.Position.x = metres;
            else if (axis == 1) placement.Position.y = metres;
            else placement.Position.z = metres;
            HolsterApplier.NotifyEdited(slot);
            RefreshStateLabel(slot);
        }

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
        /// Unlike the position and rotation edits, this writes straight to the layout's placement,
        /// creating it if needed. It then marks grab radii dirty and the layout edited.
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
            // Advances Fine to Normal to Coarse and back to Fine, using the enum's order and a
            // modulo of 3.
            _step = (StepSize)(((int)_step + 1) % 3);
            ApplyStep();
        }

        private static void ApplyStep()
        {
            // Fine gives 0.5 cm and 1 degree, Normal gives 1 cm and 5 degrees, and Coarse gives 5
            // cm and 15 degrees. The label reads, for example, "Step: Normal (1 cm / 5 deg)".
            float cm = _step == StepSize.Fine ? 0.5f : _step == StepSize.Normal ? 1f : 5f;
            float degrees = _step == StepSize.Fine ? 1f : _step == StepSize.Normal ? 5f : 15f;
            _px.IncrementValue = cm;
            _py.IncrementValue = cm;
            _pz.IncrementValue = cm;
            _rx.IncrementValue = degrees;
            _ry.IncrementValue = degrees;
            _rz.IncrementValue = degrees;
            _stepButton.ElementName = "Step: " + _step + " (" + cm + " cm / " + degrees + " deg)";
        }

        private static void StartHandPlacement(bool left)
        {
            HolsterSlot slot = Selected;
            if (slot == null) return;
            // Keeps the slot Id rather than the slot. When the countdown ends, the slot is looked
            // up again, and nothing happens if it or the hand is gone.
            string id = slot.Id;
            StartCountdown("Hold your " + (left ? "left" : "right") + " hand where " + slot.Name + " should go", () =>
            {
                Il2CppSLZ.Marrow.Hand hand = left ? BoneLib.Player.LeftHand : BoneLib.Player.RightHand;
                HolsterSlot captured = HolsterRegistry.Find(id);
                if (hand != null && captured != null)
                {
                    Transform handTransform = hand.transform;
                    // The hand's rotation is passed only when Copy Rotation is on. Otherwise null
                    // is passed, so only the position comes from the hand.
                    Quaternion? rotation = Settings.CopyHandRotation.Value ? handTransform.rotation : null;
                    HolsterApplier.PlaceAt(captured, handTransform.position, rotation);
                    RefreshEditor();
                    Notify(captured.Name + " placed", false);
                }
            });
        }

        /// <summary>
        /// Arms the single countdown slot that Tick checks. Starting a new countdown replaces any
        /// pending message and action.
        /// </summary>
        private static void StartCountdown(string message, Action action)
        {
            _countdownMessage = message;
            _countdownAction = action;
            _countdownEnd = Time.realtimeSinceStartup + 3f;
            _countdownShown = 4;
        }

        private static void Confirm(string title, string message, Action action)
        {
            // Thin wrapper for a BoneMenu dialog whose confirm button runs the action.
            BoneLib.BoneMenu.Menu.DisplayDialog(title, message, null, action, null);
        }

        private static void SetPreview(bool visible)
        {
            AvatarPreview.SetVisible(visible);
            // After the request, the toggle is set from the preview's actual visibility, which may
            // differ from what was asked for.
            if (_previewToggle != null) _previewToggle.Value = AvatarPreview.IsVisible;
            RefreshEditor();
        }

        // ------------------------------------------------------------ public refresh

        public static void OnRigReady() => OnHolstersChanged();

        /// <summary>
        /// Called after any change to the set of holsters or their names. It does nothing until
        /// Build has run.
        /// </summary>
        public static void OnHolstersChanged()
        {
            if (!_built) return;
            RebuildChooseList();
            RefreshAll();
        }

        private static void RebuildChooseList()
        {
            if (!_built) return;
            // Empties and refills the list so it matches the registry. Invalid slots get no entry,
            // and the Add button always comes last.
            _choose.RemoveAll();
            foreach (HolsterSlot slot in HolsterRegistry.Slots)
            {
                if (!slot.IsValid) continue;
                _choose.CreateFunction(HolsterNames.ListLabel(slot, 40), HolsterNames.ListColor(slot), () =>
                {
                    Select(slot);
                    BoneLib.BoneMenu.Menu.OpenPage(_editor);
                });
            }
            _choose.CreateFunction("+ Add New Holster...", Good, () => BoneLib.BoneMenu.Menu.OpenPage(_extras));
        }

        /// <summary>
        /// Redraws every page from the current layout and state.
        /// </summary>
        private static void RefreshAll()
        {
            if (!_built) return;
            RefreshEditor();
            RefreshLayoutLabels();
            RefreshStatus();
            RefreshExtras();
            RefreshFit();
            HolsterLayout layout = LayoutManager.Current;
            if (layout != null)
            {
                // Each toggle is set only when it differs from the layout's value.
                if (_scaleWithAvatar != null && _scaleWithAvatar.Value != layout.ScaleWithAvatar) _scaleWithAvatar.Value = layout.ScaleWithAvatar;
                if (_fitToggle != null && _fitToggle.Value != layout.FitToBody) _fitToggle.Value = layout.FitToBody;
                if (_globalGrab != null) _globalGrab.Value = layout.GlobalGrabRadius;
            }
        }

        private static void RefreshEditor()
        {
            if (!_built) return;
            HolsterSlot slot = Selected;
            // Tells the preview which holster to highlight, or none when nothing is selected.
            AvatarPreview.SelectedId = slot != null ? slot.Id : null;

            // With no slot, no layout or no calibration, the editor shows placeholders and the
            // sliders keep their last values.
            if (slot == null || LayoutManager.Current == null || !AnchorResolver.IsCalibrated)
            {
                _selected.ElementName = "Holster: (load a level)";
                _state.ElementName = "Now At: -";
                _anchorButton.ElementName = "Attach To: -";
                _renameLabel.ElementName = "Renaming: -";
                return;
            }

            string name = Trim(slot.Name, 26);
            // The position shown counts from 1, so index 0 of 5 slots reads "(1/5)".
            _selected.ElementName = (slot.IsExtra ? "Holster: + " : "Holster: ") + name + "  (" + (_selectedIndex + 1) + "/" + HolsterRegistry.Slots.Count + ")";
            _selected.ElementColor = slot.IsExtra ? Good : Gold;
            _renameLabel.ElementName = "Renaming: " + name;

            HolsterPlacement placement = LayoutManager.Current.Get(slot.Id);
            HolsterPlacement shown;
            // A holster that has not been moved shows its live pose, measured from its default
            // anchor, so the sliders start from where it really is. The grab radius still comes
            // from any stored placement.
            if (placement == null || !placement.Moved)
            {
                shown = new HolsterPlacement();
                HolsterApplier.GetCurrentWorldPose(slot, out Vector3 position, out Quaternion rotation);
                HolsterApplier.CaptureFromWorld(shown, HolsterApplier.DefaultAnchorFor(slot), position, rotation);
                shown.GrabRadius = placement != null ? placement.GrabRadius : 1f;
            }
            else shown = HolsterApplier.ForDisplay(placement);

            _anchorButton.ElementName = "Attach To: " + BodyAnchorUtil.Pretty(shown.Anchor) + " >";
            // Metres become centimetres rounded to 0.1, so 0.1234 m shows as 12.3.
            _px.Value = Round(shown.Position.x * 100f);
            _py.Value = Round(shown.Position.y * 100f);
            _pz.Value = Round(shown.Position.z * 100f);
            _rx.Value = Round(shown.Rotation.x);
            _ry.Value = Round(shown.Rotation.y);
            _rz.Value = Round(shown.Rotation.z);
            _grab.Value = shown.GrabRadius;
            RefreshStateLabel(slot);
        }

        /// <summary>
        /// Runs after every slider edit, as well as from RefreshEditor. The anchor label is
        /// overwritten only for moved holsters.
        /// </summary>
        private static void RefreshStateLabel(HolsterSlot slot)
        {
            HolsterPlacement placement = LayoutManager.Current.Get(slot.Id);
            bool moved = placement != null && placement.Moved;
            string spot = moved ? HolsterNames.Location(slot) : null;
            _state.ElementName = moved ? "Now At: " + (string.IsNullOrEmpty(spot) ? "Custom Spot" : spot) : "Now At: Normal Spot";
            _state.ElementColor = moved ? Accent : Muted;
            if (moved) _anchorButton.ElementName = "Attach To: " + BodyAnchorUtil.Pretty(placement.Anchor) + " >";
        }

        private static void RefreshExtras()
        {
            if (!_built) return;
            string blocked = ExtraHolsters.BlockedReason;
            // When added holsters are blocked, the reason is added to the count and the label
            // turns red.
            _extrasLabel.ElementName = "Added: " + ExtraHolsters.DefinedCount + (blocked != null ? " (off: " + blocked + ")" : "");
            _extrasLabel.ElementColor = blocked != null ? Danger : Muted;
        }

        private static void RefreshFit()
        {
            if (!_built) return;
            HolsterLayout layout = LayoutManager.Current;
            // Missing measurements take priority, then fixed-metre mode. Otherwise the body
            // summary is shown, cut to 60 characters.
            if (!BodyFit.HasMeasurement) { _fitLabel.ElementName = "Body: load into a level"; return; }
            if (layout != null && !layout.ScaleWithAvatar) { _fitLabel.ElementName = "Fit off (exact meters)"; return; }
            _fitLabel.ElementName = Trim(BodyFit.Summary, 60);
        }

        private static void RefreshLayoutLabels()
        {
            if (!_built || LayoutManager.Current == null) return;
            string name = LayoutManager.Current.Name;
            // The default layout is matched ignoring case, so "Main" and "main" both count.
            bool isDefault = string.Equals(name, Settings.DefaultLayout.Value, StringComparison.OrdinalIgnoreCase);
            _layoutLabel.ElementName = "Active: " + name + (isDefault ? " (default)" : "");

            string barcode = LayoutManager.CurrentAvatarBarcode;
            if (string.IsNullOrEmpty(barcode)) { _avatarLabel.ElementName = "Avatar: -"; return; }
            string bound = LayoutManager.GetBinding(barcode);
            // The avatar title is used when there is one, otherwise the barcode. The label also
            // shows the bound layout or "(unbound)".
            string avatar = string.IsNullOrEmpty(LayoutManager.CurrentAvatarTitle) ? barcode : LayoutManager.CurrentAvatarTitle;
            _avatarLabel.ElementName = "Avatar: " + Trim(avatar, 22) + (bound != null ? " -> " + bound : " (unbound)");
        }

        private static void RebuildLoadList()
        {
            if (!_built) return;
            // Rebuilt from ListLayouts each time, with the current layout in gold. A successful
            // load rebuilds it again so the gold marker moves.
            _load.RemoveAll();
            foreach (string layout in LayoutManager.ListLayouts())
            {
                bool current = LayoutManager.Current != null && string.Equals(layout, LayoutManager.Current.Name, StringComparison.OrdinalIgnoreCase);
                _load.CreateFunction(layout, current ? Gold : Soft, () =>
                {
                    if (LayoutManager.Load(layout, true))
                    {
                        Notify("Loaded '" + layout + "'", false);
                        RebuildLoadList();
                    }
                    else Notify("Couldn't load '" + layout + "'", true);
                });
            }
        }

        private static void RefreshStatus()
        {
            if (!_built) return;
            if (HolsterRegistry.Ready && LayoutManager.Current != null)
            {
                int moved = 0, added = 0;
                // Added holsters count only as added. Vanilla holsters count as moved when their
                // stored placement is marked Moved.
                foreach (HolsterSlot slot in HolsterRegistry.Slots)
                {
                    if (slot.IsExtra) { added++; continue; }
                    HolsterPlacement placement = LayoutManager.Current.Get(slot.Id);
                    if (placement != null && placement.Moved) moved++;
                }
                _status.ElementName = "Status: " + moved + " moved, " + added + " added | " + Trim(LayoutManager.Current.Name, 14);
            }
            else _status.ElementName = "Status: waiting for a level";

            _fusionLabel.ElementName = FusionCompat.Status;
            // Checks in order whether the player is in a lobby and whether the sharing patch is
            // active, and only then shows the live item count.
            if (!FusionCompat.InLobby) _liveLabel.ElementName = "Sharing: not in a lobby";
            else if (!FusionShare.Patched) _liveLabel.ElementName = "Sharing: unavailable (Fusion version)";
            else _liveLabel.ElementName = "Sharing: " + FusionShare.BroadcastCount + " holstered item(s) live";
        }

        // ------------------------------------------------------------ tick

        public static void Tick()
        {
            if (!_built) return;
            float now = Time.realtimeSinceStartup;

            if (_countdownEnd > 0f)
            {
                // Rounds the remaining time up. With the end at 10.0, now = 7.2 gives 3, which is
                // announced because 3 < 4, and 8.1 then gives 2. Zero is never announced.
                int seconds = Mathf.CeilToInt(_countdownEnd - now);
                if (seconds < _countdownShown && seconds > 0)
                {
                    _countdownShown = seconds;
                    Notify(_countdownMessage + "... " + seconds, false, 0.9f);
                }
                if (now >= _countdownEnd)
                {
                    // Clears the countdown before invoking it, so an action that starts a new
                    // countdown keeps it. Exceptions are logged instead of escaping Tick.
                    _countdownEnd = -1f;
                    Action action = _countdownAction;
                    _countdownAction = null;
                    try { action?.Invoke(); } catch (Exception e) { Core.Log.Error("Countdown action failed: " + e); }
                }
            }

            // Status, extras and the preview toggle refresh at most once every 1.5 seconds of real
            // time.
            if (now >= _nextStatusRefresh)
            {
                _nextStatusRefresh = now + 1.5f;
                RefreshStatus();
                RefreshExtras();
                if (_previewToggle.Value != AvatarPreview.IsVisible) _previewToggle.Value = AvatarPreview.IsVisible;
            }
        }

        /// <summary>
        /// Shows a popup that defaults to 2.5 seconds. If sending throws, the message is written to
        /// the log instead.
        /// </summary>
        public static void Notify(string message, bool warning, float seconds = 2.5f)
        {
            try
            {
                BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification
                {
                    Title = "Custom Holsters",
                    Message = message,
                    Type = warning ? BoneLib.Notifications.NotificationType.Warning : BoneLib.Notifications.NotificationType.Information,
                    PopupLength = seconds,
                    ShowTitleOnPopup = true
                });
            }
            catch (Exception) { Core.Log.Msg(message); }
        }

        /// <summary>
        /// Rounds to one decimal place: 12.34 becomes 123.4, then 123, then 12.3.
        /// </summary>
        private static float Round(float value) => Mathf.Round(value * 10f) / 10f;

        /// <summary>
        /// Keeps the result within max characters, with a tilde marking a cut. "Abcdef" with max 4
        /// becomes "Abc~", while null and short text are returned unchanged.
        /// </summary>
        private static string Trim(string text, int max)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= max) return text;
            return text.Substring(0, max - 1) + "~";
        }

        private static void TrySetLogo(Page page)
        {
            try
            {
                Assembly assembly = typeof(HolsterMenu).Assembly;
                string resource = null;
                // Any embedded resource ending in icon.png, ignoring case, qualifies, and the last
                // match wins.
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith("icon.png", StringComparison.OrdinalIgnoreCase)) resource = name;
                }
                if (resource == null) return;
                byte[] data;
                using (Stream stream = assembly.GetManifestResourceStream(resource))
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    data = buffer.ToArray();
                }
                // The 2x2 texture is only a starting size, because LoadImage resizes it to the
                // decoded image.
                Texture2D texture = new Texture2D(2, 2);
                if (UnityEngine.ImageConversion.LoadImage(texture, data))
                {
                    // Marks the texture so unloading of unused assets skips it. Any exception is
                    // logged as a warning and the page is left without a logo.
                    texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    texture.name = "CustomHolsters_Icon";
                    page.Logo = texture;
                }
            }
            catch (Exception e) { Core.Log.Warning("Couldn't load menu icon: " + e.Message); }
        }
    }
}
