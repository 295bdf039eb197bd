// Stand-in for a real Xbox 360 pad: a virtual game controller attached through SDL2, which
// MonoGame's GamePad then reads like any plugged-in pad.
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace Snowboarder.Stubs
{
    /// <summary>
    /// A virtual game controller with the buttons and axes of a standard pad, attached to the SDL2
    /// library that MonoGame loaded. Controls are named as in Content/Settings/Input360.xml.
    /// </summary>
    public class VirtualPad
    {
        [StructLayout(LayoutKind.Sequential)]
        struct SDL_VirtualJoystickDesc
        {
            public ushort version, type, naxes, nbuttons, nhats, vendor_id, product_id, padding;
            public uint button_mask, axis_mask;
            public IntPtr name, userdata, Update, SetPlayerIndex, Rumble, RumbleTriggers, SetLED, SendEffect;
        }

        const string SDL = "SDL2";
        [DllImport(SDL)] static extern int SDL_JoystickAttachVirtualEx(ref SDL_VirtualJoystickDesc desc);
        [DllImport(SDL)] static extern IntPtr SDL_JoystickOpen(int device_index);
        [DllImport(SDL)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
        [DllImport(SDL)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
        [DllImport(SDL)] static extern void SDL_JoystickUpdate();
        [DllImport(SDL)] static extern IntPtr SDL_GetError();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int RumbleCallback(IntPtr userdata, ushort low, ushort high);

        static VirtualPad()
        {
            // The same library handle MonoGame opened (its internal Sdl class), so the device lives
            // in the SDL the game reads: bundled on x64, the system's libSDL2-2.0.so.0 on arm64.
            IntPtr sdl = (IntPtr)typeof(Game).Assembly.GetType("Sdl").GetField("NativeLibrary").GetValue(null);
            NativeLibrary.SetDllImportResolver(typeof(VirtualPad).Assembly,
                (name, assembly, path) => name == SDL ? sdl : IntPtr.Zero);
        }

        /// <summary>
        /// SDL's game controller buttons in its own order, which is the order of the virtual
        /// device's buttons. Slot 5 is the guide button, which the game does not read.
        /// </summary>
        public static readonly string[] Buttons = { "A", "B", "X", "Y", "BACK", "", "START", "LS_CLICK",
            "RS_CLICK", "LB", "RB", "D_UP", "D_DOWN", "D_LEFT", "D_RIGHT" };
        /// <summary>SDL's game controller axes in its own order.</summary>
        public static readonly string[] Axes = { "LS_X", "LS_Y", "RS_X", "RS_Y", "LT", "RT" };

        IntPtr _Joystick;
        RumbleCallback _Rumble;

        /// <summary>The motor strengths (0 to 1) the game last set through GamePad.SetVibration.</summary>
        public float RumbleLeft, RumbleRight;

        /// <summary>
        /// Attaches the device. Call it once the Game is constructed (that initialises SDL) and
        /// before its first frame, whose event poll hands the new pad to MonoGame as player one.
        /// </summary>
        public void Attach()
        {
            SDL_VirtualJoystickDesc desc = new SDL_VirtualJoystickDesc();
            desc.version = 1;   // SDL_VIRTUAL_JOYSTICK_DESC_VERSION
            desc.type = 1;      // SDL_JOYSTICK_TYPE_GAMECONTROLLER
            desc.naxes = (ushort)Axes.Length;
            desc.nbuttons = (ushort)Buttons.Length;
            _Rumble = (userdata, low, high) => { RumbleLeft = low / 65535f; RumbleRight = high / 65535f; return 0; };
            desc.Rumble = Marshal.GetFunctionPointerForDelegate(_Rumble);
            int index = SDL_JoystickAttachVirtualEx(ref desc);
            if (index < 0 || (_Joystick = SDL_JoystickOpen(index)) == IntPtr.Zero)
                throw new InvalidOperationException("SDL virtual pad: " + Marshal.PtrToStringUTF8(SDL_GetError()));
        }

        /// <summary>
        /// Sets one control: buttons 0 or 1, sticks -1 to 1 (up and right positive, as
        /// GamePadState reads them), triggers 0 to 1. GamePad.GetState sees it at once.
        /// </summary>
        public void Set(string control, float value)
        {
            int button = Array.IndexOf(Buttons, control);
            int axis = Array.IndexOf(Axes, control);
            if (button >= 0)
                SDL_JoystickSetVirtualButton(_Joystick, button, (byte)(value != 0 ? 1 : 0));
            else if (axis >= 4)
                // A trigger's SDL axis runs from -32768 at rest to 32767 fully pressed.
                SDL_JoystickSetVirtualAxis(_Joystick, axis, (short)Math.Round(-32768 + MathHelper.Clamp(value, 0, 1) * 65535));
            else if (axis >= 0)
            {
                // SDL's stick Y grows downward; MonoGame flips it.
                float v = MathHelper.Clamp(axis % 2 == 1 ? -value : value, -1, 1);
                SDL_JoystickSetVirtualAxis(_Joystick, axis, (short)Math.Round(v < 0 ? v * 32768 : v * 32767));
            }
            else
                throw new ArgumentException("Not a pad control: " + control);
            SDL_JoystickUpdate();
        }
    }
}
