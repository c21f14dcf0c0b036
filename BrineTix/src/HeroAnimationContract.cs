/*
 * Validates and installs a hero's legacy animation clips. A profile asset merges its catalog, its
 * bindings and the per-skin overrides into one binding per state and checks each clip. The family
 * component then checks the presenter states, the archer alias contract and the rig. Only when no
 * error was collected does it add the clips to the Animation component and keep the bindings for
 * state lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Core;
using UnityEngine;
namespace BrineTix {
 [CreateAssetMenu(menuName="BrineTix/Animation/Family profile")]public sealed class HeroAnimationProfile:ScriptableObject{public string familyId;public HeroAnimationStates catalog;public HeroAnimationRigContract rig;public LegacyAnimationBinding[] bindings=new LegacyAnimationBinding[0];
  /// <summary>
  /// Errors are appended rather than thrown, and the map is returned even when errors were found. A
  /// missing catalog passes null states to the resolver. The rig must exist and carry the same
  /// familyId.
  /// </summary>
  public Dictionary<string,AnimationBinding<AnimationClip>> Resolve(LegacyAnimationBinding[] overrides,List<string> errors){var values=AnimationProfileResolver.Resolve((bool)catalog?catalog.states:null,Convert(bindings),Convert(overrides),errors);if(string.IsNullOrWhiteSpace(familyId))errors.Add("missing-family-id");if(!rig||rig.familyId!=familyId)errors.Add("rig-family-mismatch: "+familyId);
   // Clips must be legacy so Animation.AddClip can use them. A release time, when set, must lie
   // within the clip length.
   foreach(var v in values.Values){if(!v.clip)errors.Add("missing-clip: "+v.state);else{if(!v.clip.legacy)errors.Add("non-legacy-clip: "+v.state);if(v.releaseTime>=0&&v.releaseTime>v.clip.length)errors.Add("release-outside-clip: "+v.state);}}return values;}
  static IEnumerable<AnimationBinding<AnimationClip>> Convert(LegacyAnimationBinding[] source){if(source==null)yield break;foreach(var v in source)yield return v==null?null:v.ToBinding();}
 }
 [Serializable]public sealed class LegacyAnimationBinding{public string state;public AnimationClip clip;[Tooltip("Legacy registration name; existing presenters keep their authored names.")]public string alias;[Tooltip("-1: no projectile marker. Seconds in the authored clip, before playback scaling.")]public float releaseTime=-1;public AnimationBinding<AnimationClip> ToBinding()=>new AnimationBinding<AnimationClip>{state=state,clip=clip,alias=alias,releaseTime=releaseTime};}
 [Serializable]public sealed class AnimationRigTransform{public string path;public Vector3 position;public Vector3 scale=Vector3.one;public Quaternion rotation=Quaternion.identity;}
 [Serializable]public sealed class AnimationRigBone{public string path;public Matrix4x4 bindpose;}
 /// <summary>
 /// Execution order -1000 makes this Awake install the clips before components with default order
 /// run theirs.
 /// </summary>
 [DefaultExecutionOrder(-1000),DisallowMultipleComponent]public sealed class HeroAnimationFamily:MonoBehaviour{public HeroAnimationProfile profile;public LegacyAnimationBinding[] skinOverrides=new LegacyAnimationBinding[0];
  Dictionary<string,AnimationBinding<AnimationClip>> resolved;
  void Awake(){var errors=new List<string>();if(!Install(profile,errors))Debug.LogError("Animation family "+name+": "+string.Join("; ",errors),this);}
  public bool Install(HeroAnimationProfile selected,List<string> errors){if(!selected){errors.Add("missing-profile");return false;}var values=selected.Resolve(skinOverrides,errors);
   foreach(var state in new[]{"Idle","Move","Attack"})if(!values.ContainsKey(state))errors.Add("missing-presenter-state: "+state);
   var animation=GetComponent<Animation>();if(!animation)errors.Add("missing-animation-component");
   var archer=GetComponent<TaireShotVisual>();if(archer&&values.ContainsKey("Idle")&&values.ContainsKey("Move")&&values.ContainsKey("Attack")){if(values["Idle"].alias!=archer.idleClip||values["Move"].alias!=archer.walkClip||values["Attack"].alias!=archer.attackClip)errors.Add("archer-alias-contract-mismatch");if(values["Attack"].releaseTime<0)errors.Add("missing-archer-release-time");}
   // Idle is also registered below under its clip's own name, so another state whose alias equals
   // that name would collide with it.
   AnimationBinding<AnimationClip> idle;if(values.TryGetValue("Idle",out idle)&&idle.clip)foreach(var value in values.Values)if(value.state!="Idle"&&value.alias==idle.clip.name)errors.Add("default-clip-alias-collision");
   // Every check runs before this return, so one call reports all problems. Errors already in the
   // passed list also block installing.
   if(selected.rig)selected.rig.Validate(transform,errors);if(errors.Count>0)return false;
   // The earlier missing-state and missing-component errors guarantee that Idle, Move, Attack and
   // the Animation component exist here.
   foreach(var value in values.Values)animation.AddClip(value.clip,value.alias);animation.AddClip(values["Idle"].clip,values["Idle"].clip.name);animation.clip=values["Idle"].clip;
   if(archer){archer.idleClip=values["Idle"].alias;archer.walkClip=values["Move"].alias;archer.attackClip=values["Attack"].alias;if(values["Attack"].releaseTime>=0)archer.releaseTime=values["Attack"].releaseTime;}
   resolved=values;return true;}
  /// <summary>
  /// Maps the state to its alias, then to the Animation entry. Returns false when Install has not
  /// succeeded or the alias is not registered.
  /// </summary>
  public bool TryGetState(string state,out AnimationState animationState){animationState=null;AnimationBinding<AnimationClip> value;if(resolved==null||state==null||!resolved.TryGetValue(state,out value))return false;var animation=GetComponent<Animation>();animationState=animation?animation[value.alias]:null;return animationState!=null;}
 }
}
