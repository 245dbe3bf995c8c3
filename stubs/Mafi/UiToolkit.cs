// Stand-in for the game's API, not the game's code: the UI toolkit. Nothing is drawn; the component
// tree, enabled states, clicks and opened windows are real, and layout calls change nothing.
namespace Mafi.Unity.UiToolkit.Component
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Mafi.Unity.UiToolkit.Library;

    public class UiComponent : IEnumerable<UiComponent>
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();
        private UiComponent m_parent;

        public bool IsEnabled { get; internal set; } = true;
        public string TooltipText { get; internal set; }
        /// <summary>Nothing is drawn here, so a component is its own root element.</summary>
        public UiComponent RootElement => this;
        public int ChildrenCount => this.m_children.Count;
        public UiComponent this[int index] => this.m_children[index];

        public void Add(UiComponent child)
        {
            child.m_parent = this;
            this.m_children.Add(child);
        }

        /// <summary>Moves the element last among its siblings, where it is drawn on top.</summary>
        public void BringToFront()
        {
            this.m_parent.m_children.Remove(this);
            this.m_parent.m_children.Add(this);
        }

        public IEnumerator<UiComponent> GetEnumerator() => this.m_children.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public static class UiComponentExtensions
    {
        public static T Enabled<T>(this T component, bool enabled) where T : UiComponent
        {
            component.IsEnabled = enabled;
            return component;
        }

        public static T Tooltip<T>(this T component, string text) where T : UiComponent
        {
            component.TooltipText = text;
            return component;
        }

        public static T OnClick<T>(this T button, Action action) where T : Button
        {
            button.m_onClick = action;
            return button;
        }

        public static T Compact<T>(this T component) where T : UiComponent => component;
        public static T AbsolutePosition<T>(this T component, Px right, Px top) where T : UiComponent => component;
        public static T AlignSelfEnd<T>(this T component) where T : UiComponent => component;
        public static T MarginTop<T>(this T component, Px margin) where T : UiComponent => component;
        public static Px pt(this int value) => new Px();
    }

    /// <summary>A length for layout, which the stand-in does not do.</summary>
    public readonly struct Px
    {
        public static explicit operator Px(int value) => new Px();
    }

    public class Column : UiComponent { }

    public class Panel : UiComponent
    {
        public Column Body { get; } = new Column();

        public Panel()
        {
            this.Add(this.Body);
        }
    }

    public class ButtonIcon : Button
    {
        public ButtonIcon(string style, string iconPath) { }
    }

    public class ButtonText : Button
    {
        public string Text { get; }

        public ButtonText(string style, string text)
        {
            this.Text = text;
        }
    }

    /// <summary>An input with a label; typing hands the text to its owner.</summary>
    public class TextField : UiComponent
    {
        private readonly Action<string> m_onValueChanged;
        public string Label { get; }
        public string Value { get; private set; }

        public TextField(string label, string value, Action<string> onValueChanged)
        {
            this.Label = label;
            this.Value = value;
            this.m_onValueChanged = onValueChanged;
        }

        public void Type(string text)
        {
            this.m_onValueChanged(text);
            this.Value = text;
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    using System;
    using Mafi.Unity.UiToolkit.Component;

    public class Button : UiComponent
    {
        /// <summary>Styles are only names here: nothing is drawn.</summary>
        public const string General = "General";
        internal Action m_onClick;

        /// <summary>The host's click: the action runs only while the button is enabled.</summary>
        public void Click()
        {
            if (this.IsEnabled)
            {
                this.m_onClick?.Invoke();
            }
        }
    }

    public class Window : UiComponent
    {
        public Column Body { get; } = new Column();
        /// <summary>The window last opened in this one.</summary>
        public Window OpenWindow { get; private set; }

        public Window()
        {
            this.Add(this.Body);
        }

        public void OpenIn(Window parent)
        {
            parent.OpenWindow = this;
        }
    }
}

namespace Mafi.Unity.UiStatic.Hub
{
    public sealed class TextureCache { }
}
