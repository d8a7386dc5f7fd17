using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    // js osc
    internal sealed class OscApi
    {
        private readonly ScriptEngine_JavaScript se;

        /// <summary>
        /// Every call forwards this script's ContextId, so OSC connections are kept per context.
        /// </summary>
        public OscApi(ScriptEngine_JavaScript se) => this.se = se;

        public void Connect(string targetIp,string _targetPort, string _receivePort, string _localSendPort = null) => se.OscConnect(se.ContextId, targetIp, _targetPort, _receivePort, _localSendPort);
        public void DisConnect() => se.OscDisconnect(se.ContextId);
        public void Send(string address, params object[] arguments) => se.OscSend(se.ContextId, address, arguments);
    }
}
