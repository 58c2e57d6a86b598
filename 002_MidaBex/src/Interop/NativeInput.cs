using System;
using System.Runtime.InteropServices;

namespace MidaBex.Interop;

/// <summary>
/// SendInput (user32) and the structs it takes. Key events carry the virtual key and its scan
/// code, so games that read scan codes see them too; mouse events click at the cursor.
/// </summary>
public static class NativeInput
{
    public const uint InputMouse = 0;
    public const uint InputKeyboard = 1;

    public const uint KeyEventExtendedKey = 0x0001;
    public const uint KeyEventKeyUp = 0x0002;

    public const uint MouseEventLeftDown = 0x0002;
    public const uint MouseEventLeftUp = 0x0004;
    public const uint MouseEventRightDown = 0x0008;
    public const uint MouseEventRightUp = 0x0010;
    public const uint MouseEventMiddleDown = 0x0020;
    public const uint MouseEventMiddleUp = 0x0040;
    public const uint MouseEventXDown = 0x0080;
    public const uint MouseEventXUp = 0x0100;

    public const uint XButton1 = 0x0001;
    public const uint XButton2 = 0x0002;

    private const uint MapVkToVsc = 0;

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    /// <summary>
    /// HARDWAREINPUT is never sent but stays in the union so the struct has the size user32
    /// expects (cbSize).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HARDWAREINPUT
    {
        public uint uMsg;
        public ushort wParamL;
        public ushort wParamH;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    public static INPUT Key(ushort virtualKey, bool extended, bool up) => new()
    {
        type = InputKeyboard,
        U = new InputUnion
        {
            ki = new KEYBDINPUT
            {
                wVk = virtualKey,
                dwFlags = (extended ? KeyEventExtendedKey : 0) | (up ? KeyEventKeyUp : 0),
            },
        },
    };

    public static INPUT Mouse(uint flags, uint mouseData) => new()
    {
        type = InputMouse,
        U = new InputUnion { mi = new MOUSEINPUT { dwFlags = flags, mouseData = mouseData } },
    };

    /// <summary>
    /// The real input path: returns how many events Windows accepted, 0 when it blocked them or
    /// when user32 is not there (a machine without it must see a failed execution, not a crash).
    /// </summary>
    public static uint Send(INPUT[] inputs)
    {
        try
        {
            for (var i = 0; i < inputs.Length; i++)
            {
                if (inputs[i].type == InputKeyboard)
                {
                    inputs[i].U.ki.wScan = (ushort)MapVirtualKeyW(inputs[i].U.ki.wVk, MapVkToVsc);
                }
            }

            return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        }
        catch (DllNotFoundException)
        {
            return 0;
        }
        catch (EntryPointNotFoundException)
        {
            return 0;
        }
    }
}
