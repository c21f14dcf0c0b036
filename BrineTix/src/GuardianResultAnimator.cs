using System;
using System.Collections.Generic;
using UnityEngine;
namespace BrineTix { public sealed class GuardianResultAnimator:MonoBehaviour{
 /// <summary>
 /// Returns the start time in unscaled seconds. While it is null, Apply does nothing.
 /// </summary>
 public Func<float> Since;
 public float Length{get;private set;}
 readonly List<(float,float,Action<float>)> steps=new List<(float,float,Action<float>)>();
 public void Add(float start,float duration,Action<float> apply){steps.Add((start,duration,apply));Length=Mathf.Max(Length,start+duration);}
 void Update(){Apply();}
 void OnEnable(){Apply();}
 /// <summary>
 /// A step runs only from its start on; a zero-length step jumps to 1 there. A step that throws is logged and removed,
 /// and i-- keeps the next step from being skipped.
 /// </summary>
 public void Apply(){if(Since==null)return;float t=Time.unscaledTime-Since();for(int i=0;i<steps.Count;i++){var step=steps[i];if(t<step.Item1)continue;float progress=step.Item2<=0?1:Mathf.Clamp01((t-step.Item1)/step.Item2);try{step.Item3(progress);}catch(Exception e){Debug.LogException(e);steps.RemoveAt(i--);}}}
}}
