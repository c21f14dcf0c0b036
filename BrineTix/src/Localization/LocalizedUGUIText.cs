/*
 * Binds a legacy Text to a key in the "RiftUI" table and writes each localized string, passed
 * through RiftText.Typeset, into it. Binding also attaches the localized font component, and the
 * string subscription lives only while the component is enabled.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace BrineTix.Localization
{
    [RequireComponent(typeof(Text))]
    public sealed class LocalizedUGUIText : MonoBehaviour
    {
        private readonly LocalizedString reference;
        private Text target;
        private bool configured;
        private bool listening;

        public LocalizedUGUIText()
        {
            reference=new LocalizedString {TableReference="RiftUI",FallbackState=UnityEngine.Localization.Settings.FallbackBehavior.DontUseFallback};
        }

        public void Bind(string key,params object[] arguments)
        {
            target=GetComponent<Text>();
            LocalizedUGUIFont.Attach(target);
            reference.Arguments=arguments;
            reference.TableEntryReference=key;
            // Once configured, every later OnEnable resubscribes, so a component bound while
            // inactive fills in when shown.
            configured=true;
            if(isActiveAndEnabled)
            {
                // Listen is idempotent, so rebinding an enabled component keeps one subscription
                // and only requests a refresh.
                Listen();
                reference.RefreshString();
            }
        }

        private void OnEnable()
        {
            if(configured) Listen();
        }

        private void OnDisable()
        {
            Stop();
        }

        private void Listen()
        {
            if(listening) return;
            listening=true;
            reference.StringChanged+=TextChanged;
        }

        private void Stop()
        {
            if(!listening) return;
            listening=false;
            reference.StringChanged-=TextChanged;
        }

        private void TextChanged(string value)
        {
            if(listening && target!=null) target.text=RiftText.Typeset(value);
        }
    }
}
