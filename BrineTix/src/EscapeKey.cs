using UnityEngine;

namespace BrineTix {

// Escape handling shared by all screens. A surface that handles Escape claims
// it with Take(), so one press is answered by one handler only:
//   - Down: Escape went down this frame.
//   - Spent: the press was already consumed this frame, or the keyboard is held
//     by a rebind capture.
public static class EscapeKey {
  public static bool Down => Controls.KeyDown(KeyCode.Escape);

  public static bool Spent => spentFrame == Time.frameCount || Controls.KeyboardTaken;

  // A surface that claims Esc, once the key is theirs for the frame.
  public static bool Take() {
    // The first caller each frame wins. Later callers that frame, and any caller while a capture
    // holds the keyboard, get false.
    if (Spent)
      return false;
    spentFrame = Time.frameCount;
    return true;
  }

  // Marks this frame's press as consumed.
  public static void Spend() => spentFrame = Time.frameCount;

  static int spentFrame = -1;
}

// Rebind-capture poller. DefaultExecutionOrder keeps the capture poll ahead of
// the screens' Update so a fresh keypress is not answered by two objects.
[DefaultExecutionOrder(-900)]
public sealed class ControlsInput : MonoBehaviour {
  static ControlsInput instance;

  public static void Ensure() {
    if (instance)
      return;
    // Hidden and kept across scene loads, so one poller serves every scene.
    var go = new GameObject("Controls input") { hideFlags = HideFlags.HideInHierarchy };
    DontDestroyOnLoad(go);
    instance = go.AddComponent<ControlsInput>();
  }

  void Update() => Controls.PollCapture();
}
}
