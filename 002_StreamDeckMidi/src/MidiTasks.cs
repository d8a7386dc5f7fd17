/*
 * Enums for the dial settings, each with one member or, for Rotate_DisplaySetting, two. The member
 * names are the texts the settings store, such as "Variable", a curve name SendRepeatedCC switches
 * on.
 */
namespace StreamDeck_Midi
{
    /// <summary>
    /// Choices of the mixer dial settings; the settings store their names as text.
    /// </summary>
    internal static class MidiTasks
    {
        public enum Rotate_DisplaySetting { None, F }
        public enum VPot_Spans { Vol }
        public enum Rotate_DisplayRotationType { fader }
        public enum RotateButtonComand_Stepwise { Variable }
        /// <summary>
        /// Several enums hold only "None", the stored text for a setting that is switched off.
        /// </summary>
        public enum RotateWP_ControlDestination { None }
        public enum WP_Rotate_DisplaySetting { None }
        public enum RotateWP_DisplaySetting { None }
        public enum Press_ButtonType { Toggle }
        public enum Press_ControlDestination { None }
        public enum Tap_ButtonType { Toggle }
        public enum Tap_ControlDestination { None }
        public enum Rotate_Avoid_Collision { Move }
        public enum Rotate_ControlDestination { CC }
        public enum ActiveButtonsWhileWaiting { No }
    }
}
