/*
 * Merges animation bindings from a family layer and an override layer and checks them against a
 * catalog of state definitions. Resolve first indexes the states by exact, case-sensitive id. It
 * then adds the family bindings and lets override bindings replace them per state. Finally it
 * checks each merged binding and every required state. Problems are appended to the caller's
 * errors list, and the merged dictionary is returned whether or not errors were found.
 */
using System;
using System.Collections.Generic;

namespace BrineTix.Core
{
    [Serializable]
    public sealed class AnimationStateDefinition
    {
        public string id;
        public bool required;
    }

    public sealed class AnimationBinding<TClip>
    {
        public string state;
        public string alias;
        public TClip clip;
        /// <summary>
        /// -1 is the lowest accepted value; Resolve rejects anything below it, as well as NaN and
        /// infinities.
        /// </summary>
        public float releaseTime = -1f;
    }

    public static class AnimationProfileResolver
    {
        // Семейство задаёт соответствие для всех выборов внешности. Переопределение вида
        // используется только там, где этот вид действительно анимирован иначе.
        public static Dictionary<string, AnimationBinding<TClip>> Resolve<TClip>(
            IEnumerable<AnimationStateDefinition> states,
            IEnumerable<AnimationBinding<TClip>> family,
            IEnumerable<AnimationBinding<TClip>> overrides,
            List<string> errors)
        {
            var definitions = new Dictionary<string, AnimationStateDefinition>(StringComparer.Ordinal);
            // A null catalog leaves no definitions, so every binding is then reported as an
            // unknown state.
            if (states == null) errors.Add("missing-state-catalog");
            else foreach (var state in states)
            {
                if (state == null || string.IsNullOrWhiteSpace(state.id)) errors.Add("empty-state-id");
                else if (definitions.ContainsKey(state.id)) errors.Add("duplicate-state-id: " + state.id);
                else definitions.Add(state.id, state);
            }

            var result = new Dictionary<string, AnimationBinding<TClip>>(StringComparer.Ordinal);
            // Duplicates are checked within one layer; only the override layer may replace a state
            // already set by the family layer.
            void AddLayer(IEnumerable<AnimationBinding<TClip>> layer, bool isOverride)
            {
                if (layer == null) return;
                var layerIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var binding in layer)
                {
                    if (binding == null || string.IsNullOrWhiteSpace(binding.state)) errors.Add("empty-binding-id");
                    else if (!layerIds.Add(binding.state)) errors.Add("duplicate-binding-id: " + binding.state);
                    else if (!definitions.ContainsKey(binding.state)) errors.Add("unknown-state: " + binding.state);
                    else if (!isOverride && result.ContainsKey(binding.state)) errors.Add("duplicate-binding-id: " + binding.state);
                    else result[binding.state] = binding;
                }
            }
            AddLayer(family, false);
            AddLayer(overrides, true);

            var aliases = new HashSet<string>(StringComparer.Ordinal);
            foreach (var binding in result.Values)
            {
                // Checks run only on the merged result, so a replaced family binding is never
                // checked. A clip equal to its type's default, such as null, counts as missing.
                if (EqualityComparer<TClip>.Default.Equals(binding.clip, default)) errors.Add("missing-clip: " + binding.state);
                // Aliases must be unique across all merged bindings, not only within one layer.
                if (string.IsNullOrWhiteSpace(binding.alias)) errors.Add("empty-alias: " + binding.state);
                else if (!aliases.Add(binding.alias)) errors.Add("duplicate-alias: " + binding.alias);
                if (float.IsNaN(binding.releaseTime) || float.IsInfinity(binding.releaseTime) || binding.releaseTime < -1f)
                    errors.Add("invalid-release-time: " + binding.state);
            }
            // A required state needs a binding from either layer.
            foreach (var state in definitions.Values)
                if (state.required && !result.ContainsKey(state.id)) errors.Add("missing-state: " + state.id);
            return result;
        }
    }
}
