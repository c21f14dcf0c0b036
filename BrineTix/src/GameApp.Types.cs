/*
 * Declares helper types nested in GameApp, three enums and one struct, of which only
 * HeroBuffLayoutVariant is public.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Runtime.InteropServices; using BrineTix.Localization; using UnityEngine; using UnityEngine.SceneManagement; using UEImage = UnityEngine.UI.Image; using UEButton = UnityEngine.UI.Button; using UEText = UnityEngine.UI.Text; using UEScrollbar = UnityEngine.UI.Scrollbar;
using Vector2 = UnityEngine.Vector2; using System.Diagnostics; using Object = UnityEngine.Object;
namespace BrineTix{public sealed partial class GameApp:MonoBehaviour{
enum DamageArrow {Up,Down,Both,Left,Right}
public enum HeroBuffLayoutVariant {A,B}
/// <summary>
/// Being a struct, a MarkTile is copied whole on assignment, and its count is held as text rather
/// than as a number.
/// </summary>
struct MarkTile {public string id;public string icon;public string name;public string count;public bool active;public bool blood;public int destroyers;}
/// <summary>
/// None comes first, so it is the default value of any unset ProgressColumn.
/// </summary>
enum ProgressColumn {None,Block,Pending,Offline}
}}
