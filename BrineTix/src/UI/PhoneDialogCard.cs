using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// A window that pops up over the screen and does not cover the whole of
    /// it, dressed with a crested frame on phones.
    /// </summary>
    public static class PhoneDialogCard
    {
        /// <summary>
        /// Puts the frame behind an existing card and tags the card for the
        /// phone styling. Off the phone the card is left as it is.
        /// </summary>
        public static void Dress(VisualElement card)
        {
            // Off the phone, or with a null card, the card is left as it is.
            if (!PhoneLayout.Active || card == null)
            {
                return;
            }

            // The class is only added on phones, so the phone styling never applies elsewhere.
            card.AddToClassList("phone-dialog-card");
            // The crested variant, inserted first so it paints behind the
            // card's contents.
            card.Insert(0, new WindowFrame { crested = true });
        }
    }
}
