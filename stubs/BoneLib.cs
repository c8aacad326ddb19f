// Stand-in for BoneLib, the game's modding library: the local Player's rig parts, the Hooking
// events (raised by the host), the popup Notifier, and BoneMenu pages whose elements act as they
// do in game when pressed.
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    /// <summary>
    /// The local player's rig; the host fills it in when it builds a level.
    /// </summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static Transform Head { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
    }

    public struct LevelInfo
    {
        public string title;
        public string barcode;
    }

    /// <summary>
    /// The game's hooks; the host raises them as the game would.
    /// </summary>
    public static class Hooking
    {
        /// <summary>
        /// These are plain delegate fields here, so the host can set them to null and invoke them
        /// directly; in BoneLib they are events, which only their class can raise or clear.
        /// </summary>
        public static Action<LevelInfo> OnLevelLoaded;
        public static Action<GameObject, Hand> OnGrabObject;
        public static Action<Hand> OnReleaseObject;
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
        Warning,
        Error,
        Success
    }

    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; } = 2f;
    }

    public static class Notifier
    {
        /// <summary>
        /// Writes one line to standard output instead of showing an in-game popup; PopupLength and
        /// ShowTitleOnPopup are ignored.
        /// </summary>
        public static void Send(Notification notification)
        {
            Console.WriteLine("[Popup] " + notification.Type + ": " + notification.Title + " | " + notification.Message);
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name)
        {
            ElementName = name;
        }

        public string ElementName { get; set; }

        /// <summary>
        /// What a press does in game.
        /// </summary>
        public abstract void Press();

        /// <summary>
        /// The value shown beside the name, if any.
        /// </summary>
        public virtual string Shown => null;
    }

    public class FunctionElement : Element
    {
        private readonly Action _action;

        public FunctionElement(string name, Action action) : base(name)
        {
            _action = action;
        }

        public override void Press() => _action?.Invoke();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, bool value, Action<bool> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }
        public override string Shown => Value ? "On" : "Off";

        public override void Press()
        {
            Value = !Value;
            _callback?.Invoke(Value);
        }
    }

    /// <summary>
    /// Pressed, it steps to the next value of its enum, wrapping round after the last.
    /// </summary>
    public class EnumElement : Element
    {
        private readonly Action<Enum> _callback;

        public EnumElement(string name, Enum value, Action<Enum> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public Enum Value { get; private set; }
        public override string Shown => Value.ToString();

        public override void Press()
        {
            Array values = Enum.GetValues(Value.GetType());
            int i = Array.IndexOf(values, Value);
            Value = (Enum)values.GetValue((i + 1) % values.Length);
            _callback?.Invoke(Value);
        }
    }

    /// <summary>
    /// A whole or decimal number that steps up or down by its increment within min..max.
    /// </summary>
    public class NumberElement : Element
    {
        private readonly float _increment, _min, _max;
        private readonly Action<float> _changed;
        private readonly string _format;

        public NumberElement(string name, float value, float increment, float min, float max, Action<float> changed, string format) : base(name)
        {
            Value = value;
            _increment = increment;
            _min = min;
            _max = max;
            _changed = changed;
            _format = format;
        }

        public float Value { get; private set; }
        public override string Shown => Value.ToString(_format, CultureInfo.InvariantCulture);

        public void Step(int direction)
        {
            Value = (float)Math.Round(Math.Clamp(Value + direction * _increment, _min, _max), 4);
            _changed?.Invoke(Value);
        }

        public override void Press() => Step(1);
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name)
        {
            LinkedPage = page;
        }

        public Page LinkedPage { get; }

        /// <summary>
        /// Does nothing here, whereas in BoneMenu pressing a page link opens its page.
        /// </summary>
        public override void Press()
        {
        }
    }

    public class Page
    {
        public Page(string name)
        {
            Name = name;
        }

        public static Page Root { get; } = new Page("Root");

        public string Name { get; }
        public List<Element> Elements { get; } = new List<Element>();

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        /// <summary>
        /// Color and maxElements are ignored, so a page is never split into sub-pages as BoneMenu
        /// does past maxElements.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            Page page = new Page(name);
            if (createLink) Add(new PageLinkElement(page));
            return page;
        }

        public void RemoveAll() => Elements.Clear();

        /// <summary>
        /// Every Create method here ignores its color argument, which BoneMenu applies to the
        /// element.
        /// </summary>
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, startValue, callback));

        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) => Add(new EnumElement(name, startValue, callback));

        public NumberElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
            => Add(new NumberElement(name, startValue, increment, minValue, maxValue, v => callback?.Invoke((int)Math.Round(v)), "0"));

        public NumberElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new NumberElement(name, startValue, increment, minValue, maxValue, callback, "0.###"));
    }
}
