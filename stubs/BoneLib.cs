// Stand-in for the menu library and its game hooks (namespaces BoneLib, BoneLib.BoneMenu), which no registry
// serves: a small working replacement holding only what the mod and the example call. The host sets Player,
// raises the hooks and draws the pages; a page holds its children in order and each element its own value.
using System;
using System.Collections.Generic;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static Avatar Avatar { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static RemapRig RemapRig { get; set; }
        public static ControllerRig ControllerRig { get; set; }
    }

    public class LevelInfo
    {
    }

    /// <summary>
    /// Raised by the host: after an avatar switch, and after a level has loaded.
    /// </summary>
    public static class Hooking
    {
        public static Action<Avatar> OnSwitchAvatarPostfix;
        public static Action<LevelInfo> OnLevelLoaded;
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
    }

    public class Page : Element
    {
        public Page(string name) : base(name)
        {
        }

        public static Page Root { get; } = new Page("BoneMenu");

        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name, Color color)
        {
            return Add(new Page(name));
        }

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
        {
            return Add(new BoolElement(name, value, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
        {
            return Add(new FloatElement(name, value, increment, min, max, callback));
        }

        public FunctionElement CreateFunction(string name, Color color, Action action)
        {
            return Add(new FunctionElement(name, action));
        }

        public StringElement CreateString(string name, Color color, string value, Action<string> callback)
        {
            return Add(new StringElement(name, value, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public class FunctionElement : Element
    {
        private readonly Action _action;

        public FunctionElement(string name, Action action) : base(name)
        {
            _action = action;
        }

        public void Press()
        {
            _action();
        }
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

        public void Toggle()
        {
            Value = !Value;
            _callback(Value);
        }
    }

    public class FloatElement : Element
    {
        private readonly float _increment;
        private readonly float _min;
        private readonly float _max;
        private readonly Action<float> _callback;
        private float _value;

        public FloatElement(string name, float value, float increment, float min, float max, Action<float> callback) : base(name)
        {
            _value = value;
            _increment = increment;
            _min = min;
            _max = max;
            _callback = callback;
        }

        /// <summary>
        /// Setting the value from code calls back as a press does.
        /// </summary>
        public float Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                _callback(value);
            }
        }

        /// <summary>
        /// Moves the value by one increment in the sign's direction, within min..max.
        /// </summary>
        public void Step(int sign)
        {
            Value = Mathf.Clamp(_value + sign * _increment, _min, _max);
        }
    }

    public class StringElement : Element
    {
        private readonly Action<string> _callback;

        public StringElement(string name, string value, Action<string> callback) : base(name)
        {
            Value = value;
            _callback = callback;
        }

        public string Value { get; private set; }

        public void Type(string text)
        {
            Value = text;
            _callback(text);
        }
    }
}
