using Newtonsoft.Json;
using OSC;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Parsed condition for one event value. lowValue and highValue are object so that they can
    /// hold either an int or a decimal; the typed getters convert between them and give 0 for
    /// anything else.
    /// </summary>
    public class Event_characteristics      // all the settings in this class is the settings specific for the event. 
                                            // Example: code for key parameter only handles the key event system.
    {
        /// <summary>
        /// Validity depends only on the lowercase message; the separate Message property below is
        /// not checked.
        /// </summary>
        public bool isValid => string.IsNullOrEmpty(this.message);
        public object lowValue { get; set; }
        public int lowValueInt
        {
            // Converting decimal to int drops the fraction, so 2.9 reads as 2.
            get { return lowValue is int ? (int)lowValue : (lowValue is decimal ? (int)((decimal)lowValue) : 0); }
            set { lowValue = value; }
        }
        public decimal lowValueDecimal
        {
            get { return lowValue is decimal ? (decimal)lowValue : (decimal)(lowValue is int ? (int)lowValue : 0); }
            set { lowValue = value; }
        }
        public string message { get; set; }       // error message (not usedby all nessage writes directly to message container)
        public bool hasWildcard { get; set; }    // *
        public bool isMatchAll { get; set; }    // fire always
        public bool isNegated { get; set; }
        public bool isTransitionUp { get; set; }//fire on instantaneous up transition ('>40')
        public bool isTransitionDown { get; set; }//fire on instantaneous down transition ('<40')
        public bool isVariableReference { get; set; } // variable i.e. @key
        public bool isExplicitString { get; set; } // string i.e. "REF Volume"

        public string EventString { get; set; }
        public string OriginalString { get; set; }
        public object highValue { get; set; }
        public int highValueInt
        {
            get { return highValue is int ? (int)highValue : (highValue is decimal ? (int)((decimal)highValue) : 0); }
            set { highValue = value; }
        }
        public decimal highValueDecimal
        {
            get { return highValue is decimal ? (decimal)highValue : (decimal)(highValue is int ? (int)highValue : 0); }
            set { highValue = value; }
        }

        public string Message { get; set; }
        public bool isRegex { get; set; }

        public override string ToString()
        {
            return $"EventString={EventString}, lowValue={lowValue}, highValue={highValue}, message={message}, hasWildcard={hasWildcard}, isMatchAll={isMatchAll}, isNegated={isNegated}, isTransitionUp={isTransitionUp}, isTransitionDown={isTransitionDown}";
        }

        /// <summary>
        /// Shallow copy, so any reference-typed low or high value is shared with the original.
        /// </summary>
        public Event_characteristics Clone()
        {
            return (Event_characteristics)this.MemberwiseClone();
        }
    }
}
