// Stand-in for the Xbox controller, a device these machines do not have. .NET loads it into the
// game's process at start-up (DOTNET_STARTUP_HOOKS names this assembly). Once the game has brought
// up SDL's game-controller subsystem, it attaches one virtual controller to the very SDL library
// that MonoGame loaded, which MonoGame then reports as connected on PlayerIndex.One. While Enter is
// held the pad's Start is held; Backspace holds Back; the B key holds B.
using System;
using System.Runtime.InteropServices;
using System.Threading;

public static unsafe class StartupHook
{
    // SDL's buttons of a game controller, in SDL's order
    public const int ButtonA = 0;
    public const int ButtonB = 1;
    public const int ButtonBack = 4;
    public const int ButtonStart = 6;
    public const int ButtonDPadUp = 11;
    public const int ButtonDPadDown = 12;
    public const int ButtonDPadLeft = 13;
    public const int ButtonDPadRight = 14;

    const int RtldNow = 2;
    const int RtldNoLoad = 4;
    const uint SdlInitGameController = 0x2000;

    static readonly int[] _KeyScancodes = { 40, 42, 5 }; // Return, Backspace, B
    static readonly int[] _KeyButtons = { ButtonStart, ButtonBack, ButtonB };

    static delegate* unmanaged<uint, uint> _WasInit;
    static delegate* unmanaged<int, int, int, int, int> _AttachVirtual;
    static delegate* unmanaged<int, IntPtr> _Open;
    static delegate* unmanaged<IntPtr, int, byte, int> _SetVirtualButton;
    static delegate* unmanaged<int*, byte*> _GetKeyboardState;
    static delegate* unmanaged<IntPtr, void> _Close;
    static delegate* unmanaged<int, int> _DetachVirtual;

    static IntPtr _Joystick;
    static int _DeviceIndex;
    static volatile bool _Unplugged;

    [DllImport("libc.so.6")]
    static extern IntPtr dlopen(string fileName, int flags);

    public static void Initialize()
    {
        Thread thread = new Thread(Run);
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// presses or releases a button of the virtual controller; false while it is not attached
    /// </summary>
    public static bool SetButton(int button, bool pressed)
    {
        IntPtr joystick = _Joystick;
        return joystick != IntPtr.Zero && _SetVirtualButton(joystick, button, (byte)(pressed ? 1 : 0)) == 0;
    }

    /// <summary>
    /// unplugs the controller, or plugs it in again
    /// </summary>
    public static void SetPluggedIn(bool pluggedIn)
    {
        _Unplugged = !pluggedIn;
    }

    static void Run()
    {
        bool[] held = new bool[_KeyScancodes.Length];

        while (true)
        {
            Thread.Sleep(10);

            if (_WasInit == null && !FindSdl())
            {
                continue;
            }

            if (_WasInit(SdlInitGameController) == 0)
            {
                // not up yet, or shut down: a new controller is attached when it is up again
                _Joystick = IntPtr.Zero;
                Array.Clear(held);
                continue;
            }

            if (_Unplugged)
            {
                if (_Joystick != IntPtr.Zero)
                {
                    IntPtr joystick = _Joystick;
                    _Joystick = IntPtr.Zero;
                    _Close(joystick);
                    _DetachVirtual(_DeviceIndex);
                    Array.Clear(held);
                }
                continue;
            }

            if (_Joystick == IntPtr.Zero)
            {
                // Six axes, fifteen buttons and no hats are declared, but nothing here ever moves
                // an axis. So the sticks and triggers always rest, unlike a real controller's.
                _DeviceIndex = _AttachVirtual(1 /* game controller */, 6, 15, 0);
                if (_DeviceIndex < 0)
                {
                    continue;
                }
                _Joystick = _Open(_DeviceIndex);
            }

            byte* keys = _GetKeyboardState(null);
            for (int i = 0; i < _KeyScancodes.Length; i++)
            {
                bool down = keys[_KeyScancodes[i]] != 0;
                if (down != held[i])
                {
                    held[i] = down;
                    SetButton(_KeyButtons[i], down);
                }
            }
        }
    }

    /// <summary>
    /// finds SDL only once the game has loaded it, whichever copy that is (the package's or the system's)
    /// </summary>
    static bool FindSdl()
    {
        IntPtr sdl = dlopen("libSDL2-2.0.so.0", RtldNow | RtldNoLoad);
        if (sdl == IntPtr.Zero)
        {
            return false;
        }

        _AttachVirtual = (delegate* unmanaged<int, int, int, int, int>)NativeLibrary.GetExport(sdl, "SDL_JoystickAttachVirtual");
        _Open = (delegate* unmanaged<int, IntPtr>)NativeLibrary.GetExport(sdl, "SDL_JoystickOpen");
        _SetVirtualButton = (delegate* unmanaged<IntPtr, int, byte, int>)NativeLibrary.GetExport(sdl, "SDL_JoystickSetVirtualButton");
        _GetKeyboardState = (delegate* unmanaged<int*, byte*>)NativeLibrary.GetExport(sdl, "SDL_GetKeyboardState");
        _Close = (delegate* unmanaged<IntPtr, void>)NativeLibrary.GetExport(sdl, "SDL_JoystickClose");
        _DetachVirtual = (delegate* unmanaged<int, int>)NativeLibrary.GetExport(sdl, "SDL_JoystickDetachVirtual");
        _WasInit = (delegate* unmanaged<uint, uint>)NativeLibrary.GetExport(sdl, "SDL_WasInit");
        return true;
    }
}
