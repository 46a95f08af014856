// Stand-in for BoneLib: the local player's rig, the level hooks, the BoneMenu page tree with its
// elements and dialog, and the popup notifier. Only the members the mod calls, plus what a host
// needs to drive the menu (press, step, type, answer the dialog).
using System;
using System.Collections.Generic;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
    }

    public class LevelInfo { }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;

        /// <summary>
        /// BoneLib raises these events itself when the game loads or unloads a level; here nothing
        /// raises them unless the host calls these two methods, as StandIn.Level does.
        /// </summary>
        public static void FireLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
        public static void FireLevelUnloaded() => OnLevelUnloaded?.Invoke();
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
        public string ElementTooltip { get; set; }
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
    }

    public class FunctionElement : Element
    {
        private readonly Action _action;
        public FunctionElement(string name, Color color, Action action) : base(name, color) { _action = action; }
        public void Press() => _action?.Invoke();
    }

    public class PageLinkElement : Element
    {
        public Page Target { get; }
        public PageLinkElement(Page target) : base(target.Name, target.Color) { Target = target; }
    }

    /// <summary>Setting Value from code only shows it; the callback runs when the player flips it.</summary>
    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public bool Value { get; set; }
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public void Flip() { Value = !Value; _callback?.Invoke(Value); }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;
        public float Value { get; set; }
        public float IncrementValue { get; set; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value;
            IncrementValue = increment;
            MinValue = min;
            MaxValue = max;
            _callback = callback;
        }

        /// <summary>The menu's arrows: one increment up or down, kept within the range.</summary>
        public void Step(int direction) => Set(Value + direction * IncrementValue);

        public void Set(float value)
        {
            Value = (float)Math.Round(Mathf.Clamp(value, MinValue, MaxValue), 4);
            _callback?.Invoke(Value);
        }
    }

    public class StringElement : Element
    {
        private readonly Action<string> _callback;
        public string Value { get; set; }
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color) { Value = value; _callback = callback; }
        public void Type(string text) { Value = text; _callback?.Invoke(text); }
    }

    public class Page
    {
        public static Page Root { get; set; }

        public string Name { get; }
        public Color Color { get; }
        public Page Parent { get; }
        public Texture2D Logo { get; set; }
        public readonly List<Element> Elements = new List<Element>();

        public Page(string name, Color color, Page parent = null) { Name = name; Color = color; Parent = parent; }

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, this);
            if (createLink) Elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action action) => Add(new FunctionElement(name, color, action));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public StringElement CreateString(string name, Color color, string value, Action<string> callback) => Add(new StringElement(name, color, value, callback));

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, increment, min, max, callback));

        public void RemoveAll() => Elements.Clear();

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public static class Menu
    {
        public static Page CurrentPage { get; private set; }

        /// <summary>The open dialog, answered by Answer; null when none is open.</summary>
        public static Dialog OpenDialog { get; private set; }

        public static void OpenPage(Page page) => CurrentPage = page;

        public static void DisplayDialog(string title, string message, Texture2D icon, Action confirmAction, Action denyAction)
        {
            OpenDialog = new Dialog { Title = title, Message = message, Confirm = confirmAction, Deny = denyAction };
        }

        public static void Answer(bool yes)
        {
            var dialog = OpenDialog;
            OpenDialog = null;
            if (dialog == null) return;
            (yes ? dialog.Confirm : dialog.Deny)?.Invoke();
        }

        public sealed class Dialog
        {
            public string Title, Message;
            public Action Confirm, Deny;
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title;
        public string Message;
        public NotificationType Type;
        public float PopupLength = 2f;
        public bool ShowTitleOnPopup;
    }

    public static class Notifier
    {
        /// <summary>
        /// Prints one console line where BoneLib shows an in-game popup; Title, PopupLength and
        /// ShowTitleOnPopup are never read, and only Warning gets a mark.
        /// </summary>
        public static void Send(Notification notification)
        {
            Console.WriteLine($"[Popup{(notification.Type == NotificationType.Warning ? " !" : "")}] {notification.Message}");
        }
    }
}
