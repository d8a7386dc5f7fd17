function OnInit() { midi.sendCC(1, 40, 1); timer.run('tick', 500); }
function OnTimerElapsed(name) { timer.pause('tick'); midi.sendCC(1, 42, timer.value('tick') > 0 ? 1 : 0); }
function OnControlChangeReceived(ch, cc, v) { if (cc == 30) { midi.sendCC(ch + 1, 31, v); vars.set('g_last', v); console.log('cc30 ' + v); } }
function OnGlobalVariableChanged(name, value) { if (name == 'g_key') midi.sendCC(1, 45, value); }
function OnDeepLinkReceived() { midi.sendCC(1, 43, 1); }
function OnDeviceDidConnect() { midi.sendCC(1, 44, 1); }
function OnDeviceDidDisconnect() { midi.sendCC(1, 44, 0); }
