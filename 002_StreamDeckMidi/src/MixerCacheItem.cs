using Newtonsoft.Json.Linq;

namespace StreamDeck_Midi
{
    // Typed helper kclass to create an easily accessible cache for all data in the settings for a Mixer key
    internal class MixerCacheItem
    {
        /// <summary>
        /// Every field below shares this single instance, so a change to it would show in all of
        /// them. Assign a new JObject instead of editing one in place.
        /// </summary>
        static JObject DisabledJson = JObject.Parse("{ enabled: false }");
        /// <summary>
        /// Each part of the key starts out disabled until values from the settings are assigned.
        /// </summary>
        internal JObject Rotate_SelectedFrame = DisabledJson;
        internal JObject Rotate_FaderImage = DisabledJson;
        internal JObject Rotate_KnobImage = DisabledJson;
        internal JObject Rotate_Bar = DisabledJson;
        internal JObject RotateWP_Bar = DisabledJson;
        internal JObject Press_StateIcon = DisabledJson;
        internal JObject Tap_StateIcon = DisabledJson;
        internal JObject Rotate_titleku = DisabledJson;
        internal JObject Rotate_titlekl = DisabledJson;
        internal JObject Rotate_titleu = DisabledJson;
        internal JObject Rotate_titlel = DisabledJson;
        internal JObject Rotate_titlem = DisabledJson;
        internal JObject Rotate_valueu = DisabledJson;
        internal JObject Rotate_valuel = DisabledJson;
        internal JObject Rotate_titlebu = DisabledJson;
        internal JObject Rotate_titlebl = DisabledJson;
        internal JObject Rotate_valuebu = DisabledJson;
        internal JObject Rotate_valuebl = DisabledJson;
        /// <summary>
        /// Uses the same disabled default as the drawing parts, although the name differs.
        /// </summary>
        internal JObject Warning_Hash = DisabledJson;
        internal JObject Rotate_titlell = DisabledJson;
        internal JObject Rotate_titleul = DisabledJson;
        internal JObject Rotate_titlebll = DisabledJson;
        internal JObject Rotate_titlebul = DisabledJson;
    }
}
