/*
 * Defines three UI Toolkit elements: a decorative circular crest and a two-colour gradient
 * rectangle, both drawn with Painter2D, plus a download progress bar built from child labels. The
 * two drawn elements hook Draw into generateVisualContent and call MarkDirtyRepaint from their
 * attribute setters, so changing an attribute redraws them. The download bar builds its child tree
 * and placeholder text in its constructor. Show then rewrites the text, the fill width, the state
 * classes and the toggle button, and stores the phase that the toggle's click handler later reads
 * to choose between PauseClicked and ResumeClicked.
 */
using System;
using BrineTix.Localization;
using BrineTix.Content;
using UnityEngine;
using UnityEngine.UIElements;


namespace BrineTix.UI
{
    [UxmlElement]
    public partial class RiftCrest : VisualElement
    {
        /// <summary>
        /// Changing glow queues a repaint, so Draw runs again with or without the halo rings.
        /// </summary>
        [UxmlAttribute]
        public bool glow { get => shine; set { shine = value; MarkDirtyRepaint(); } }
        private bool shine = true;

        static readonly Color Gold = new Color(.88f, .72f, .40f);
        static readonly Color Deep = new Color(.55f, .40f, .18f);
        static readonly Color Blue = new Color(.07f, .22f, .52f);
        static readonly Color BlueDark = new Color(.03f, .09f, .26f);
        static readonly Color Glow = new Color(.95f, .75f, .35f);

        public RiftCrest()
        {
            // Picking is ignored, so pointer events reach the elements underneath this crest.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext ctx)
        {
            float size = contentRect.width, height = contentRect.height;
            // If either side is under 20 px, nothing is drawn.
            if (size < 20f || height < 20f) return;
            var center = new Vector2(size * .5f, height * .5f);
            // The radius is half the smaller side. A 200×100 rect gives radius 50 and an inner
            // disc radius of 39.
            float radius = Mathf.Min(size, height) * .5f;
            var p = ctx.painter2D;
            p.lineCap = LineCap.Round;
            float inner = radius * .78f;

            // The halo is six rings stepping outward from just beyond the disc, with alpha fading
            // from .16 to about .027. At radius 50 their radii are 41, 42.75 and so on up to
            // 49.75.
            if (shine)
                for (var i = 0; i < 6; i++) {
                    float t = i / 6f;
                    p.strokeColor = new Color(Glow.r, Glow.g, Glow.b, .16f * (1f - t));
                    p.lineWidth = radius * .07f;
                    p.BeginPath();
                    p.Arc(center, inner + radius * .04f + i * radius * .035f, Angle.Degrees(0f), Angle.Degrees(360f));
                    p.Stroke();
                }

            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Blue, 0f), new GradientColorKey(BlueDark, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            // The fill runs vertically across the disc, with Blue at its top edge and BlueDark at
            // its bottom edge, clamped outside that span.
            p.fillGradient = FillGradient.MakeLinearGradient(gradient,
                new Vector2(center.x, center.y - inner), new Vector2(center.x, center.y + inner), AddressMode.Clamp);
            p.BeginPath();
            p.Arc(center, inner, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Fill();
            // The gradient is cleared so that the diamonds filled later use fillColor.
            p.fillGradient = default;

            p.strokeColor = new Color(.5f, .7f, 1f, .25f);
            p.lineWidth = radius * .05f;
            p.BeginPath();
            // The y axis points down, so the arc from 200° to 340° lies above the centre, forming
            // a highlight across the upper part of the disc.
            p.Arc(center, inner * .82f, Angle.Degrees(200f), Angle.Degrees(340f));
            p.Stroke();

            p.strokeColor = Gold;
            // The rim stroke is never thinner than 2 px, even on small crests.
            p.lineWidth = Mathf.Max(2f, radius * .045f);
            p.BeginPath();
            p.Arc(center, inner, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Stroke();
            p.strokeColor = Deep;
            p.lineWidth = 1.2f;
            p.BeginPath();
            p.Arc(center, inner - radius * .075f, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Stroke();

            p.strokeColor = new Color(Gold.r, Gold.g, Gold.b, .8f);
            p.lineWidth = 1.4f;
            p.BeginPath();
            // The 24 slots are 15° apart. Slots where i % 6 == 0 (0°, 90°, 180°, 270°) are skipped
            // because the diamonds sit there, leaving 20 ticks in one path.
            for (var i = 0; i < 24; i++)
            {
                if (i % 6 == 0) continue;
                float a = i * Mathf.PI / 12f;
                var direction = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                float outer = inner - radius * .07f;
                // Every tick starts at inner − .07r. Even slots stop at inner − .03r and odd slots
                // at inner − .045r, so even ticks are longer (.04r versus .025r).
                float ticked = inner - radius * (i % 2 == 0 ? .03f : .045f);
                p.MoveTo(center + direction * outer);
                p.LineTo(center + direction * ticked);
            }
            p.Stroke();

            // Four gold diamonds with a Deep outline sit on the rim at the quarter angles. Each
            // one's half-diagonal is .07r.
            for (var i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI / 2f;
                var point = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * inner;
                float s = radius * .07f;
                p.fillColor = Gold;
                p.strokeColor = Deep;
                p.lineWidth = 1f;
                p.BeginPath();
                p.MoveTo(point + new Vector2(0, -s));
                p.LineTo(point + new Vector2(s, 0));
                p.LineTo(point + new Vector2(0, s));
                p.LineTo(point + new Vector2(-s, 0));
                p.ClosePath();
                p.Fill();
                p.Stroke();
            }
        }
    }

    [UxmlElement]
    public partial class RiftGradient : VisualElement
    {
        /// <summary>
        /// The defaults fade from a nearly opaque dark tone to fully transparent.
        /// </summary>
        private Color first = new Color(.015f, .035f, .05f, .95f);
        private Color last = Color.clear;
        private bool sideways;
        [UxmlAttribute]
        public Color startColor { get => first; set { first = value; MarkDirtyRepaint(); } }
        [UxmlAttribute]
        public Color endColor { get => last; set { last = value; MarkDirtyRepaint(); } }
        [UxmlAttribute]
        public bool horizontal { get => sideways; set { sideways = value; MarkDirtyRepaint(); } }

        public RiftGradient(){pickingMode=PickingMode.Ignore;generateVisualContent+=Draw;}
        void Draw(MeshGenerationContext ctx)
        {
            float w=contentRect.width,h=contentRect.height;if(w<1||h<1)return;var p=ctx.painter2D;
            // The alpha keys take each endpoint's alpha from its own colour; without them,
            // Color.clear would not fade out.
            var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(first,0),new GradientColorKey(last,1)},new[]{new GradientAlphaKey(first.a,0),new GradientAlphaKey(last.a,1)});
            // The gradient runs along the top edge when horizontal and down the left edge
            // otherwise. It spans the full width or height, and the rectangle below covers the
            // whole content rect.
            p.fillGradient=FillGradient.MakeLinearGradient(g,Vector2.zero,sideways?new Vector2(w,0):new Vector2(0,h),AddressMode.Clamp);
            p.BeginPath();p.MoveTo(Vector2.zero);p.LineTo(new Vector2(w,0));p.LineTo(new Vector2(w,h));p.LineTo(new Vector2(0,h));p.ClosePath();p.Fill();
        }
    }

    [UxmlElement]
    public partial class RiftDownloadBar : VisualElement
    {
        public enum Phase { Downloading, Waiting, Paused, Failed, Complete }
        private readonly Label title,state,amount,detail;
        private readonly VisualElement fill;
        private readonly StandardButton toggle;
        /// <summary>
        /// This is the phase from the last Show call, and the toggle's click handler reads it.
        /// Before Show is called it is Downloading.
        /// </summary>
        private Phase phase;
        public event Action PauseClicked;public event Action ResumeClicked;

        public RiftDownloadBar()
        {
            ControlStyles.Apply(this);AddToClassList("rg-download-bar");
            var info=new VisualElement{name="downloadInfo",pickingMode=PickingMode.Ignore};info.AddToClassList("rg-download-bar__info");Add(info);
            var row=new VisualElement{pickingMode=PickingMode.Ignore};row.AddToClassList("rg-download-bar__row");info.Add(row);
            title=new Label{name="downloadTitle",pickingMode=PickingMode.Ignore};title.AddToClassList("rg-download-bar__title");row.Add(title);
            state=new Label{name="downloadState",pickingMode=PickingMode.Ignore};state.AddToClassList("rg-download-bar__state");row.Add(state);
            var track=new VisualElement{name="downloadTrack",pickingMode=PickingMode.Ignore};track.AddToClassList("rg-download-bar__track");info.Add(track);
            fill=new VisualElement{name="downloadFill",pickingMode=PickingMode.Ignore};fill.AddToClassList("rg-download-bar__fill");track.Add(fill);
            var metrics=new VisualElement{pickingMode=PickingMode.Ignore};metrics.AddToClassList("rg-download-bar__row");info.Add(metrics);
            amount=new Label{name="downloadAmount",pickingMode=PickingMode.Ignore};amount.AddToClassList("rg-download-bar__amount");metrics.Add(amount);
            detail=new Label{name="downloadDetail",pickingMode=PickingMode.Ignore};detail.AddToClassList("rg-download-bar__detail");metrics.Add(detail);
            // When the phase is Paused or Failed, a click raises ResumeClicked, which also serves
            // as retry. Any other phase raises PauseClicked.
            toggle=new StandardButton{name="downloadToggle",compact=true};toggle.AddToClassList("rg-download-bar__toggle");toggle.clicked+=()=>{if(phase==Phase.Paused||phase==Phase.Failed)ResumeClicked?.Invoke();else PauseClicked?.Invoke();};Add(toggle);
            // This placeholder content stays until the first Show call.
            title.text="Hero models";amount.text="132 / 372 MB · 35%";detail.text="2.1 MB/s · 1:55 left";toggle.text="Pause";fill.style.width=Length.Percent(35);
        }

        public void Show(string titleText,long done,long total,double speed,double secondsLeft,Phase value,bool canToggle,string stateText=null)
        {
            // The ratio is computed in double, then clamped to 0–1. When total is 0, it is 1 for
            // Complete and 0 otherwise. The percent caps at 99 unless Complete: 132/372 gives 35,
            // and 372/372 while Downloading shows 99.
            phase=value;float ratio=total>0?Mathf.Clamp01((float)(done/(double)total)):(value==Phase.Complete?1:0);int percent=value==Phase.Complete?100:Mathf.Min(99,Mathf.FloorToInt(ratio*100f));
            // An explicit stateText overrides the phase text. Downloading and Waiting map to an
            // empty label.
            Set(title,titleText??"");Set(state,stateText??PhaseText(value));fill.style.width=Length.Percent(ratio*100f);
            // Done is capped at total in the text. When total is unknown, the amount label is
            // blank.
            Set(amount,total>0?RiftText.Get("content.download.amount",ContentPacks.FormatSize(Math.Min(done,total)),ContentPacks.FormatSize(total),percent):"");
            // Speed text appears only while Downloading with a positive rate.
            Set(detail,value==Phase.Downloading&&speed>0?Speed(speed,secondsLeft):"");
            // Waiting uses the same styling class as Paused.
            EnableInClassList("rg-download-bar--paused",value==Phase.Paused||value==Phase.Waiting);
            EnableInClassList("rg-download-bar--failed",value==Phase.Failed);EnableInClassList("rg-download-bar--complete",value==Phase.Complete);
            // The button is hidden for Complete or when canToggle is false. Otherwise its label is
            // retry for Failed, resume for Paused, and pause for Downloading and Waiting.
            bool showAction=canToggle&&value!=Phase.Complete;toggle.style.display=showAction?DisplayStyle.Flex:DisplayStyle.None;if(showAction)Set(toggle,RiftText.Get(value==Phase.Failed?"common.retry":value==Phase.Paused?"content.download.resume":"content.download.pause"));
        }
        /// <summary>
        /// Text is assigned only when it differs from the current value.
        /// </summary>
        private static void Set(TextElement label,string text){if(label.text!=text)label.text=text;}
        private static string PhaseText(Phase value)=>value==Phase.Paused?RiftText.Get("content.download.paused"):value==Phase.Failed?RiftText.Get("content.download.failed"):value==Phase.Complete?RiftText.Get("content.download.complete"):"";
        public static string Speed(double bytesPerSecond,double secondsLeft)
        {
            // The rate is in MiB/s, with one decimal below 10 MiB/s and none above. For example,
            // 2202009.6 B/s gives "2.1" and 15728640 B/s gives "15".
            string rate=(bytesPerSecond/1048576.0).ToString(bytesPerSecond>=10485760?"0":"0.0",RiftText.Culture);
            // A negative, NaN or infinite time left drops the remaining-time part.
            if(secondsLeft<0||double.IsNaN(secondsLeft)||double.IsInfinity(secondsLeft))return RiftText.Get("content.download.speed",rate);
            return RiftText.Get("content.download.speed_left",rate,Clock(secondsLeft));
        }
        public static string Clock(double seconds)
        {
            // Seconds are clamped to 0–359999 (99:59:59) and rounded up, so 0.2 s shows 0:01. 115
            // s gives "1:55" and 3725 s gives "1:02:05". Minutes are zero-padded only when hours
            // are shown.
            long value=(long)Math.Ceiling(Math.Max(0,Math.Min(seconds,359999)));long hours=value/3600,minutes=(value/60)%60,rest=value%60;
            return hours>0?hours+":"+minutes.ToString("00")+":"+rest.ToString("00"):minutes+":"+rest.ToString("00");
        }
    }
}
