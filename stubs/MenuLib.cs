// Stand-in for the MenuLib mod's page API, which can't be had here. A page prints its title and
// visible elements when it opens; Host clicks buttons and picks slider options by their text, and
// Escape closes the page on top when its onEscapePressed says so.
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MenuLib
{
    public static class MenuAPI
    {
        public static REPOPopupPage CreateREPOPopupPage(string headerText, REPOPopupPage.PresetSide presetSide,
            bool shouldCachePage, bool pageDimmerVisibility)
        {
            var go = new GameObject(headerText);
            // Menus live outside the level.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var page = go.AddComponent<REPOPopupPage>();
            page.headerText = headerText;
            page.scrollView = go.AddComponent<REPOScrollView>();
            return page;
        }

        /// <summary>
        /// localPosition is ignored here, as it is by every creator in this stub; MenuLib puts the
        /// element at that position.
        /// </summary>
        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent,
            Vector2 localPosition = default)
        {
            var button = Create<REPOButton>(text, parent);
            button.onClick = onClick;
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default) =>
            Create<REPOLabel>(text, parent);

        public static REPOSlider CreateREPOSlider(string text, string description, Action<string> onValueChanged,
            Transform parent, string[] stringOptions, string defaultOption, Vector2 localPosition = default)
        {
            var slider = Create<REPOSlider>(text, parent);
            slider.onValueChanged = onValueChanged;
            slider.options = stringOptions;
            slider.value = defaultOption;
            return slider;
        }

        public static REPOSpacer CreateREPOSpacer(Transform parent, Vector2 localPosition, Vector2 size) =>
            Create<REPOSpacer>(null, parent);

        /// <summary>A popup with a header, a text and two buttons, Yes and No; either closes it.</summary>
        public static void OpenPopup(string header, Color headerColor, string content, Action onLeftClicked,
            Action onRightClicked = null)
        {
            var popup = CreateREPOPopupPage(header, REPOPopupPage.PresetSide.Left, false, true);
            popup.AddElement(parent => CreateREPOLabel(content, parent));
            popup.AddElement(parent => CreateREPOButton("Yes", () => { popup.ClosePage(true); onLeftClicked?.Invoke(); }, parent));
            popup.AddElement(parent => CreateREPOButton("No", () => { popup.ClosePage(true); onRightClicked?.Invoke(); }, parent));
            popup.OpenPage(true);
        }

        private static T Create<T>(string text, Transform parent) where T : REPOElement, new()
        {
            var go = new GameObject(text ?? "");
            go.transform.parent = parent;
            var element = go.AddComponent<T>();
            element.text = text;
            element.rectTransform = go.AddComponent<RectTransform>();
            return element;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOScrollViewElement
    {
        public bool visibility = true;
    }

    public class REPOElement : MonoBehaviour
    {
        public RectTransform rectTransform;
        public REPOScrollViewElement repoScrollViewElement = new();
        /// <summary>What the element shows; none for a spacer.</summary>
        internal string text;

        internal virtual string Shown => text;
    }

    public class REPOButton : REPOElement
    {
        internal Action onClick;
        internal override string Shown => $"[{text}]";
    }

    public class REPOLabel : REPOElement { }

    public class REPOSpacer : REPOElement { }

    public class REPOSlider : REPOElement
    {
        internal Action<string> onValueChanged;
        internal string[] options;
        internal string value;
        internal override string Shown => $"{text} slider: {value}";
    }

    public class REPOScrollView : MonoBehaviour
    {
        /// <summary>
        /// The body is empty in this stub; in MenuLib this scrolls the view to the given position.
        /// </summary>
        public void SetScrollPosition(float normalizedPosition) { }
    }

    public class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left, Right }

        /// <summary>Open pages, the one on top last.</summary>
        internal static readonly List<REPOPopupPage> Open = new();

        internal string headerText;
        public REPOScrollView scrollView;
        public Func<bool> onEscapePressed;

        internal static REPOPopupPage Top => Open.LastOrDefault(p => p);

        public void AddElement(Action<Transform> builder) => builder(transform);

        public void AddElementToScrollView(Func<Transform, RectTransform> builder) => builder(transform);

        /// <summary>The elements still shown, in the order they were added.</summary>
        internal IEnumerable<REPOElement> Visible() =>
            FindObjectsOfType<REPOElement>().Where(e => e.transform.parent == transform && e.repoScrollViewElement.visibility);

        public void OpenPage(bool openOnTop)
        {
            Open.Add(this);
            Print();
        }

        /// <summary>
        /// closePagesAddedOnTop is ignored, so pages opened above this one stay open; in MenuLib,
        /// true closes them as well.
        /// </summary>
        public void ClosePage(bool closePagesAddedOnTop)
        {
            Open.Remove(this);
            Destroy(gameObject);
            Host.Print("menu", $"{headerText} closed");
        }

        internal void Print()
        {
            Host.Print("menu", $"== {headerText} ==");
            foreach (var element in Visible().Where(e => e.text != null)) Host.Print("menu", "  " + element.Shown);
        }

        private void Update()
        {
            if (Keyboard.current[Key.Escape].wasPressedThisFrame && this == Top && onEscapePressed != null && onEscapePressed())
                ClosePage(true);
        }
    }
}
