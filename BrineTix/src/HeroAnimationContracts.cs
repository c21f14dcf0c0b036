/*
 * Checks a live rig hierarchy against authored rest data and appends string error codes to a
 * caller-supplied list instead of throwing. Validate first indexes every transform under the root
 * by a slash-joined name path. It then compares declared rest transforms within transformTolerance
 * and flags undeclared transforms beneath a top-level declared bone unless they sit under an
 * accessory parent. Finally it checks the body SkinnedMeshRenderer's root bone, bone list and bind
 * poses within bindposeTolerance. A missing root, body or mesh stops validation early; other
 * problems are recorded and checking continues. HeroAnimationStates is a plain asset holding a
 * state-definition array.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using BrineTix.Core;

namespace BrineTix
{
    /// <summary>Rest transforms that every shipped animation clip was authored against.
    /// Validation reports where the body rig differs from them.</summary>
    [CreateAssetMenu(menuName="BrineTix/Animation/Rig contract")]
    public sealed class HeroAnimationRigContract : ScriptableObject
    {
        public string familyId;
        public string bodyPath;
        public string rootBonePath;
        public AnimationRigTransform[] transforms = new AnimationRigTransform[0];
        public AnimationRigBone[] bodyBones = new AnimationRigBone[0];
        [Tooltip("Additional non-animated accessory bones may be children of these existing transforms.")]
        public string[] accessoryParents = new string[0];
        /// <summary>
        /// Used as a distance bound on position and scale vectors and as a per-component bound on
        /// rotation quaternions; Validate requires it to be positive and finite.
        /// </summary>
        public float transformTolerance=1e-5f;
        public float bindposeTolerance=1e-4f;


        /// <summary>
        /// Errors are only ever added, never cleared, so one list can gather the results of several
        /// calls.
        /// </summary>
        public void Validate(Transform root,List<string> errors)
        {
            if(!root){errors.Add("missing-rig-root");return;}
            if(transforms==null||transforms.Length==0||bodyBones==null||bodyBones.Length==0)errors.Add("empty-rig-contract");
            if(transformTolerance<=0||bindposeTolerance<=0||float.IsNaN(transformTolerance)||float.IsNaN(bindposeTolerance)||float.IsInfinity(transformTolerance)||float.IsInfinity(bindposeTolerance))errors.Add("invalid-rig-tolerance");
            var paths=new Dictionary<string,Transform>(StringComparer.Ordinal);
            void Visit(Transform current,string path)
            {
                if(paths.ContainsKey(path))errors.Add("duplicate-transform-path: "+path);
                else paths.Add(path,current);
                for(int i=0;i<current.childCount;i++)
                {
                    var child=current.GetChild(i);
                    // The root gets the empty path, its children their bare names, and deeper
                    // transforms get "Parent/Child". Same-named siblings produce the same path, so
                    // only the first is kept and each repeat is reported.
                    Visit(child,path.Length==0?child.name:path+"/"+child.name);
                }
            }
            Visit(root,"");
            var declared=new HashSet<string>(StringComparer.Ordinal);
            foreach(var item in transforms??new AnimationRigTransform[0])
            {
                // A null entry or a repeated path counts as a duplicate and is skipped, so each
                // path is compared against the rig at most once.
                if(item==null||!declared.Add(item.path??"")){errors.Add("duplicate-rig-path");continue;}
                // Position and scale compare squared distance against squared tolerance; with
                // 1e-5, a 2e-5 shift along one axis fails.
                if(!paths.TryGetValue(item.path??"",out var transform))errors.Add("missing-rig-path: "+item.path);
                else if((transform.localPosition-item.position).sqrMagnitude>transformTolerance*transformTolerance
                  ||(transform.localScale-item.scale).sqrMagnitude>transformTolerance*transformTolerance
                  ||QuaternionDifference(transform.localRotation,item.rotation)>transformTolerance)
                    errors.Add("rig-rest-mismatch: "+item.path);
            }
            // A clip may only drive declared bones; equipped props (a staff, a dragon head) hang
            // off a bone with their own rest rotation, and the clip carries no track for them.
            foreach(var path in paths)
            {
                if(path.Key.Length==0||declared.Contains(path.Key))continue;
                // Only transforms below a top-level declared path (one without '/') are checked.
                // For example, with "Armature" declared, "Armature/Hips/Staff" must sit under an
                // accessoryParents entry such as "Armature/Hips", while unrelated top-level
                // objects are ignored.
                bool rooted=false; foreach(var bone in transforms??new AnimationRigTransform[0])
                    if(bone!=null&&bone.path!=null&&bone.path.IndexOf('/')<0&&path.Key.StartsWith(bone.path+"/",StringComparison.Ordinal))rooted=true;
                if(!rooted)continue;
                bool declaredAccessory=false; foreach(var parent in accessoryParents??new string[0])
                    if(!string.IsNullOrEmpty(parent)&&path.Key.StartsWith(parent+"/",StringComparison.Ordinal))declaredAccessory=true;
                if(!declaredAccessory)errors.Add("undeclared-accessory-path: "+path.Key);
            }
            if(!paths.TryGetValue(bodyPath??"",out var body)){errors.Add("missing-body: "+bodyPath);return;}
            var renderer=body.GetComponent<SkinnedMeshRenderer>();
            if(!renderer||!renderer.sharedMesh){errors.Add("missing-body-mesh");return;}
            if(!paths.TryGetValue(rootBonePath??"",out var rootBone)||renderer.rootBone!=rootBone)errors.Add("root-bone-mismatch");
            var bones=renderer.bones;var poses=renderer.sharedMesh.bindposes;
            // A count mismatch is recorded but checking continues; the per-bone index check below
            // keeps bind-pose lookups inside the array.
            if(bones.Length!=poses.Length)errors.Add("bone-bindpose-count-mismatch");
            var usedBones=new HashSet<Transform>();
            foreach(var bone in bones) if(!bone||!usedBones.Add(bone))errors.Add("missing-or-duplicate-body-bone");
            var contractPaths=new HashSet<string>(StringComparer.Ordinal);
            foreach(var expected in bodyBones??new AnimationRigBone[0])
            {
                if(expected==null||!paths.TryGetValue(expected.path??"",out var transform)){errors.Add("missing-contract-bone");continue;}
                if(!contractPaths.Add(expected.path)){errors.Add("duplicate-contract-bone: "+expected.path);continue;}
                // A contract bone must appear in the renderer's bone array and have a bind pose at
                // that same index.
                int index=Array.IndexOf(bones,transform);
                if(index<0||index>=poses.Length){errors.Add("missing-body-bone: "+expected.path);continue;}
                // All 16 matrix elements are compared one by one; the first that exceeds
                // bindposeTolerance reports the bone once.
                for(int i=0;i<16;i++)if(Mathf.Abs(poses[index][i]-expected.bindpose[i])>bindposeTolerance){errors.Add("bindpose-mismatch: "+expected.path);break;}
            }
        }

        /// <summary>
        /// Returns the largest per-component difference, taking the smaller of a-b and a+b because
        /// q and -q are the same rotation: a=(0,0,0,1) and b=(0,0,0,-1) differ by 2 directly but by
        /// 0 via the sum, so they match.
        /// </summary>
        static float QuaternionDifference(Quaternion a,Quaternion b)
        {
            float direct=0,opposite=0;
            for(int i=0;i<4;i++)
            {direct=Mathf.Max(direct,Mathf.Abs(a[i]-b[i]));opposite=Mathf.Max(opposite,Mathf.Abs(a[i]+b[i]));}
            return Mathf.Min(direct,opposite);
        }
    }
    /// <summary>Finite animation-state catalog.</summary>
    [CreateAssetMenu(menuName="BrineTix/Animation/State catalog")]
    public sealed class HeroAnimationStates : ScriptableObject { public AnimationStateDefinition[] states = new AnimationStateDefinition[0]; }
}
