using Jint.Native;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    internal sealed class TimeApi
    {
        private readonly ScriptEngine_JavaScript se;

        public TimeApi(ScriptEngine_JavaScript se) => this.se = se;

        /// <summary>
        /// Returns JS null when the engine has no time information, so scripts must check for null
        /// before reading fields.
        /// </summary>
        public JsValue get()
        {
            var info = se.GetTimeInfoObject();
            return info == null ? JsValue.Null : JsValue.FromObject(se.engine, info);
        }

        public string text() => se.GetTimeText();

        public int bpm() => se.GetBpm();
    }
}
