/*
 * Holds one WPF Key for each named input action as plain public fields. Each field starts with a
 * default key, so a single instance maps every action to a key, and callers can reassign any of
 * them.
 */
using System.Windows.Input;

namespace RensaTo
{
    public class KeyBindings
    {
        /// <summary>
        /// The six actions from Left to RollRight start as Key.None, WPF's value for no key; every
        /// action from Deploy down has a key by default.
        /// </summary>
        public Key Left             = Key.None;
        public Key Right            = Key.None;
        public Key Forward          = Key.None;
        public Key Back             = Key.None;
        public Key RollLeft         = Key.None;
        public Key RollRight        = Key.None;
        public Key Deploy           = Key.Z;
        public Key Camera           = Key.C;
        public Key Exit             = Key.Escape;
        public Key Fullscreen       = Key.F11;
        public Key ResetOrientation = Key.R;
        public Key ToggleFogLayer   = Key.F;
        public Key ToggleFoG        = Key.H;
        public Key ToggleBuzz       = Key.B;
        public Key ToggleEffects    = Key.E;
        public Key ToggleOSD        = Key.Tab;
        public Key ToggleProps      = Key.P;
        public Key TogglePause      = Key.T;
        public Key CameraZoomIn     = Key.Add;
        public Key CameraZoomOut    = Key.Subtract;
        public Key CameraRotateCW   = Key.J;
        public Key CameraRotateCCW  = Key.L;
        public Key CameraZoomReset  = Key.Multiply;
        /// <summary>
        /// These use numeric keypad keys placed by direction: 8 and 2 for north and south, 7 and 9
        /// for the north diagonals, and 1 and 3 for the south diagonals.
        /// </summary>
        public Key MoveNorth        = Key.NumPad8;
        public Key MoveNorthWest    = Key.NumPad7;
        public Key MoveNorthEast    = Key.NumPad9;
        public Key MoveSouth        = Key.NumPad2;
        public Key MoveSouthWest    = Key.NumPad1;
        public Key MoveSouthEast    = Key.NumPad3;
        public Key NextPlayer       = Key.PageDown;
        public Key PrevPlayer       = Key.PageUp;
        public Key HomePlayer       = Key.Home;
        public Key EndPlayer        = Key.End;
    }
}
