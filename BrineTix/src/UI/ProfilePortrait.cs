/*
 * Shows a profile avatar with an optional frame: a cropped avatar image, a gold ProfileTrim and a
 * frame image, with later children drawn over earlier ones. The avatar and frame ids come from
 * UXML attributes or SetPortrait. Refresh checks both against ProfileCatalog and loads their
 * textures from Resources under UI/Profile/.
 */
using BrineTix.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>プロフィールのアバターと額縁を重ねて表示する肖像。</summary>
    [UxmlElement]
    public partial class ProfilePortrait : VisualElement
    {
        [UxmlAttribute]
        public string avatar
        {
            get => selectedAvatar;
            set { selectedAvatar = value; Refresh(); }
        }

        [UxmlAttribute]
        public string frame
        {
            get => selectedFrame;
            set { selectedFrame = value; Refresh(); }
        }

        private readonly Image portrait;
        private readonly Image border;
        /// <summary>
        /// This id is also used whenever the catalog has no entry for the requested avatar.
        /// </summary>
        private string selectedAvatar = "avatar_1";
        private string selectedFrame = "";

        public ProfilePortrait()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("compact-portrait");
            var cropped = new VisualElement { pickingMode = PickingMode.Ignore };
            cropped.AddToClassList("compact-portrait-crop");
            Add(cropped);
            portrait = new Image { name = "portraitAvatar", scaleMode = ScaleMode.ScaleAndCrop, pickingMode = PickingMode.Ignore };
            portrait.AddToClassList("compact-portrait-image");
            cropped.Add(portrait);
            var trim = new ProfileTrim { gold = true };
            trim.AddToClassList("compact-portrait-trim");
            Add(trim);
            border = new Image { name = "portraitFrame", scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            border.AddToClassList("compact-portrait-frame");
            Add(border);
            Refresh();
        }

        /// <summary>
        /// Sets both ids and then refreshes once, whereas setting the two properties refreshes once
        /// for each.
        /// </summary>
        public void SetPortrait(string avatarId, string frameId)
        {
            selectedAvatar = avatarId;
            selectedFrame = frameId;
            Refresh();
        }

        private void Refresh()
        {
            // Skips any call made before the constructor has created the images.
            if (portrait == null) return;
            portrait.image = Resources.Load<Texture2D>("UI/Profile/" + (ProfileCatalog.Cosmetic("avatar", selectedAvatar) != null ? selectedAvatar : "avatar_1"));
            // An empty or uncatalogued frame clears the image, and has-frame then reflects whether
            // a texture actually loaded.
            border.image = string.IsNullOrEmpty(selectedFrame) || ProfileCatalog.Cosmetic("frame", selectedFrame) == null ? null : Resources.Load<Texture2D>("UI/Profile/" + selectedFrame);
            EnableInClassList("has-frame", border.image != null);
        }
    }
}
