/*
 * Keeps legacy UGUI Text components on the font the selected locale assigns to their role. Three
 * shared channels load fonts from the "RiftFonts" table; they subscribe only while at least one
 * component is enabled, and start later if RiftText is holding. Each component reapplies its
 * role's font every LateUpdate, sets overflow and style for non-body roles, and lets body text
 * that is barely too tall overflow instead of truncating. Once all three fonts have arrived, one
 * component announces the new appearance through RiftText.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace BrineTix.Localization
{
    [RequireComponent(typeof(Text))]
    public sealed class LocalizedUGUIFont : MonoBehaviour
    {
        [SerializeField]
        private RiftFontRole role;
        /// <summary>
        /// GetFont indexes this array by the role's integer value, so reordering it changes which
        /// font each role receives.
        /// </summary>
        private static readonly Channel[] channels={new Channel("ui.legacy"),new Channel("ui.legacy.heading"),new Channel("ui.legacy.button")};
        /// <summary>
        /// Count of enabled components; the channels start on the first and stop when it returns to
        /// zero.
        /// </summary>
        private static int listeners;
        private static bool channelsStarted,waitingForRelease,notifyReady;
        private static string notifiedSignature;
        private Text target;
        private bool autoOverflow;
        private string fitText;
        private Font fitFont;
        private int fitSize;
        private Vector2 fitFrame;
        private float fitSpacing;

        private static void StartChannels()
        {
            if(channelsStarted) return;
            // While RiftText is held, starting is deferred: Released is subscribed once, guarded
            // by waitingForRelease, and retries only if components are still enabled.
            if(RiftText.Held)
            {
                if(!waitingForRelease)
                {
                    waitingForRelease=true;
                    RiftText.HoldReleased+=Released;
                }
                return;
            }
            channelsStarted=true;
            foreach(var channel in channels) channel.Start();
        }

        private static void Released()
        {
            RiftText.HoldReleased-=Released;
            waitingForRelease=false;
            if(listeners>0) StartChannels();
        }

        private static void StopChannels()
        {
            if(!channelsStarted) return;
            channelsStarted=false;
            foreach(var channel in channels) channel.Stop();
        }
        public RiftFontRole Role=>role;
        public static Font CurrentFont=>GetFont(RiftFontRole.Body);
        public static Font CurrentHeadingFont=>GetFont(RiftFontRole.Heading);
        public static bool IsReady=>channels[0].Current && channels[1].Current && channels[2].Current;
        public static Font GetFont(RiftFontRole value)=>channels[(int)value].Current;

        public static void Attach(Text text)
        {
            if(text.GetComponent<LocalizedUGUIFont>()) return;
            var localized=text.gameObject.AddComponent<LocalizedUGUIFont>();
            // A Text inside a Button defaults to the button role, anything else to body.
            localized.role=text.GetComponentInParent<Button>()?RiftFontRole.Button:RiftFontRole.Body;
            localized.Apply();
        }

        public static void SetRole(Text text,RiftFontRole value)
        {
            Attach(text);
            var localized=text.GetComponent<LocalizedUGUIFont>();
            localized.role=value;
            localized.Apply();
        }

        private void OnEnable()
        {
            target=GetComponent<Text>();
            if(listeners++==0) StartChannels();
            Apply();
        }

        private void OnDisable()
        {
            if(--listeners==0) StopChannels();
        }

        private void LateUpdate()
        {
            Apply();
            // notifyReady is static and set by any channel, so whichever component updates first
            // after all fonts arrive sends the notification; the signature of locale plus three
            // font names stops repeats for an unchanged combination.
            if(!notifyReady || !IsReady) return;
            notifyReady=false;
            var signature=LocalizationSettings.SelectedLocale.Identifier.Code+"/"+channels[0].Current.name+"/"+channels[1].Current.name+"/"+channels[2].Current.name;
            if(signature==notifiedSignature) return;
            notifiedSignature=signature;
            RiftText.NotifyAppearanceChanged();
        }

        private void Apply()
        {
            var font=GetFont(role);
            if(!target || !font) return;
            if(target.font!=font) target.font=font;
            // Button text with best fit truncates vertically; every other non-body text overflows.
            if(role!=RiftFontRole.Body) target.verticalOverflow=role==RiftFontRole.Button && target.resizeTextForBestFit?VerticalWrapMode.Truncate:VerticalWrapMode.Overflow;
            if(role!=RiftFontRole.Body && target.fontStyle!=FontStyle.Normal) target.fontStyle=FontStyle.Normal;
            FitVertically();
        }

        /// <summary>Best-Fit scenes keep their overflow untouched, so flipping .Overflow here would only force
        /// one extra layout pass every time their size or text changes. A plain cap grows instead: the line
        /// height of every registered font is known, so the rebuild that tells which branch applies can be
        /// skipped while the text, the frame and the font stay the same.</summary>
        private void FitVertically()
        {
            if(role!=RiftFontRole.Body)
            {
                autoOverflow=false;
                return;
            }
            if(target.resizeTextForBestFit)
            {
                // Under best fit, an overflow this component had switched on is put back to
                // Truncate.
                if(autoOverflow)
                {
                    target.verticalOverflow=VerticalWrapMode.Truncate;
                    autoOverflow=false;
                }
                return;
            }
            // Only text this component set to Overflow itself, or that is currently Truncate, is
            // managed; an authored Overflow is left alone.
            if(!autoOverflow && target.verticalOverflow!=VerticalWrapMode.Truncate) return;
            var frame=target.rectTransform.rect.size;
            var text=target.text;
            if(text==fitText && target.font==fitFont && target.fontSize==fitSize && frame==fitFrame && target.lineSpacing==fitSpacing) return;
            fitText=text;
            fitFont=target.font;
            fitSize=target.fontSize;
            fitFrame=frame;
            fitSpacing=target.lineSpacing;
            var grow=false;
            if(!string.IsNullOrEmpty(text) && frame.x>0 && target.font)
            {
                // The generator tolerates a short trailing margin at the element bottom, so reflowing in such a
                // case would be wrong rather than neutral.
                var missing=target.preferredHeight-frame.y;
                // Example: lineHeight 26 on a size-20 font, size 20, spacing 1 gives a 26-unit
                // line, so text from just under its frame up to 13 units over it overflows; a
                // bigger deficit, or more than one unit to spare, stays truncated.
                grow=missing>-1f && missing<=LineHeight(target)*0.5f;
            }
            if(grow==autoOverflow) return;
            autoOverflow=grow;
            target.verticalOverflow=grow?VerticalWrapMode.Overflow:VerticalWrapMode.Truncate;
        }

        private static float LineHeight(UnityEngine.UI.Text text)
        {
            var font=text.font;
            // Missing font data or a ratio outside 1 to 2.5 falls back to 1.3, and line spacing is
            // floored at 0.5.
            var ratio=font && font.fontSize>0 && font.lineHeight>0?(float)font.lineHeight/font.fontSize:1.3f;
            if(ratio<1f || ratio>2.5f) ratio=1.3f;
            return ratio*text.fontSize*Mathf.Max(0.5f,text.lineSpacing);
        }

        private sealed class Channel
        {
            private readonly LocalizedAsset<Font> reference;
            private Font loaded;
            private string locale;

            public Font Current
            {
                // A font loaded under an earlier locale reads as null until the table answers for
                // the newly selected one, and nothing is returned during a RiftText hold.
                get { return !RiftText.Held && locale==LocalizationSettings.SelectedLocale?.Identifier.Code ? loaded : null; }
            }

            public Channel(string key)
            {
                // Fallback is off, so a locale without its own entry gets no font from another
                // locale.
                reference=new LocalizedAsset<Font>
                {
                    TableReference="RiftFonts",
                    TableEntryReference=key,
                    FallbackState=UnityEngine.Localization.Settings.FallbackBehavior.DontUseFallback
                };
            }

            public void Start()
            {
                reference.AssetChanged+=Changed;
            }

            public void Stop()
            {
                // Clearing here means a restarted channel reports nothing until AssetChanged fires
                // again.
                loaded=null;
                locale=null;
                reference.AssetChanged-=Changed;
            }

            private void Changed(Font value)
            {
                loaded=value;
                // Stamps the locale the font arrived under, which Current compares against, and
                // flags LateUpdate to check readiness.
                locale=LocalizationSettings.SelectedLocale?.Identifier.Code;
                notifyReady=true;
            }
        }
    }
}
