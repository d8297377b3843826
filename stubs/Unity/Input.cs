// Stand-in for the game engine's input system (UnityEngine.InputSystem): named actions whose pressed state the stand-in sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem;

public class PlayerInput : MonoBehaviour
{
    public InputActionAsset actions { get; set; }
}

public class InputActionAsset : ScriptableObject
{
    readonly List<InputActionMap> _maps = new();
    public InputActionMap AddActionMap(string name) { var m = new InputActionMap(name); _maps.Add(m); return m; }
    public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        => _maps.FirstOrDefault(m => Same(m.name, nameOrId)) ?? (throwIfNotFound ? throw new ArgumentException($"No action map '{nameOrId}'") : null);
    // "Action" or "Map/Action".
    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        var slash = actionNameOrId.IndexOf('/');
        var found = slash < 0
            ? _maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null)
            : FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
        if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}'");
        return found;
    }
    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

public sealed class InputActionMap
{
    readonly List<InputAction> _actions = new();
    public InputActionMap(string name = null) { this.name = name; }
    public string name { get; }
    public InputAction AddAction(string name) { var a = new InputAction(name); _actions.Add(a); return a; }
    public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        => _actions.FirstOrDefault(a => InputActionAsset.Same(a.name, nameOrId)) ?? (throwIfNotFound ? throw new ArgumentException($"No action '{nameOrId}'") : null);
}

public sealed class InputAction
{
    bool _pressed;
    public InputAction(string name = null) { this.name = name; }
    public string name { get; }
    /// <summary>
    /// No Enable or Disable exists here, so these events fire whenever Pressed changes, whereas the
    /// input system raises them only while the action is enabled.
    /// </summary>
    public event Action<CallbackContext> started, performed, canceled;

    // Stand-in only: what a player holding the button would make it. Pressing raises started and
    // performed; releasing raises canceled.
    public bool Pressed
    {
        get => _pressed;
        set
        {
            if (_pressed == value) return;
            _pressed = value;
            var c = new CallbackContext();
            if (value) { started?.Invoke(c); performed?.Invoke(c); }
            else canceled?.Invoke(c);
        }
    }
    public bool IsPressed() => _pressed;

    /// <summary>
    /// This stub's context carries nothing, unlike the input system's, which gives the action,
    /// control, phase and ReadValue.
    /// </summary>
    public readonly struct CallbackContext { }
}
