// Stand-in for the game's own types (assembly_valheim, global namespace as in the game): the input
// system, the cursor, and the four classes whose methods the plug-in patches. Each of those runs
// its patched method every frame and keeps the outcome where the host can read it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZInput
{
    public static ZInput instance;

    private static int _frame = -1;
    private static KeyCode _down;
    private static HashSet<KeyCode> _held = new HashSet<KeyCode>();

    // The host's keys: the key goes down in the next frame, with the others held in that frame.
    public static void Press(KeyCode key, params KeyCode[] held)
    {
        _frame = Time.frameCount + 1;
        _down = key;
        _held = new HashSet<KeyCode>(held) { key };
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Time.frameCount == _frame && key == _down;
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return Time.frameCount == _frame && _held.Contains(key);
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState;

    // Nothing is drawn, so only the lock state is kept.
    public static void Show()
    {
    }
}

public class GameCamera : MonoBehaviour
{
    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    // In play the cursor is locked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
    }
}

public class Player : MonoBehaviour
{
    public static bool InputOn;

    private void Update()
    {
        InputOn = TakeInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return true;
    }
}

public class PlayerController : MonoBehaviour
{
    public static bool InputOn;

    private void Update()
    {
        InputOn = TakeInput();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return true;
    }
}

public class Menu : MonoBehaviour
{
    public static bool Open;

    // The game's own menu opens and closes on Escape.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, false))
            Open = !Open;
    }
}

// The host's part of the game: the input system and the four objects, then what they show.
public static class GameHost
{
    public static void Start()
    {
        ZInput.instance = new ZInput();
        Menu.Open = false;
        foreach (var type in new[] { typeof(GameCamera), typeof(Player), typeof(PlayerController), typeof(Menu) })
            new GameObject(type.Name).AddComponent(type);
    }

    public static string Status()
    {
        return "cursor " + (ZCursor.LockState == CursorLockMode.Locked ? "locked" : "free") +
               ", player input " + (Player.InputOn ? "on" : "off") +
               ", controller input " + (PlayerController.InputOn ? "on" : "off") +
               ", game menu " + (Menu.Open ? "open" : "closed");
    }
}
