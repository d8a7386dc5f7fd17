// Tests share process-wide state (VIRTUAL_MIDI_DIR, the MIDI and script singletons): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
