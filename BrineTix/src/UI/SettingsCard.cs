/*
 * Decides, on phone layouts only, whether a settings card switches to a stacked layout, by
 * toggling a class. Geometry changes schedule one deferred check at a time. That check measures
 * the width taken beside the text while the card is side by side and caches it with the locale,
 * since it cannot be measured once stacked. It then compares the width left for text with a
 * readability threshold, using a margin so the card does not flip back and forth. A locale change
 * while stacked unstacks first, so the next pass can measure again.
 */
using System.Linq;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// One settings panel: a bordered card whose body is text plus ONE control —
    /// text on a flexible left, the control on the right.
    ///
    /// On phones the card stacks text above control when the text would be left
    /// too little room beside the control.
    /// </summary>
    [UxmlElement]
    public partial class SettingsCard : VisualElement
    {
        public const string PhoneStackedClass = "phone-settings-stacked";
        public const float PhoneMinTextShare = 0.5f;
        public const float PhoneMinTextChars = 12;
        public const float PhoneUnstackMargin = 24;

        /// <summary>
        /// naturalUsed is -1 until measured, and naturalLocale is the locale it was measured in.
        /// decidedWidth is NaN until a decision has been made, and decidedLocale is its locale.
        /// </summary>
        string naturalLocale;
        string decidedLocale;
        bool decisionPending;
        float naturalUsed = -1;
        float decidedWidth = float.NaN;

        public SettingsCard()
        {
            AddToClassList("settings-card");
            // Toggling the stacked class changes geometry too, so every toggle leads back here for
            // a fresh check.
            RegisterCallback<GeometryChangedEvent>(_ => PhoneStackLater());
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                foreach (var label in this.Query<Label>(null, "settings-card-description").ToList())
                    HomeScreenController.PhoneCjkWrapWhilePhone(label);
            });
        }

        void PhoneStackLater()
        {
            // Off phone layouts an unstacked card only clears its caches. A card that is still
            // stacked goes on, so PhoneStack can remove the class.
            if (!PhoneLayout.Active && !ClassListContains(PhoneStackedClass))
            {
                naturalUsed = -1;
                decidedWidth = float.NaN;
                return;
            }

            // Bursts of geometry events collapse into one scheduled run.
            if (decisionPending)
                return;
            decisionPending = true;
            schedule.Execute(() =>
            {
                decisionPending = false;
                PhoneStack();
            });
        }

        void PhoneStack()
        {
            if (!PhoneLayout.Active)
            {
                if (ClassListContains(PhoneStackedClass))
                    RemoveFromClassList(PhoneStackedClass);
                naturalUsed = -1;
                decidedWidth = float.NaN;
                return;
            }

            // A detached card, or one already carrying settings-card--stacked, is left alone.
            if (panel == null || ClassListContains("settings-card--stacked"))
                return;

            VisualElement control = null, text = null;
            foreach (var child in Children())
            {
                if (child.ClassListContains("settings-card-control"))
                    control = child;
                else if (child.ClassListContains("settings-card-text"))
                    text = child;
            }

            // A decision needs both a control child and a text child, and a visible control.
            if (control == null || text == null || control.resolvedStyle.display == DisplayStyle.None)
                return;

            float width = contentRect.width;
            // A NaN width or one under 50 is treated as not yet laid out.
            if (float.IsNaN(width) || width < 50)
                return;

            string locale = RiftText.LocaleCode;
            bool stacked = ClassListContains(PhoneStackedClass);
            // Stacked under a different locale: unstack and reset, and the resulting geometry
            // change brings a new measurement.
            if (stacked && naturalLocale != locale)
            {
                RemoveFromClassList(PhoneStackedClass);
                naturalUsed = -1;
                decidedWidth = float.NaN;
                return;
            }

            if (!stacked)
            {
                float controlWidth = control.layout.width;
                if (float.IsNaN(controlWidth) || controlWidth < 1)
                    return;

                // The sum is the control's width plus the margins of the control and the text,
                // plus the width and margins of every other visible, in-flow child.
                float required = controlWidth + control.resolvedStyle.marginLeft + control.resolvedStyle.marginRight +
                                 text.resolvedStyle.marginLeft + text.resolvedStyle.marginRight;
                foreach (var child in Children())
                    if (child != control && child != text && child.resolvedStyle.display != DisplayStyle.None &&
                        child.resolvedStyle.position != Position.Absolute)
                        required += child.layout.width + child.resolvedStyle.marginLeft + child.resolvedStyle.marginRight;

                // A new measurement invalidates the previous width decision, unless it only
                // repeats one made in the same locale.
                if (naturalLocale != locale || naturalUsed < 0)
                    decidedWidth = float.NaN;
                naturalUsed = required;
                naturalLocale = locale;
            }

            if (naturalUsed < 0)
                return;

            // The same locale and a width within 1 pixel of the last decision mean nothing is
            // decided again.
            if (decidedLocale == locale && !float.IsNaN(decidedWidth) && Mathf.Abs(decidedWidth - width) < 1)
                return;

            float textWidth = width - naturalUsed;
            float fontSize = 18f;
            var title = text.Q<Label>(null, "settings-card-title");
            if (title != null && !float.IsNaN(title.resolvedStyle.fontSize))
                fontSize = title.resolvedStyle.fontSize;
            // Example: with a font size of 18, readable is max(width × 0.5, 118.8). If naturalUsed
            // is 200, the card stacks once width drops below 400. It unstacks only when width -
            // 200 ≥ width/2 + 24, which means at 448 or more.
            float readable = Mathf.Max(width * PhoneMinTextShare, PhoneMinTextChars * fontSize * 0.55f);
            bool shouldStack = stacked
                ? textWidth < readable + PhoneUnstackMargin
                : textWidth < readable;

            // The width and locale are recorded even when the state does not change, so the check
            // at 432 can skip identical passes.
            decidedWidth = width;
            decidedLocale = locale;
            if (shouldStack != stacked)
                EnableInClassList(PhoneStackedClass, shouldStack);
        }
    }
}
