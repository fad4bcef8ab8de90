using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Match3.Tests
{
    /// <summary>
    /// runs GameClass as Program.Main does, in MonoGame's own loop on a thread of its own, with the
    /// stand-in controller; tests act on the game between two of its frames
    /// </summary>
    static unsafe class GameHost
    {
        /// <summary>
        /// Filled by any thread. Emptied only by Probe on the game's thread.
        /// </summary>
        static readonly ConcurrentQueue<Action> _Actions = new ConcurrentQueue<Action>();
        static Thread _Thread;
        static delegate* unmanaged<byte*, int> _PushEvent;

        class Probe : GameComponent
        {
            public Probe(Game game) : base(game)
            {
            }

            /// <summary>
            /// Runs every queued action in this frame, including those queued while it drains.
            /// </summary>
            public override void Update(GameTime gameTime)
            {
                while (_Actions.TryDequeue(out Action action))
                {
                    action();
                }
            }
        }

        public static GameManager Manager
        {
            get { return GameClass.Instance.GetGameManager(); }
        }

        public static bool Running
        {
            get { return _Thread != null && _Thread.IsAlive; }
        }

        /// <summary>
        /// starts the game once for the whole run: MonoGame can't start a second game in one process
        /// </summary>
        public static void Start()
        {
            // A second call only checks that the one game still runs.
            if (_Thread != null)
            {
                Assert.True(Running, "the game has ended");
                return;
            }

            // no run touches a player's high scores
            string data = Path.Combine(Path.GetTempPath(), "match3-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(data);
            // Set before the game's thread starts, so the game sees only this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // Here the hook is started by hand, not through DOTNET_STARTUP_HOOKS. Its thread waits
            // until the game has brought up SDL.
            StartupHook.Initialize();

            _Thread = new Thread(() =>
            {
                using (GameClass game = new GameClass())
                {
                    game.Components.Add(new Probe(game));
                    game.Run();
                }
            });
            // A game that never ends can't keep the test process alive.
            _Thread.IsBackground = true;
            _Thread.Start();
        }

        /// <summary>
        /// runs the function on the game's thread, after the game's next update
        /// </summary>
        public static T Do<T>(Func<T> function)
        {
            // On the game's thread, queuing and then waiting would never end, since only this
            // thread empties the queue.
            if (Thread.CurrentThread == _Thread)
            {
                return function();
            }

            TaskCompletionSource<T> result = new TaskCompletionSource<T>();
            _Actions.Enqueue(() =>
            {
                // An exception, such as a failed Assert, goes back to the waiting test and not
                // into the game loop. Task.Result rethrows it inside an AggregateException.
                try
                {
                    result.SetResult(function());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            });
            // Gives up after 60 seconds, or at once once the game's thread has ended.
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!result.Task.Wait(100))
            {
                Assert.True(Running && DateTime.Now < end, "the game ran no frame");
            }
            return result.Task.Result;
        }

        public static void Do(Action action)
        {
            Do(() => { action(); return 0; });
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Do(() => 0);
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked once a frame. One check can take up to Do's 60 seconds,
            // past this deadline.
            while (!Do(condition))
            {
                Assert.True(DateTime.Now < end, "timed out");
            }
        }

        /// <summary>
        /// presses and releases a button of the stand-in controller, held until the game has seen it
        /// </summary>
        public static void Press(int button)
        {
            Hold(button, true);
            Hold(button, false);
        }

        public static void Hold(int button, bool pressed)
        {
            // Indexed by SDL's button number, so buttons[6] is Buttons.Start. The zeros stand at
            // the numbers StartupHook names no button for.
            Buttons[] buttons = { Buttons.A, Buttons.B, 0, 0, Buttons.Back, 0, Buttons.Start, 0, 0, 0, 0, Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };
            // Fails the test while the hook has not yet attached its controller.
            Assert.True(StartupHook.SetButton(button, pressed));
            // Held until MonoGame's state shows it, so a press shorter than a frame is never lost.
            WaitFor(() => GamePad.GetState(PlayerIndex.One).IsButtonDown(buttons[button]) == pressed);
        }

        /// <summary>
        /// presses and releases a key
        /// </summary>
        public static void Key(Keys key, int sdlKeycode)
        {
            KeyEvent(key, sdlKeycode, true);
            KeyEvent(key, sdlKeycode, false);
        }

        /// <summary>
        /// SDL's key event, as the window gets it, held until the game has seen it
        /// </summary>
        public static void KeyEvent(Keys key, int sdlKeycode, bool down)
        {
            if (_PushEvent == null)
            {
                // RTLD_NOLOAD gives a handle only to an SDL already loaded. Run through Do, it
                // comes after the game is up and has loaded it.
                IntPtr sdl = Do(() => dlopen("libSDL2-2.0.so.0", 2 | 4 /* RTLD_NOW | RTLD_NOLOAD: MonoGame's own SDL */));
                _PushEvent = (delegate* unmanaged<byte*, int>)NativeLibrary.GetExport(sdl, "SDL_PushEvent");
            }

            // 56 bytes is the size of SDL2's SDL_Event. Zeroing leaves the timestamp, window,
            // scancode and modifiers at 0.
            byte* sdlEvent = stackalloc byte[56];
            new Span<byte>(sdlEvent, 56).Clear();
            *(int*)sdlEvent = down ? 0x300 : 0x301; // SDL_KEYDOWN, SDL_KEYUP
            *(int*)(sdlEvent + 20) = sdlKeycode;
            _PushEvent(sdlEvent);
            WaitFor(() => Keyboard.GetState().IsKeyDown(key) == down);
        }

        [DllImport("libc.so.6")]
        static extern IntPtr dlopen(string fileName, int flags);

        public static object Get(object target, string name)
        {
            return Field(target, name).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            Field(target, name).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] arguments)
        {
            return target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, arguments);
        }

        /// <summary>
        /// Finds instance fields declared on the target's own type, or public ones it inherits. A
        /// name not found gives a null FieldInfo.
        /// </summary>
        static FieldInfo Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }
    }
}
