/*
 * Polls gamepads and the keyboard once per frame and turns them into a bit-flag Input value. Until
 * a pad is chosen, it scans all four pad slots, counts the connected ones and selects the pad
 * whose Start is pressed, along with that slot's gamertag. Once a pad is chosen it only watches
 * that pad for disconnection. Update keeps the previous frame's flags so that callers can compare
 * IsSet with WasSet. Keyboard keys count only while a pad is selected.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace Match3
{
    /// <summary>
    /// This class is a singleton. Call it using InputManager.Instance.XXX
    /// </summary>
    class InputManager
    {
        private static InputManager _Instance;
        /// <summary>
        /// Starts with no pad selected (-1) and marked as disconnected.
        /// </summary>
        private InputManager() 
        {
            _CurrentlySelectedController        = -1;
            _bControllerDisconnected            = true;
        }

        /// <summary>
        /// Flags for this frame and the previous one, both rebuilt by Update.
        /// </summary>
        private Input _CurrentInput;
        private Input _OldInput;

        /// <summary>
        /// Recounted only while no pad is selected, so after a selection it keeps the last count.
        /// </summary>
        private int _NumberOfConnectedControllers;
        private int _CurrentlySelectedController;
        private string _sCurrentGamerTag = "anonymous";
        private bool _bControllerDisconnected;

        #region input enums

        /// <summary>
        /// Each value is a distinct power of two, so several inputs combine with | in one value.
        /// NoInput is 0.
        /// </summary>
        public enum Input { NoInput = 0, Up = 1, Down = 2, Right = 4, Left = 8, Select = 16, Start = 32, Back = 64, B = 128, Escape = 8192 };

        public enum InputDevice { Keyboard = 0, Mouse, Controller };

        #endregion
        #region properties

        /// <summary>
        /// Created on first access and shared from then on.
        /// </summary>
        public static InputManager Instance
        {
            get
            {
                // If we don't have an instance yet, then create one
                if (_Instance == null)
                    _Instance = new InputManager();


                return _Instance;
            }
        }

        public Input CurrentInput
        {
            get { return _CurrentInput; }
        }

        public Input OldInput
        {
            get { return _OldInput; }
        }

        #endregion
        #region stuff

        public int NumberOfConnectedControllers
        {
            get { return _NumberOfConnectedControllers; }
        }
        public int SelectedController
        {
            get { return _CurrentlySelectedController; }
        }

        public bool ControllerDisconnected
        {
            get { return _bControllerDisconnected; }
        }

        /// <summary>
        /// Selection and the disconnect check run in the same call, so a pad chosen by Start is
        /// checked for connection at once.
        /// </summary>
        void CheckControllerState()
        {
            if (_CurrentlySelectedController == -1)
            {
                PlayerIndex index = PlayerIndex.One;

                //only one controller is supported at the time

                _NumberOfConnectedControllers = 0;

                // All four slots are visited even after a pad is selected. If two pads press Start
                // in the same frame, the higher index wins.
                for (int i = 0; i < 4; i++)
                {
                    GamePadState state = GamePad.GetState(index);

                    if (state.IsConnected)
                    {
                        if (state.Buttons.Start == ButtonState.Pressed)
                        {
                            _CurrentlySelectedController = i;
                            _bControllerDisconnected = false;
                            // The gamertag is looked up by position in SignedInGamers, using the
                            // pad index. It stays "anonymous" when that position is missing or
                            // null.
                            SignedInGamerCollection gamers = Gamer.SignedInGamers;

                            // return to anonymous if either gamer is null or if there are none for this controller
                            _sCurrentGamerTag = "anonymous";

                            if (gamers.Count > _CurrentlySelectedController)
                                if (gamers[_CurrentlySelectedController] != null)
                                    _sCurrentGamerTag = gamers[_CurrentlySelectedController].Gamertag;
                        }

                        // Counts every connected pad, whether or not Start is pressed.
                        _NumberOfConnectedControllers++;
                    }

                    index++;
                }
            }

            // if we got a selected controller we need to check if it is still there or not

            if (_CurrentlySelectedController != -1)
            {
                // If the chosen pad is unplugged, selection returns to -1, so GameManager goes
                // back to the controller screen on its next check.
                GamePadState state = GamePad.GetState((PlayerIndex)_CurrentlySelectedController);

                if (!state.IsConnected)
                {
                    _bControllerDisconnected = true;
                    _CurrentlySelectedController = -1;
                }
            }
        }



        public string GamerTag
        {
            get { return _sCurrentGamerTag; }
        }
        #endregion
        #region update
        /// <summary>
        /// CheckControllerState runs first, so a pad lost this frame yields NoInput right away.
        /// </summary>
        public void Update()
        {
            CheckControllerState();

            // Saves last frame's flags before clearing, so that WasSet reports the previous frame.
            _OldInput = _CurrentInput;
            _CurrentInput = ( Input.NoInput );

            KeyboardState kstate = Keyboard.GetState();

            // With no pad selected, no input is recorded, not even from the keyboard.
            if (_CurrentlySelectedController != -1)
            {
                GamePadState state = GamePad.GetState((PlayerIndex)_CurrentlySelectedController);

                // A stick axis must pass 0.5 either way to count. Y = 0.6 gives Up, 0.4 gives
                // nothing, and a diagonal can set two directions at once.
                float deadZone = 0.5f;
                
                // UP -> Keyboard up or gamepad up
                if( kstate.IsKeyDown(Keys.Up) == true || (state.ThumbSticks.Left.Y > deadZone) || state.DPad.Up == ButtonState.Pressed)
                    _CurrentInput = _CurrentInput | Input.Up;

                // DOWN
                if (kstate.IsKeyDown(Keys.Down) == true || (state.ThumbSticks.Left.Y < -deadZone) || state.DPad.Down == ButtonState.Pressed)
                    _CurrentInput = _CurrentInput | Input.Down;

                // LEFT
                if (kstate.IsKeyDown(Keys.Left) == true || (state.ThumbSticks.Left.X < -deadZone) || state.DPad.Left == ButtonState.Pressed)
                    _CurrentInput = _CurrentInput | Input.Left;

                // RIGHT
                if (kstate.IsKeyDown(Keys.Right) == true || (state.ThumbSticks.Left.X > deadZone) || state.DPad.Right == ButtonState.Pressed)
                    _CurrentInput = _CurrentInput | Input.Right;

                // select value
                if (kstate.IsKeyDown(Keys.Space) == true || state.Buttons.A == ButtonState.Pressed)
                    _CurrentInput = _CurrentInput | Input.Select;

                // B value
                if (state.Buttons.B == ButtonState.Pressed)
                    _CurrentInput = _CurrentInput | Input.B;

                // back value
                if (state.Buttons.Back == ButtonState.Pressed)
                    _CurrentInput = _CurrentInput | Input.Back;

                // start value
                if (state.Buttons.Start == ButtonState.Pressed)
                    _CurrentInput = _CurrentInput | Input.Start;
                
                // exit 

                if (kstate.IsKeyDown(Keys.Escape))
                    _CurrentInput = _CurrentInput | Input.Escape;


            }
        }

        #endregion

        #region utils
        /// <summary>
        /// True only when every bit of the argument is set now. For NoInput (0) it is always true.
        /// </summary>
        public bool IsSet(Input input)
        {
            return input == (_CurrentInput & input);
        }

        /// <summary>
        /// Same test against last frame's flags; together with IsSet it tells a new press from a
        /// held one.
        /// </summary>
        public bool WasSet(Input input)
        {
            return input == (_OldInput & input);
        }

        #endregion
    }
}
