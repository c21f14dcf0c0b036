/*
 * Turns a Button into a checkbox: each enabled click flips the checked state, updates the
 * is-checked class and the check mark, and raises ValueChanged with the new value. Setting value
 * from code or UXML goes through SetValueWithoutNotify and raises nothing.
 */
using System;
using BrineTix.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// ボタンを土台にしたチェックボックス。押すたびに値が切り替わり、ValueChanged で通知する。
    /// </summary>
    [UxmlElement]
    public partial class RiftCheckbox : Button
    {
        private readonly VisualElement box;
        private readonly VisualElement mark;
        private bool on;

        public readonly Label Caption;

        public event Action<bool> ValueChanged;

        [UxmlAttribute]
        public bool value
        {
            get => on;
            set => SetValueWithoutNotify(value);
        }

        [UxmlAttribute]
        public string label
        {
            get => Caption.text;
            set => Caption.text = value;
        }

        public RiftCheckbox()
        {
            ControlStyles.Apply(this);
            AddToClassList("rg-checkbox");
            AddToClassList("rg-sound-none");
            box = new VisualElement { name = "checkboxBox", pickingMode = PickingMode.Ignore };
            box.AddToClassList("rg-checkbox__box");
            Add(box);
            mark = new Label("✓") { name = "checkboxMark", pickingMode = PickingMode.Ignore };
            mark.AddToClassList("rg-checkbox__mark");
            box.Add(mark);
            Caption = new Label { name = "checkboxCaption", pickingMode = PickingMode.Ignore };
            Caption.AddToClassList("rg-checkbox__label");
            Add(Caption);
            clicked += Toggle;
            SetValueWithoutNotify(false);
        }

        /// <summary>
        /// Names the element by id and its caption by id plus "Caption", e.g. consentPrivacy and
        /// consentPrivacyCaption.
        /// </summary>
        public RiftCheckbox(string id) : this()
        {
            name = id;
            Caption.name = id + "Caption";
        }

        private void Toggle()
        {
            // A click while disabled in the hierarchy changes nothing and plays no sound.
            if (!enabledInHierarchy) return;
            GameAudio.Play("ui_toggle"); // 切替で鳴る
            SetValueWithoutNotify(!on);
            // Handlers receive the value after it has been stored and styled.
            ValueChanged?.Invoke(on);
        }

        public void SetValueWithoutNotify(bool next)
        {
            on = next;
            EnableInClassList("is-checked", on);
            // Hidden keeps the mark's layout space, so the box keeps its size when unchecked.
            mark.style.visibility = on ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
