// Stands in for Unity's UI: UnityEvent, the uGUI controls, the EventSystem and TextMeshPro's text, input field and dropdown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    // Persistent listeners are kept as a scene keeps them: target, method name and a static argument.
    public abstract class UnityEventBase
    {
        class PersistentCall
        {
            public Object target;
            public string methodName;
            public object argument;
        }

        List<PersistentCall> calls = new List<PersistentCall>();

        // On Invoke the named public method of target gets argument, or the event's value when argument is null.
        public void AddPersistentListener(Object target, string methodName, object argument = null)
        {
            calls.Add(new PersistentCall { target = target, methodName = methodName, argument = argument });
        }

        protected void InvokePersistent(object[] dynamicArgs)
        {
            foreach (PersistentCall c in calls.ToArray())
            {
                if (!c.target) continue;
                object[][] choices = { c.argument != null ? new[] { c.argument } : null, dynamicArgs, new object[0], new object[] { null } };
                MethodInfo method = null;
                object[] args = null;
                foreach (object[] choice in choices.Where(x => x != null))
                {
                    method = c.target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                        .FirstOrDefault(m => m.Name == c.methodName && Fits(m.GetParameters(), choice));
                    if (method == null) continue;
                    args = choice.Select((a, i) => Convert(a, method.GetParameters()[i].ParameterType)).ToArray();
                    break;
                }
                if (method == null) throw new MissingMethodException(c.target.GetType().Name, c.methodName);
                method.Invoke(c.target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
        }

        static bool Fits(ParameterInfo[] ps, object[] args) => ps.Length == args.Length && ps.Zip(args, (p, a) =>
            a == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(a) || p.ParameterType.IsPrimitive && a is IConvertible).All(x => x);

        static object Convert(object a, Type type) => a == null || type.IsInstanceOfType(a) ? a : System.Convert.ChangeType(a, type);

        // A copy for Instantiate: targets and arguments go through remap.
        internal UnityEventBase Clone(Func<object, object> remap)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (PersistentCall c in calls)
                copy.calls.Add(new PersistentCall { target = (Object)remap(c.target), methodName = c.methodName, argument = remap(c.argument) });
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void Invoke() => InvokePersistent(new object[0]);
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void Invoke(T0 arg0) => InvokePersistent(new object[] { arg0 });
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }

        void OnEnable() { current = this; }

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public GameObject pointerDrag { get; set; }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        Sprite overrideSpriteField;

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => overrideSpriteField ? overrideSpriteField : sprite; set => overrideSpriteField = value; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        // The Image on the same object, added if there is none.
        public Image image
        {
            // This getter adds an Image when there is none. Unity's Selectable.image only returns
            // the target graphic as an Image and never adds a component.
            get => GetComponent<Image>() ?? gameObject.AddComponent<Image>();
        }

        public void Select()
        {
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        bool isOnField;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        // A change fires onValueChanged.
        public bool isOn
        {
            get => isOnField;
            set
            {
                if (isOnField == value) return;
                isOnField = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        float valueField;

        /// <summary>
        /// The value is always clamped to 0..1 and no event fires. Unity clamps to
        /// minValue..maxValue and fires onValueChanged when the value changes.
        /// </summary>
        public float value { get => valueField; set => valueField = Math.Clamp(value, 0f, 1f); }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition { get; set; }
    }
}

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public FontStyles fontStyle { get; set; }
        public float fontSize { get; set; } = 36;

        public float alpha
        {
            get => color.a;
            set => color = new Color(color.r, color.g, color.b, value);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        string textField = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        // A change fires onValueChanged.
        public string text
        {
            get => textField;
            set
            {
                value = value ?? "";
                if (textField == value) return;
                textField = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text { get; set; }
            public OptionData(string text) { this.text = text; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        int valueField;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        // A change fires onValueChanged; with no options the value stays.
        public int value
        {
            get => valueField;
            set
            {
                if (value == valueField || options.Count == 0) return;
                valueField = Math.Clamp(value, 0, options.Count - 1);
                onValueChanged.Invoke(valueField);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            valueField = 0;
        }

        public void AddOptions(List<string> options) => this.options.AddRange(options.Select(o => new OptionData(o)));
    }
}
