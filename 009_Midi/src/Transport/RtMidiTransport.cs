/*
 * Connects the program's own MIDI message types to RtMidi.Core devices. Port names are listed and
 * matched after trimming, and opened input and output devices are cached per port in two
 * concurrent dictionaries. Incoming RtMidi callbacks are converted into Midi.Messages objects and
 * raised through the public events, and outgoing messages are converted to RtMidi structs before
 * sending. Opening and closing are serialized by one lock, while the open checks read the
 * dictionaries without it. Send opens its output port on first use, and Dispose closes every
 * cached port.
 */
using Midi.Messages;
using RtMidi.Core;
using RtMidi.Core.Devices;
using NrpnMessage = RtMidi.Core.Messages.NrpnMessage;
using StreamDeckLogger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Midi.Transport
{
    internal sealed class RtMidiTransport : IMidiTransport, IDisposable
    {

        /// <summary>
        /// Each received event is raised from the matching On handler below, with the trimmed
        /// device name as the port, on whatever thread RtMidi.Core delivers the callback.
        /// </summary>
        public event Action<ControlChangeMessage>? ControlChangeReceived;

        public event Action<NRPNMessage>? NrpnReceived;
        public event Action<ProgramChangeMessage>? ProgramChangeReceived;

        public event Action<NoteOnMessage>? NoteOnReceived;

        public event Action<NoteOffMessage>? NoteOffReceived;

        public event Action<SysExMessage>? SysExReceived;

        public event Action<PitchBendMessage>? PitchBendReceived;

        public event Action<ChannelPressureMessage>? ChannelPressureReceived;

        public event Action<PolyphonicKeyPressureMessage>? PolyphonicKeyPressureReceived;

        public event Action<TimeMessage>? TimeReceivedEvent;

        public event Action<MidiClockMessage>? MidiClockReceivedEvent;

        public event Action<MidiTimeCodeQuarterFrameMessage>? MidiTimeCodeQuarterFrameReceivedEvent;

        /// <summary>
        /// Serializes the open and close paths so that two concurrent TryOpenInput calls for one
        /// port cannot both miss the cache and both create, hook and store a device.
        /// </summary>
        private readonly object gate = new();

        /// <summary>
        /// Keys are trimmed port names compared ordinally, so "Synth" and "synth" are separate
        /// entries; only devices opened through this class appear here.
        /// </summary>
        private readonly ConcurrentDictionary<string, IMidiInputDevice> inputs
            = new(StringComparer.Ordinal);

        private readonly ConcurrentDictionary<string, IMidiOutputDevice> outputs
            = new(StringComparer.Ordinal);

        /// <summary>
        /// Always reports healthy; it does not inspect any device.
        /// </summary>
        public bool HealthCheck()
        {
            return true;
        }

        /// <summary>
        /// Names are trimmed and then sorted ordinally, so uppercase sorts before lowercase: "
        /// Synth " and "APC" come back as ["APC", "Synth"]. Duplicate names are kept.
        /// </summary>
        public IReadOnlyList<string> GetInputPorts()
            => MidiDeviceManager.Default.InputDevices
                .Select(d => d.Name.Trim())
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();

        public IReadOnlyList<string> GetOutputPorts()
            => MidiDeviceManager.Default.OutputDevices
                .Select(d => d.Name.Trim())
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// A blank port returns false without a lookup, and a device opened outside this class is
        /// not seen, because only the cache is consulted.
        /// </summary>
        public bool IsInputOpen(string port)
            => !string.IsNullOrWhiteSpace(port)
               && inputs.TryGetValue(port.Trim(), out var dev)
               && dev.IsOpen;

        public bool IsOutputOpen(string port)
            => !string.IsNullOrWhiteSpace(port)
               && outputs.TryGetValue(port.Trim(), out var dev)
               && dev.IsOpen;

        /// <summary>
        /// Returns true at once for a cached open device; otherwise it finds the first device whose
        /// trimmed name equals the trimmed port, hooks it, opens it and caches it. Nothing is
        /// cached on any failure path.
        /// </summary>
        public bool TryOpenInput(string port, bool log = true)
        {
            if (string.IsNullOrWhiteSpace(port)) return false;
            port = port.Trim();

            lock (gate)
            {
                // A cached device that has since closed does not pass this check, so a new device
                // is created and the assignment below replaces the entry.
                if (inputs.TryGetValue(port, out var existing) && existing.IsOpen) return true;

                // If several devices share a trimmed name, the first one enumerated wins.
                var info = MidiDeviceManager.Default.InputDevices
                    .FirstOrDefault(d => string.Equals(d.Name.Trim(), port, StringComparison.Ordinal));
                if (info is null) return false;

                var dev = info.CreateDevice();
                if (dev is null) return false;

                try
                {
                    // The forwarding handlers are attached before Open so the device already has
                    // them when it starts delivering messages.
                    AddHandlers(dev);
                    dev.Open();

                    // If Open returns without opening, the device is unhooked and disposed rather
                    // than cached, and the method reports failure.
                    if (!dev.IsOpen)
                    {
                        try { RemoveHandlers(dev); } catch { }
                        try { dev.Dispose(); } catch { }
                        return false;
                    }

                    // Only a device that reports IsOpen reaches the cache, which is what lets
                    // IsInputOpen rely on the cached entry.
                    inputs[port] = dev;
                    return true;
                }
                catch
                {
                    // Each cleanup step has its own try so that a throw in one does not skip the
                    // rest, and the method reports false rather than rethrowing.
                    try { RemoveHandlers(dev); } catch { }
                    try { if (dev.IsOpen) dev.Close(); } catch { }
                    try { dev.Dispose(); } catch { }
                    return false;
                }
            }
        }

        /// <summary>
        /// Mirrors TryOpenInput for output devices, which have no handlers to attach or detach.
        /// </summary>
        public bool TryOpenOutput(string port, bool log = true)
        {
            
            if (string.IsNullOrWhiteSpace(port)) return false;
            port = port.Trim();

            lock (gate)
            {
                if (outputs.TryGetValue(port, out var existing) && existing.IsOpen) return true;

                var info = MidiDeviceManager.Default.OutputDevices
                    .FirstOrDefault(d => string.Equals(d.Name.Trim(), port, StringComparison.Ordinal));
                if (info is null) return false;

                var dev = info.CreateDevice();
                if (dev is null) return false;

                try
                {
                    dev.Open();
                    if (!dev.IsOpen)
                    {
                        try { dev.Dispose(); } catch { }
                        return false;
                    }

                    outputs[port] = dev;
                    return true;
                }
                catch
                {
                    try { if (dev.IsOpen) dev.Close(); } catch { }
                    try { dev.Dispose(); } catch { }
                    return false;
                }
            }
        }

        /// <summary>
        /// The entry is removed first, so IsInputOpen reports false even if teardown fails.
        /// Handlers are then detached before Close, so no events are raised while the device shuts
        /// down.
        /// </summary>
        public void CloseInput(string port)
        {
            if (string.IsNullOrWhiteSpace(port)) return;
            port = port.Trim();

            lock (gate)
            {
                if (!inputs.TryRemove(port, out var dev)) return;

                // Each step has its own try so Dispose still runs when RemoveHandlers or Close
                // throws. Failures are logged as warnings only when level-2 logging is enabled.
                try { RemoveHandlers(dev); }
                catch (Exception ex)
                {
                    if(MyLogger.ShouldILogLevel2)
                        MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN,
                        $"RtMidiTransport:CloseInput [RemoveHandlers failed for '{port}': {ex.GetType().Name}: {ex.Message}]");
                }

                try { if (dev.IsOpen) dev.Close(); }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN,
                        $"RtMidiTransport:CloseInput [Close failed for '{port}': {ex.GetType().Name}: {ex.Message}]");
                }

                try { dev.Dispose(); }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN,
                        $"RtMidiTransport:CloseInput [Dispose failed for '{port}': {ex.GetType().Name}: {ex.Message}]");
                }
            }
        }

        /// <summary>
        /// Same sequence as CloseInput, but without handler removal, since output devices are never
        /// hooked.
        /// </summary>
        public void CloseOutput(string port)
        {
            if (string.IsNullOrWhiteSpace(port)) return;
            port = port.Trim();

            lock (gate)
            {
                if (!outputs.TryRemove(port, out var dev)) return;

                try { if (dev.IsOpen) dev.Close(); }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN,
                        $"RtMidiTransport:CloseOutput [Close failed for '{port}': {ex.GetType().Name}: {ex.Message}]");
                }

                try { dev.Dispose(); }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN,
                        $"RtMidiTransport:CloseOutput [Dispose failed for '{port}': {ex.GetType().Name}: {ex.Message}]");
                }
            }
        }

        /// <summary>
        /// Opens the port on demand through TryOpenOutput, so callers of Send need not open outputs
        /// first.
        /// </summary>
        private IMidiOutputDevice? GetOpenOutput(string port)
        {
            if (!TryOpenOutput(port)) return null;
            // TryOpenOutput trims its own copy of the argument, so the name must be trimmed again
            // here to match the cache key.
            port = port.Trim();
            return outputs.TryGetValue(port, out var dev) ? dev : null;
        }

        /// <summary>
        /// A null message resolves to an empty port, GetOpenOutput returns null and the method
        /// returns false, so ToRtMidi is never reached with null. Otherwise the result is the
        /// device's own Send result.
        /// </summary>
        public bool Send(ControlChangeMessage message)
        {
            var dev = GetOpenOutput(message?.MidiOut ?? string.Empty);
            if (dev is null) return false;

            RtMidi.Core.Messages.ControlChangeMessage rtMsg = message.ToRtMidi();
            return dev!.Send(ref rtMsg);
        }

        /// <summary>
        /// NrpnMessage here is the RtMidi.Core alias declared in the usings, not the program's
        /// NRPNMessage.
        /// </summary>
        public bool Send(NRPNMessage message)
        {
            var dev = GetOpenOutput(message?.MidiOut ?? string.Empty);
            if (dev is null) return false;

            NrpnMessage rtMsg = message.ToRtMidi();
            return dev!.Send(ref rtMsg);
        }

        public bool Send(ProgramChangeMessage message)
        {
            var dev = GetOpenOutput(message?.MidiOut ?? string.Empty);
            if (dev is null) return false;

            RtMidi.Core.Messages.ProgramChangeMessage rtMsg = message.ToRtMidi();
            return dev!.Send(ref rtMsg);
        }

        public bool Send(NoteOnMessage message)
        {
            var dev = GetOpenOutput(message?.MidiOut ?? string.Empty);
            if (dev is null) return false;

            RtMidi.Core.Messages.NoteOnMessage rtMsg = message.ToRtMidi();
            return dev!.Send(ref rtMsg);
        }

        public bool Send(NoteOffMessage message)
        {
            var dev = GetOpenOutput(message?.MidiOut ?? string.Empty);
            if (dev is null) return false;
            RtMidi.Core.Messages.NoteOffMessage rtMsg = message.ToRtMidi();
            return dev!.Send(ref rtMsg);
        }

        /// <summary>
        /// Follows the same open-convert-send path as the other overloads.
        /// </summary>
        public bool Send(SysExMessage message, bool log = true)
        {
            var dev = GetOpenOutput(message?.MidiOut ?? string.Empty);
            if (dev is null) return false;

            RtMidi.Core.Messages.SysExMessage rtMsg = message.ToRtMidi();
            return dev!.Send(ref rtMsg);
        }

        public bool Send(PitchBendMessage message)
        {
            var dev = GetOpenOutput(message?.MidiOut ?? string.Empty);
            if (dev is null) return false;

            RtMidi.Core.Messages.PitchBendMessage rtMsg = message.ToRtMidi();
            return dev!.Send(ref rtMsg);
        }

        public bool Send(ChannelPressureMessage message)
        {
            var dev = GetOpenOutput(message?.MidiOut ?? string.Empty);
            if (dev is null) return false;
            RtMidi.Core.Messages.ChannelPressureMessage rtMsg = message.ToRtMidi();
            return dev!.Send(ref rtMsg);
        }


        /// <summary>
        /// Removing first means a second call on the same device still leaves one subscription per
        /// event, so each message would not be raised twice.
        /// </summary>
        private void AddHandlers(IMidiInputDevice dev)
        {
            RemoveHandlers(dev);

            dev.ControlChange += OnControlChange;
            dev.NoteOn += OnNoteOn;
            dev.NoteOff += OnNoteOff;
            dev.ProgramChange += OnProgramChange;
            dev.SysEx += OnSysEx;
            dev.ChannelPressure += OnChannelPressure;
            dev.PitchBend += OnPitchBend;
            dev.PolyphonicKeyPressure += OnPolyphonicKeyPressure;
            dev.Nrpn += OnNrpn;
            dev.MidiTimeCodeQuarterFrame += OnMidiTimeCodeQuarterFrame;
            dev.MidiClock += OnMidiClock;
        }

        /// <summary>
        /// Detaches every handler that AddHandlers attaches; both lists must stay in step, or a
        /// closed device could keep forwarding to this transport.
        /// </summary>
        private void RemoveHandlers(IMidiInputDevice dev)
        {
            dev.ControlChange -= OnControlChange;
            dev.NoteOn -= OnNoteOn;
            dev.NoteOff -= OnNoteOff;
            dev.ProgramChange -= OnProgramChange;
            dev.SysEx -= OnSysEx;
            dev.ChannelPressure -= OnChannelPressure;
            dev.PitchBend -= OnPitchBend;
            dev.PolyphonicKeyPressure -= OnPolyphonicKeyPressure;
            dev.Nrpn -= OnNrpn;
            dev.MidiTimeCodeQuarterFrame -= OnMidiTimeCodeQuarterFrame;
            dev.MidiClock -= OnMidiClock;


        }


        /// <summary>
        /// The clock type is cast by its numeric value, so this relies on both enums using the same
        /// underlying numbers.
        /// </summary>
        private void OnMidiClock(IMidiInputDevice sender, in RtMidi.Core.Messages.MidiClockMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.MidiClockMessage dstMsg = new("RtMidiTransport", (Midi.Messages.MidiClockMessage.eClockMessageType)msg.ClockMessageType, port, "");
            MidiClockReceivedEvent?.Invoke(dstMsg);
        }


        /// <summary>
        /// The frame's message type and values are passed through unchanged.
        /// </summary>
        private void OnMidiTimeCodeQuarterFrame(IMidiInputDevice sender, in RtMidi.Core.Messages.MidiTimeCodeQuarterFrameMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.MidiTimeCodeQuarterFrameMessage dstMsg = new Midi.Messages.MidiTimeCodeQuarterFrameMessage(
                "RtMidiTransport", msg.MessageType, msg.Values, port, "");

            MidiTimeCodeQuarterFrameReceivedEvent?.Invoke(dstMsg);
        }


        /// <summary>
        /// The sender name is trimmed so the port in the message matches the keys and names used by
        /// the open and close methods. Convert.ToInt32 turns RtMidi's channel enum into its
        /// underlying number.
        /// </summary>
        private void OnControlChange(IMidiInputDevice sender, in RtMidi.Core.Messages.ControlChangeMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.ControlChangeMessage dstMsg = new Midi.Messages.ControlChangeMessage(
                "RtMidiTransport", Convert.ToInt32(msg.Channel),
                msg.Control, msg.Value, port, "");

            ControlChangeReceived?.Invoke(dstMsg);
        }

        /// <summary>
        /// Receives the parameter and value that RtMidi.Core reports for an NRPN message, and
        /// passes them on unchanged.
        /// </summary>
        private void OnNrpn(IMidiInputDevice sender,in RtMidi.Core.Messages.NrpnMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.NRPNMessage dstMsg = new Midi.Messages.NRPNMessage(
                "RtMidiTransport", Convert.ToInt32(msg.Channel),
                msg.Parameter, msg.Value, port, "");

            NrpnReceived?.Invoke(dstMsg);
        }

        private void OnProgramChange(IMidiInputDevice sender, in RtMidi.Core.Messages.ProgramChangeMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.ProgramChangeMessage dstMsg = new("RtMidiTransport", Convert.ToInt32(msg.Channel), msg.Program, port, "");
            ProgramChangeReceived?.Invoke(dstMsg);
        }

        /// <summary>
        /// Key is converted from its RtMidi enum to its underlying number, in the same way as the
        /// channel.
        /// </summary>
        private void OnNoteOn(IMidiInputDevice sender, in RtMidi.Core.Messages.NoteOnMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.NoteOnMessage dstMsg = new("RtMidiTransport", Convert.ToInt32(msg.Channel), Convert.ToInt32(msg.Key), msg.Velocity, port, "");
            NoteOnReceived?.Invoke(dstMsg);
        }


        private void OnNoteOff(IMidiInputDevice sender, in RtMidi.Core.Messages.NoteOffMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.NoteOffMessage dstMsg = new("RtMidiTransport", Convert.ToInt32(msg.Channel), Convert.ToInt32(msg.Key), msg.Velocity, port, "");
            NoteOffReceived?.Invoke(dstMsg);
        }

        /// <summary>
        /// Unlike the other handlers, the RtMidi message itself is handed to the SysExMessage
        /// constructor, which builds the program's message from it.
        /// </summary>
        private void OnSysEx(IMidiInputDevice sender, in RtMidi.Core.Messages.SysExMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.SysExMessage dstMsg = new(msg, port);
            SysExReceived?.Invoke(dstMsg);
        }

        /// <summary>
        /// The pitch bend value is passed through as RtMidi.Core reports it, without rescaling.
        /// </summary>
        private void OnPitchBend(IMidiInputDevice sender, in RtMidi.Core.Messages.PitchBendMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.PitchBendMessage dstMsg = new("RtMidiTransport", Convert.ToInt32(msg.Channel), msg.Value, port, "");
            PitchBendReceived?.Invoke(dstMsg);
        }
        private void OnChannelPressure(IMidiInputDevice sender, in RtMidi.Core.Messages.ChannelPressureMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.ChannelPressureMessage dstMsg = new("RtMidiTransport", Convert.ToInt32(msg.Channel), msg.Pressure, port, "");
            ChannelPressureReceived?.Invoke(dstMsg);
        }

        /// <summary>
        /// Channel and key are both converted from their enums to their underlying numbers.
        /// </summary>
        private void OnPolyphonicKeyPressure(IMidiInputDevice sender, in RtMidi.Core.Messages.PolyphonicKeyPressureMessage msg)
        {
            var port = sender.Name.Trim();
            Midi.Messages.PolyphonicKeyPressureMessage dstMsg = new(
                "RtMidiTransport",
                Convert.ToInt32(msg.Channel),
                Convert.ToInt32(msg.Key),
                msg.Pressure,
                port,
                "");
            PolyphonicKeyPressureReceived?.Invoke(dstMsg);
        }

        /// <summary>
        /// The keys are copied with ToList first, because CloseInput and CloseOutput remove entries
        /// from the dictionaries being enumerated. Subscribers to the public events are left
        /// attached.
        /// </summary>
        public void Dispose()
        {
            foreach (var port in inputs.Keys.ToList())
                CloseInput(port);

            foreach (var port in outputs.Keys.ToList())
                CloseOutput(port);
        }
    }
}
