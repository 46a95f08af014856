/*
 * Keeps one layout in memory as Current, stores each layout as a JSON file named after its
 * sanitized name, and keeps a separate JSON map from avatar barcode to layout name. Init has to
 * run first: it sets the paths, reads the bindings and loads or creates the starting layout. Edits
 * only schedule a write through MarkEdited, and Tick performs it once due; every operation that
 * replaces Current flushes a pending write first so edits reach the file they belong to.
 * LayoutSwitched fires when Current is replaced and LibraryChanged when files or bindings change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using static CustomHolsters.Core;
using CustomHolsters.Holsters;
using MelonLoader.Utils;
using UnityEngine;

namespace CustomHolsters.Layouts;

/// <summary>
/// Owns the layout files on disk, the in-memory current layout, and the
/// avatar -> layout bindings.
/// </summary>
public static class LayoutManager
{
    /// <summary>
    /// One options instance is shared by every read and write of layouts and bindings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    public static string RootDir { get; private set; }
    public static string LayoutDir { get; private set; }
    public static string BindingsPath { get; private set; }

    public static HolsterLayout Current { get; private set; }

    /// <summary>
    /// _saveAt is -1 when nothing is pending and otherwise the realtime second at which Tick should
    /// write.
    /// </summary>
    public static bool HasPendingSave => _saveAt > 0f;

    public static int BindingCount => _bindings.Count;

    /// Barcode of the avatar the player is wearing, "" when unknown.
    public static string CurrentAvatarBarcode { get; private set; } = "";
    public static string CurrentAvatarTitle { get; private set; } = "";

    private static Dictionary<string, string> _bindings = new Dictionary<string, string>();
    private static float _saveAt = -1f;

    public static event Action LayoutSwitched; // current layout replaced (load/new/delete)
    public static event Action LibraryChanged; // files or bindings changed (UI refresh)

    // Tolerant read: comments and trailing commas are accepted, enums are
    // written and read by name.
    private static JsonSerializerOptions CreateJsonOptions() => new JsonSerializerOptions
    {
        IncludeFields = true,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // ---- lifecycle --------------------------------------------------------------

    public static void Init()
    {
        RootDir = Path.Combine(MelonEnvironment.UserDataDirectory, "CustomHolsters");
        LayoutDir = Path.Combine(RootDir, "Layouts");
        BindingsPath = Path.Combine(RootDir, "AvatarBindings.json");
        // Creating the Layouts folder also creates the CustomHolsters folder above it.
        Directory.CreateDirectory(LayoutDir);
        // Bindings are read before the layout so they are available as soon as a layout is
        // current.
        LoadBindings();

        var preferred = Settings.DefaultLayout.Value;
        if (string.IsNullOrWhiteSpace(preferred)) preferred = "Default";
        // When the preferred layout is missing or unreadable, a blank layout under that name
        // becomes current and is written at once.
        if (!Load(preferred, announce: false))
        {
            Current = new HolsterLayout { Name = SanitizeName(preferred) };
            Save();
        }
    }

    // ---- library ----------------------------------------------------------------

    public static List<string> ListLayouts()
    {
        if (!Directory.Exists(LayoutDir)) return new List<string>();
        // Layout names are file names without the extension, sorted without regard to case.
        return Directory.GetFiles(LayoutDir, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool Exists(string name) => File.Exists(PathFor(name));

    public static bool Load(string name, bool announce = true)
    {
        // Pending edits to the layout being left are written before it is replaced.
        FlushPendingSave();
        var path = PathFor(name);
        if (!File.Exists(path)) return false;
        try
        {
            var json = File.ReadAllText(path);
            var layout = JsonSerializer.Deserialize<HolsterLayout>(json, JsonOptions);
            if (layout == null) return false;
            // The name comes from the file, not from the JSON, so a renamed file loads under its
            // new name.
            layout.Name = Path.GetFileNameWithoutExtension(path);
            layout.Sanitize();
            Current = layout;
            // When HolsterRegistry.Migrate reports a change, the migrated layout is written
            // straight back.
            if (HolsterRegistry.Migrate(layout)) Save();
            if (announce) Log.Msg($"Loaded layout '{layout.Name}'");
            HolsterApplier.OnLayoutReplaced();
            LayoutSwitched?.Invoke();
            return true;
        }
        catch (Exception e)
        {
            // A read or parse failure happens before Current is assigned, so the previous layout
            // stays current.
            Log.Error($"Failed to load layout '{name}': {e.Message}");
            return false;
        }
    }

    public static void Save()
    {
        // The pending write is cancelled first, even if this save then fails.
        _saveAt = -1f;
        if (Current == null) return;
        try
        {
            Directory.CreateDirectory(LayoutDir);
            Current.Name = SanitizeName(Current.Name);
            Current.ModVersion = "1.2.0";
            Current.FormatVersion = HolsterLayout.CurrentFormat;
            // Prune changes the in-memory layout too, not just what is written.
            Current.Prune();
            var path = PathFor(Current.Name);
            // The whole text goes to a .tmp file first; the old file is removed only after that
            // write has succeeded.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, JsonOptions));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            LibraryChanged?.Invoke();
        }
        catch (Exception e)
        {
            Log.Error($"Failed to save layout: {e.Message}");
        }
    }

    /// <summary>Saves the current layout under a new name and switches to it.</summary>
    public static string SaveAs(string name)
    {
        FlushPendingSave();
        // The new name never overwrites a file: SaveAs("Spy") with Spy.json present saves as "Spy
        // 2".
        name = UniqueName(SanitizeName(name));
        // The old layout's file is left as it was; only the copy is written.
        Current = Current.Clone(name);
        Save();
        LayoutSwitched?.Invoke();
        return name;
    }

    public static string CreateNew(string name)
    {
        FlushPendingSave();
        name = UniqueName(SanitizeName(name));
        Current = new HolsterLayout { Name = name };
        Save();
        HolsterApplier.OnLayoutReplaced();
        LayoutSwitched?.Invoke();
        return name;
    }

    /// <summary>
    /// Deletes the current layout, or the named one when it is no longer current (the current
    /// layout changed while a confirmation was open); the current layout then stays.
    /// </summary>
    public static void DeleteCurrent(string name = null)
    {
        // A null name or the current name means the current layout is deleted, and its pending
        // write is cancelled so Tick can't write the file back.
        bool current = name == null || name == Current.Name;
        if (current) _saveAt = -1f;
        name ??= Current.Name;
        try
        {
            if (File.Exists(PathFor(name))) File.Delete(PathFor(name));
        }
        catch (Exception e)
        {
            Log.Error($"Failed to delete layout: {e.Message}");
            return;
        }

        // Every avatar bound to the deleted layout loses its binding; the keys are copied to a
        // list because the dictionary is changed inside the loop.
        foreach (var kv in _bindings.Where(kv => kv.Value == name).Select(kv => kv.Key).ToList())
            _bindings.Remove(kv);
        SaveBindings();

        var fallback = Settings.DefaultLayout.Value;
        // If the default is the deleted layout or fails to load, the first remaining layout (by
        // name) is loaded. If there is none, a new "Default" is created, and the setting is then
        // pointed at whatever is now current. Deleting a layout that isn't current loads nothing.
        if (fallback == name || (current && !Load(fallback)))
        {
            var remaining = ListLayouts();
            if (current && (remaining.Count == 0 || !Load(remaining[0])))
                CreateNew("Default");
            Settings.DefaultLayout.Value = Current.Name;
            Settings.Save();
        }

        LibraryChanged?.Invoke();
    }

    public static void SetCurrentAsDefault()
    {
        Settings.DefaultLayout.Value = Current.Name;
        Settings.Save();
    }

    // ---- autosave ---------------------------------------------------------------

    /// <summary>Call after every edit; when Auto-save is on, a write to disk is scheduled shortly after.</summary>
    public static void MarkEdited()
    {
        // Each edit moves the deadline to 1.5 seconds from now, so a burst of edits ends in a
        // single write; with Auto-save off nothing is scheduled.
        if (Settings.AutoSave.Value)
            _saveAt = Time.realtimeSinceStartup + 1.5f;
    }

    public static void Tick()
    {
        // The scheduled write happens only here or through FlushPendingSave, so this has to be
        // called repeatedly.
        if (_saveAt > 0f && Time.realtimeSinceStartup >= _saveAt) Save();
    }

    public static void FlushPendingSave()
    {
        if (_saveAt > 0f) Save();
    }

    // ---- avatar bindings --------------------------------------------------------

    public static string GetBinding(string barcode)
    {
        // Returns null for an empty barcode or an avatar with no binding.
        return !string.IsNullOrEmpty(barcode) && _bindings.TryGetValue(barcode, out var l) ? l : null;
    }

    public static void BindCurrentAvatar()
    {
        if (string.IsNullOrEmpty(CurrentAvatarBarcode)) return;
        FlushPendingSave();
        // The layout is written first if its file doesn't exist yet, so the binding never names a
        // missing file.
        if (!Exists(Current.Name)) Save();
        _bindings[CurrentAvatarBarcode] = Current.Name;
        SaveBindings();
        LibraryChanged?.Invoke();
    }

    public static void UnbindCurrentAvatar()
    {
        if (string.IsNullOrEmpty(CurrentAvatarBarcode)) return;
        _bindings.Remove(CurrentAvatarBarcode);
        SaveBindings();
        LibraryChanged?.Invoke();
    }

    public static void OnAvatarChanged(string barcode, string title)
    {
        // Null becomes "", which is how the rest of this class tests for an unknown avatar.
        CurrentAvatarBarcode = barcode ?? "";
        CurrentAvatarTitle = title ?? "";
        if (!Settings.AutoLoadAvatarLayouts.Value) return;

        // The bound layout wins, then the default layout setting; it is loaded only if it differs
        // from Current by more than case and its file exists.
        var target = GetBinding(CurrentAvatarBarcode) ?? Settings.DefaultLayout.Value;
        if (!string.IsNullOrEmpty(target) && Current != null
            && !string.Equals(target, Current.Name, StringComparison.OrdinalIgnoreCase) && Exists(target))
            Load(target);
    }

    private static void LoadBindings()
    {
        // The map is reset first, so a failed or empty read leaves no bindings rather than stale
        // ones.
        _bindings = new Dictionary<string, string>();
        try
        {
            if (File.Exists(BindingsPath))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(BindingsPath), JsonOptions);
                if (d != null) _bindings = d;
            }
        }
        catch (Exception e)
        {
            Log.Error($"Failed to read avatar bindings: {e.Message}");
        }
    }

    private static void SaveBindings()
    {
        try
        {
            Directory.CreateDirectory(RootDir);
            // The bindings file is overwritten in place, without the temporary file Save uses.
            File.WriteAllText(BindingsPath, JsonSerializer.Serialize(_bindings, JsonOptions));
        }
        catch (Exception e)
        {
            Log.Error($"Failed to save avatar bindings: {e.Message}");
        }
    }

    // ---- files ------------------------------------------------------------------

    private static string PathFor(string name) => Path.Combine(LayoutDir, SanitizeName(name) + ".json");

    public static string SanitizeName(string name)
    {
        // Blank input becomes "Layout". Otherwise invalid characters become '_', then outer dots
        // and spaces are trimmed, so " .My Layout. " gives "My Layout"; results longer than 48
        // characters are cut to 48.
        if (string.IsNullOrWhiteSpace(name)) return "Layout";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();
        foreach (var c in name.Trim()) sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        var safe = sb.ToString().Trim('.', ' ');
        if (safe.Length == 0) safe = "Layout";
        if (safe.Length > 48) safe = safe.Substring(0, 48);
        return safe;
    }

    public static string UniqueName(string name)
    {
        // A name that is taken gets " 2" to " 999" appended, so "Spy" becomes "Spy 2" when
        // Spy.json exists. A long name is cut first, so the candidate fits in 48 characters.
        if (!Exists(name)) return name;
        for (int i = 2; i < 1000; i++)
        {
            var suffix = $" {i}";
            // For a 48-character name and i = 10, the suffix " 10" is three characters, so 45
            // characters are kept.
            var candidate = name.Substring(0, Math.Min(name.Length, 48 - suffix.Length)) + suffix;
            if (!Exists(candidate)) return candidate;
        }

        // Once " 2" to " 999" are all taken, the tick count is appended without cutting the name.
        return name + " " + DateTime.Now.Ticks;
    }
}
