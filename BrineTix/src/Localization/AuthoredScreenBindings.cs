/*
 * Loads a JSON manifest from Resources, named after a template resource path, and binds each
 * listed element, key and property into the given localization scope. A missing manifest, or one
 * that names a different resource, throws instead of binding anything.
 */
using System;
using UnityEngine;

namespace BrineTix.Localization
{
    public static class AuthoredScreenBindings
    {
        public static void Apply(LocalizedUIToolkitScope scope, string templateResource)
        {
            // Slashes become underscores, so "Screens/Home" is looked up as
            // "Localization/Bindings/Screens_Home".
            var path="Localization/Bindings/"+templateResource.Replace('/','_');
            var file=Resources.Load<TextAsset>(path);
            if(file==null) throw new InvalidOperationException("Authored localization binding manifest is missing: "+path);
            var collection=JsonUtility.FromJson<Collection>(file.text);
            if(collection.resource!=templateResource) throw new InvalidOperationException("Wrong localization manifest: "+path);
            foreach(var binding in collection.bindings) scope.Bind(binding.element,binding.key,binding.property);
        }

        [Serializable]
        private sealed class Collection
        {
            public string resource="";
            public Binding[] bindings=Array.Empty<Binding>();
        }

        [Serializable]
        private sealed class Binding
        {
            public string element="";
            public string property="";
            public string key="";
        }
    }
}
