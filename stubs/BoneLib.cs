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
        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; set; }
        public Color ElementColor { get; set; }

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

        public FunctionElement(string name, Color color, Action action) : base(name, color)
        {
            _action = action;
        }

        public override void Press() => _action?.Invoke();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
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

        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color)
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
    /// A number that steps up or down by its increment within min..max.
    /// </summary>
    public abstract class NumberElement : Element
    {
        protected NumberElement(string name, Color color) : base(name, color)
        {
        }

        public abstract void Step(int direction);

        public override void Press() => Step(1);
    }

    public class IntElement : NumberElement
    {
        private readonly int _increment, _min, _max;
        private readonly Action<int> _callback;

        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        {
            Value = value;
            _increment = increment;
            _min = min;
            _max = max;
            _callback = callback;
        }

        public int Value { get; private set; }
        public override string Shown => Value.ToString(CultureInfo.InvariantCulture);

        public override void Step(int direction)
        {
            Value = Math.Clamp(Value + direction * _increment, _min, _max);
            _callback?.Invoke(Value);
        }
    }

    public class FloatElement : NumberElement
    {
        private readonly float _increment, _min, _max;
        private readonly Action<float> _callback;

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value;
            _increment = increment;
            _min = min;
            _max = max;
            _callback = callback;
        }

        public float Value { get; private set; }
        public override string Shown => Value.ToString("0.###", CultureInfo.InvariantCulture);

        public override void Step(int direction)
        {
            Value = (float)Math.Round(Math.Clamp(Value + direction * _increment, _min, _max), 4);
            _callback?.Invoke(Value);
        }
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, page.Color)
        {
            LinkedPage = page;
        }

        public Page LinkedPage { get; }

        public override void Press()
        {
        }
    }

    public class Page
    {
        public Page(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public static Page Root { get; } = new Page("Root", Color.white);

        public string Name { get; }
        public Color Color { get; }
        public List<Element> Elements { get; } = new List<Element>();

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            Page page = new Page(name, color);
            if (createLink) Add(new PageLinkElement(page));
            return page;
        }

        public void RemoveAll() => Elements.Clear();

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));

        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) => Add(new EnumElement(name, color, startValue, callback));

        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
            => Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
    }
}
