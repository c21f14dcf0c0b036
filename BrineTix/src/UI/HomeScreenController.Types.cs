/*
 * Declares small private helper types for HomeScreenController: a record of day, time and sender,
 * the phases of a chest sequence, and a text-fit result. It also adds a chaining extension that
 * styles a UI Toolkit element.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        private struct ChatFeedCursor
        {
            public DateTime day;
            public DateTime at;
            public string from;
        }

        private enum ChestPhase
        {
            Intro,
            Idle,
            Shake,
            Burst,
            Reveal,
            Done,
            Collect,
            Fast,
            Summary,
        }

        private struct PhoneTextFit
        {
            public bool fits;
            public bool two;
            public float size;
        }
    }

    internal static class GroupElementExtensions
    {
        /// <summary>
        /// Adds the class and makes the element ignore pointer picking, so presses pass through to
        /// what lies beneath. It returns the same element so calls can chain.
        /// </summary>
        public static T WithClass<T>(this T e, string name) where T : VisualElement
        {
            e.AddToClassList(name);
            e.pickingMode = PickingMode.Ignore;
            return e;
        }
    }
}
