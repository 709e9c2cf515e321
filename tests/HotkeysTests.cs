/*
 * Feeds hand-built raw keyboard packets to Hotkeys.Read and collects the keys its Pressed event
 * reports. Key lays out a header and a keyboard block in unmanaged memory and passes the pointer.
 * Listen pairs a fresh Hotkeys with the list its handler fills. The tests check three things:
 * right Alt with F12 or F11 fires once per press, Escape fires only while EscapeWanted is set, and
 * injected input counts only when the instance accepts it.
 */
using System.Runtime.InteropServices;
using FendeLix.Core;
using Xunit;

namespace FendeLix.Tests;

/// <summary>Raw keyboard input handed to Hotkeys.Read; the win32 stand-in reads it from the handle's address.</summary>
public class HotkeysTests
{
    private const ushort RightAlt = 0x12, F11 = 0x7A, F12 = 0x7B, Escape = 0x1B;

    /// <summary>
    /// Flag bit 1 marks a key release and bit 2 the E0 prefix. A zero device handle is what makes
    /// the packet count as injected.
    /// </summary>
    private static void Key(Hotkeys hotkeys, ushort vk, bool down, bool injected = false, bool e0 = false)
    {
        int header = Marshal.SizeOf<Native.RAWINPUTHEADER>(), size = header + Marshal.SizeOf<Native.RAWKEYBOARD>();
        var raw = Marshal.AllocHGlobal(size);
        Marshal.StructureToPtr(new Native.RAWINPUTHEADER { dwType = 1, dwSize = (uint)size, hDevice = injected ? 0 : 7 }, raw, false);
        Marshal.StructureToPtr(new Native.RAWKEYBOARD { VKey = vk, Flags = (ushort)((down ? 0 : 1) | (e0 ? 2 : 0)) }, raw + header, false);
        hotkeys.Read(raw);
        // The buffer is freed as soon as Read returns, so Read has to be done with the pointer by
        // then.
        Marshal.FreeHGlobal(raw);
    }

    private static (Hotkeys, List<Hotkeys.Key>) Listen(bool acceptInjected)
    {
        var hotkeys = new Hotkeys(acceptInjected);
        var pressed = new List<Hotkeys.Key>();
        hotkeys.Pressed += (key, _, _) => pressed.Add(key);
        return (hotkeys, pressed);
    }

    [Fact]
    public void RightAltWithF12IsTheChordAndWithF11TheRecordingOncePerPress()
    {
        var (hotkeys, pressed) = Listen(false);
        Key(hotkeys, F12, true);
        Key(hotkeys, F12, false);
        Key(hotkeys, RightAlt, true);          // left Alt: no E0 flag
        Key(hotkeys, F12, true);
        Key(hotkeys, F12, false);
        Key(hotkeys, RightAlt, false);
        // Only this press carries E0, so from here Alt counts as right Alt. It is never released,
        // so it stays held through the F11 press below.
        Key(hotkeys, RightAlt, true, e0: true);
        Key(hotkeys, F12, true);
        // A second down without an up in between must not fire again.
        Key(hotkeys, F12, true);               // the key repeats while held
        Key(hotkeys, F12, false);
        Key(hotkeys, F11, true);
        Assert.Equal([Hotkeys.Key.Chord, Hotkeys.Key.Record], pressed);
        hotkeys.Dispose();
    }

    [Fact]
    public void EscapeOnlyWhileWantedAndInjectedKeysOnlyWhenAccepted()
    {
        var (hotkeys, pressed) = Listen(false);
        Key(hotkeys, Escape, true);
        hotkeys.EscapeWanted = true;
        Key(hotkeys, Escape, true);
        Key(hotkeys, RightAlt, true, injected: true, e0: true);
        Key(hotkeys, F12, true, injected: true);
        Assert.Equal([Hotkeys.Key.Escape], pressed);

        var (accepting, heard) = Listen(true);
        Key(accepting, RightAlt, true, injected: true, e0: true);
        Key(accepting, F12, true, injected: true);
        Assert.Equal([Hotkeys.Key.Chord], heard);
    }
}
