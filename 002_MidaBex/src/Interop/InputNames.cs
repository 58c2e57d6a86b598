using System;
using System.Collections.Generic;
using MidaBex.Models;

namespace MidaBex.Interop;

/// <summary>
/// Maps ControlAction.Key and ControlAction.MouseButton names onto SendInput events. Names are
/// case-insensitive; both the short names ("A", "1", "Up", "LShift") and the browser's
/// KeyboardEvent.code names ("KeyA", "Digit1", "ArrowUp", "ShiftLeft") are accepted.
/// </summary>
public static class InputNames
{
    private static readonly Dictionary<string, ushort> VirtualKeys = BuildVirtualKeys();

    /// <summary>Keys on the extended part of the keyboard need KEYEVENTF_EXTENDEDKEY.</summary>
    private static readonly HashSet<ushort> ExtendedKeys = new()
    {
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2D, 0x2E, 0xA3, 0xA5,
    };

    private static readonly Dictionary<string, (uint Down, uint Up, uint Data)> MouseButtons =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["left"] = (NativeInput.MouseEventLeftDown, NativeInput.MouseEventLeftUp, 0),
            ["right"] = (NativeInput.MouseEventRightDown, NativeInput.MouseEventRightUp, 0),
            ["middle"] = (NativeInput.MouseEventMiddleDown, NativeInput.MouseEventMiddleUp, 0),
            ["x1"] = (NativeInput.MouseEventXDown, NativeInput.MouseEventXUp, NativeInput.XButton1),
            ["x2"] = (NativeInput.MouseEventXDown, NativeInput.MouseEventXUp, NativeInput.XButton2),
        };

    /// <summary>False when the kind, key or button is not one this table knows.</summary>
    public static bool TryMap(ControlAction action, out NativeInput.INPUT down, out NativeInput.INPUT up)
    {
        down = up = default;
        if (string.Equals(action.Kind, "key", StringComparison.OrdinalIgnoreCase)
            && VirtualKeys.TryGetValue(action.Key?.Trim() ?? string.Empty, out var vk))
        {
            var extended = ExtendedKeys.Contains(vk);
            down = NativeInput.Key(vk, extended, up: false);
            up = NativeInput.Key(vk, extended, up: true);
            return true;
        }

        if (string.Equals(action.Kind, "mouse", StringComparison.OrdinalIgnoreCase)
            && MouseButtons.TryGetValue(action.MouseButton?.Trim() ?? string.Empty, out var button))
        {
            down = NativeInput.Mouse(button.Down, button.Data);
            up = NativeInput.Mouse(button.Up, button.Data);
            return true;
        }

        return false;
    }

    private static Dictionary<string, ushort> BuildVirtualKeys()
    {
        var keys = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase);
        for (var c = 'A'; c <= 'Z'; c++)
        {
            keys[c.ToString()] = c;
            keys["Key" + c] = c;
        }

        for (var d = 0; d <= 9; d++)
        {
            keys[d.ToString()] = (ushort)('0' + d);
            keys["Digit" + d] = (ushort)('0' + d);
            keys["Numpad" + d] = (ushort)(0x60 + d);
        }

        for (var f = 1; f <= 24; f++)
        {
            keys["F" + f] = (ushort)(0x6F + f);
        }

        void Add(ushort vk, params string[] names)
        {
            foreach (var name in names)
                keys[name] = vk;
        }

        Add(0x08, "Backspace");
        Add(0x09, "Tab");
        Add(0x0D, "Enter", "Return");
        Add(0x10, "Shift");
        Add(0x11, "Ctrl", "Control");
        Add(0x12, "Alt");
        Add(0x14, "CapsLock");
        Add(0x1B, "Escape", "Esc");
        Add(0x20, "Space");
        Add(0x21, "PageUp");
        Add(0x22, "PageDown");
        Add(0x23, "End");
        Add(0x24, "Home");
        Add(0x25, "Left", "ArrowLeft");
        Add(0x26, "Up", "ArrowUp");
        Add(0x27, "Right", "ArrowRight");
        Add(0x28, "Down", "ArrowDown");
        Add(0x2D, "Insert");
        Add(0x2E, "Delete");
        Add(0xA0, "LShift", "LeftShift", "ShiftLeft");
        Add(0xA1, "RShift", "RightShift", "ShiftRight");
        Add(0xA2, "LCtrl", "LeftCtrl", "ControlLeft");
        Add(0xA3, "RCtrl", "RightCtrl", "ControlRight");
        Add(0xA4, "LAlt", "LeftAlt", "AltLeft");
        Add(0xA5, "RAlt", "RightAlt", "AltRight");
        return keys;
    }
}
