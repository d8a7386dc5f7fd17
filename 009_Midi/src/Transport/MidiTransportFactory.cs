/*
 * Picks, builds and caches the single MIDI transport the plugin uses. On Windows it tries Midi2,
 * then WinRT, then the RtMidi-based Legacy transport; on every other OS it uses Legacy.
 * EnsureMidiTransport holds a lock while it returns the cached instance for a repeated request, or
 * disposes the old instance and calls CreateWithFallback. The Midi2 and WinRT transports are
 * loaded by reflection from DLLs next to the plugin into their own load contexts. Those contexts
 * share the contract, logging and WinRT projection assemblies with the host, so the cast to
 * IMidiTransport works. Each candidate is created and probed before it is accepted, and a failure
 * yields null so the next fallback is tried.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using BarRaider.SdTools;
using Midi.Transport;
using StreamDeckLogger;
using RtMidiTransport = Midi.Transport.RtMidiTransport;

namespace Midi.Transport
{
	public static class MidiTransportFactory
	{
		/// <summary>
		/// Public default value. The factory's own defaults differ: Create's parameter defaults to
		/// Midi2, and an Unknown request is turned into Legacy inside CreateWithFallback.
		/// </summary>
		public const eMidiTransport DefaultMidiTransport = eMidiTransport.Legacy;
		/// <summary>
		/// Kind actually obtained by the last EnsureMidiTransport call, which can differ from what
		/// was requested. It is only read for the dispose log message and is not cleared when the
		/// transport is disconnected.
		/// </summary>
		static eMidiTransport UsedTransport = eMidiTransport.Unknown;

		private const string Midi2TransportAssemblyFileName = "Midi2.Transport.dll";
		private const string Midi2TransportTypeName = "Midi2.Transport.Midi2Transport";

		private const string WindowsTransportAssemblyFileName = "WinRT.Transport.dll";
		private const string WindowsTransportDepsFileName = "Midi2.Transport.deps.json";
		private const string WindowsTransportTypeName = "WinRT.Transport.WinRTTransport";

		/// <summary>
		/// Load context for the Midi2 component. It is created on the first attempt with that DLL's
		/// path, so its dependency resolver follows that DLL's deps file. It is reused on every
		/// later attempt for the rest of the process.
		/// </summary>
		private static WindowsMidi2LoadContext? s_Midi2TransportAlc;
		/// <summary>
		/// Separate load context for the WinRT component, created and reused the same way as the
		/// Midi2 one but rooted at WinRT.Transport.dll.
		/// </summary>
		private static WindowsMidi2LoadContext? s_WindowsMidi2Alc;
		
		private static volatile bool s_DefaultResolverHooked;

		/// <summary>
		/// Set when WinRT activation or the probe fails with REGDB_E_CLASSNOTREG. Once it is set,
		/// TryCreateWorkingWinRTTransport returns null immediately for the rest of the process, so
		/// later requests go straight to Legacy.
		/// </summary>
		private static volatile bool s_SkipWindowsTransport_EClassNotReg;

		private static volatile bool s_LoggedWindowsTransportNot64Bit;

		/// <summary>
		/// The HRESULT is above int.MaxValue, so it is reinterpreted as a negative int with
		/// unchecked to match COMException.HResult.
		/// </summary>
		private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

		private static readonly object s_DefaultResolverLock = new object();

		private static volatile bool s_SharedWinRtAssembliesLoaded;
		private static readonly object s_SharedWinRtAssembliesLock = new object();

		/// <summary>
		/// Loads the WinRT projection assemblies into the Default context ahead of time.
		/// WindowsMidi2LoadContext.Load can then find them already loaded and hand back those
		/// instances, so both sides see the same WinRT types. This uses double-checked locking. The
		/// done flag is set even when files were missing or loads threw, so a failed preload is
		/// never retried.
		/// </summary>
		private static void EnsureSharedWinRtAssembliesLoaded(string baseDir)
		{
			// Only matters on Windows (AppX activation context / WinRT types)
			if (OperatingSystem.IsMacOS())
				return;

			if (s_SharedWinRtAssembliesLoaded)
				return;

			lock (s_SharedWinRtAssembliesLock)
			{
				// Checked again inside the lock because another thread may have finished the
				// preload between the first check and taking the lock.
				if (s_SharedWinRtAssembliesLoaded)
					return;

				string[] winrtAssemblies =
				[
					// WinRT projection referenced by Midi2.Transport.dll
					"Microsoft.Windows.SDK.NET",
					// Needed by WinRT marshalling at activation time
					"WinRT.Runtime",
					"Microsoft.Windows.Devices.Midi2.NetProjection",
				];

				foreach (string name in winrtAssemblies)
				{
					try
					{
						// Already loaded in Default ALC? skip.
						if (AssemblyLoadContext.Default.Assemblies.Any(a =>
							string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase)))
						{
							continue;
						}

						string path = Path.Combine(baseDir, name + ".dll");
						if (!File.Exists(path))
							continue;

						// Loaded into Default rather than a component context, so every component
						// context can reuse this one copy.
						AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
					}
					catch
					{
						// Intentionally swallow: we want best-effort preloading.
					}
				}

				s_SharedWinRtAssembliesLoaded = true;
			}
		}
		
		/// <summary>
		/// The live transport. It is replaced by EnsureMidiTransport and nulled by
		/// DisconnectCurrentTransport_NoThrow.
		/// </summary>
		static IMidiTransport? s_CurrentTransport;

		// Guards creation and disposal of the current transport.
		private static readonly object s_TransportLock = new();
		/// <summary>
		/// The kind that was asked for, not the kind obtained, and it serves as the cache key. For
		/// example, if a Midi2 request fell back to Legacy, asking for Midi2 again returns that
		/// same Legacy instance without retrying Midi2.
		/// </summary>
		private static eMidiTransport s_RequestedTransport = eMidiTransport.Unknown;


		public static IMidiTransport Create(eMidiTransport transport = eMidiTransport.Midi2)
			=> EnsureMidiTransport(transport);

		/// <summary>
		/// Maps two flags to a kind. macOS forces Legacy whatever the flags say, legacyMidi wins
		/// over winRTMidi, and neither flag set means Midi2. For example, legacyMidi=true with
		/// winRTMidi=true on Windows gives Legacy.
		/// </summary>
		public static IMidiTransport Create(bool legacyMidi = false, bool winRTMidi = false)
		{
			if(OperatingSystem.IsMacOS()) return Create(eMidiTransport.Legacy);
			else if (legacyMidi) return Create(eMidiTransport.Legacy);
			else if (winRTMidi) return Create(eMidiTransport.WinRT);
			else return Create(eMidiTransport.Midi2);
		}
		
		/// <summary>
		/// Reports the kind of the live instance by inspecting its type, not from the request or
		/// UsedTransport. It returns Unknown when no transport exists, and it reads the field
		/// without taking the transport lock.
		/// </summary>
		public static eMidiTransport CurrentTransport
		{
			get
			{
				return DetectTransport(s_CurrentTransport);
			}
		}
		
		/// <summary>
		/// Thread-safe entry point. A repeated request for the same kind reuses the cached
		/// instance; any other request tears the old one down before building a new one.
		/// </summary>
		public static IMidiTransport EnsureMidiTransport(eMidiTransport useThis)
		{
			lock (s_TransportLock)
			{
				if (s_CurrentTransport != null && s_RequestedTransport == useThis)
					return s_CurrentTransport;

				bool hadPreviousTransport = s_CurrentTransport != null;
				// The old transport is disposed before the new one is created, so two transports
				// never hold MIDI endpoints at the same time.
				DisconnectCurrentTransport_NoThrow();
				
				// The delay is applied only when something was actually disposed, so a first-time
				// creation does not pay for it.
				if (hadPreviousTransport && OperatingSystem.IsWindows())
				{
					// Give Windows MIDI (WinMM/AppX) time to fully release endpoints.
					System.Threading.Thread.Sleep(50);
				}
				
				IMidiTransport created;
				eMidiTransport actual;
				
				created = CreateWithFallback(useThis, out actual);
				
				s_CurrentTransport = created;
				// The request and the actual kind are stored separately; see s_RequestedTransport
				// for why the request is the cache key.
				s_RequestedTransport = useThis;
				UsedTransport = actual;
				
				if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"MidiFactory:EnsureMidiTransport [requested={useThis}, actual={actual}]");
				return s_CurrentTransport;
			}
		}
		
		private static IMidiTransport CreateWithFallback(eMidiTransport requested, out eMidiTransport actual)
		{
			// Off Windows the request is ignored and Legacy is always built.
			if (!OperatingSystem.IsWindows())
			{
				actual = eMidiTransport.Legacy;
				return new RtMidiTransport();
			}
			
			// Unknown is treated as an explicit Legacy request.
			if (requested == eMidiTransport.Unknown)
				requested = eMidiTransport.Legacy;
			
			switch (requested)
			{
				// Each try helper returns null instead of throwing, so a failure simply falls
				// through to the next option. RtMidiTransport is the final option and is built
				// without a probe.
				case eMidiTransport.Midi2:
					// Midi2 - WinRT - Legacy:
					IMidiTransport? midi2 = TryCreateWorkingMidi2Transport();
					if (midi2 != null)
					{
						actual = eMidiTransport.Midi2;
						return midi2;
					}

					IMidiTransport? winrt = TryCreateWorkingWinRTTransport();
					if (winrt != null)
					{
						actual = eMidiTransport.WinRT;
						return winrt;
					}

					actual = eMidiTransport.Legacy;
					return new RtMidiTransport();
			
				case eMidiTransport.WinRT:
					// WinRT - Legacy:
					IMidiTransport? winrtOnly = TryCreateWorkingWinRTTransport();
					if (winrtOnly != null)
					{
						actual = eMidiTransport.WinRT;
						return winrtOnly;
					}

					actual = eMidiTransport.Legacy;
					return new RtMidiTransport();
			
				case eMidiTransport.Legacy:
				default:
					actual = eMidiTransport.Legacy;
					return new RtMidiTransport();
			}
		}
	
		/// <summary>
		/// Clears the field before disposing, so the cached reference is gone even if Dispose
		/// throws. Dispose errors are swallowed and logged only at level 2. It takes no lock
		/// itself; EnsureMidiTransport calls it while holding s_TransportLock. It leaves
		/// s_RequestedTransport alone, so the next EnsureMidiTransport call sees a null transport
		/// and builds a new one.
		/// </summary>
		public static void DisconnectCurrentTransport_NoThrow()
		{
			var old = s_CurrentTransport;
			s_CurrentTransport = null;

			if (old == null)
				return;

			try
			{
				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MidiFactory:DisconnectTransport [disposing {UsedTransport}]");
				old?.Dispose();
			}
			catch (Exception ex)
			{
				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiFactory:DisconnectTransport [dispose failed: {ex.GetType().Name}: {ex.Message}]");
			}
		}
		
		/// <summary>
		/// Identify the actual transport.
		/// This is separate from the factory's *Requested* transport:
		/// e.g. request Midi2, fall back to WinRT or Legacy if necessary.
		/// </summary>
		private static eMidiTransport DetectTransport(IMidiTransport? transport)
		{
			if (transport == null)
				return eMidiTransport.Unknown;

			if (transport is RtMidiTransport)
				return eMidiTransport.Legacy;

			// The Midi2 and WinRT types are loaded by reflection into other contexts, so they are
			// matched by their full name rather than by an is check.
			string typeName = transport.GetType().FullName ?? string.Empty;

			if (string.Equals(typeName, Midi2TransportTypeName, StringComparison.Ordinal))
				return eMidiTransport.Midi2;

			if (string.Equals(typeName, WindowsTransportTypeName, StringComparison.Ordinal))
				return eMidiTransport.WinRT;

			return eMidiTransport.Unknown;
		}
		
		/// <summary>
		/// Loads Midi2.Transport.dll into its own context, creates Midi2Transport, and accepts it
		/// only if HealthCheck does not throw. It returns null on a missing file, a wrong type, or
		/// any load, activation or probe error.
		/// </summary>
		static IMidiTransport? TryCreateWorkingMidi2Transport()
		{
			string dir = AppContext.BaseDirectory;

			// The projections must already be in Default before the component loads, so its
			// context can reuse them.
			EnsureSharedWinRtAssembliesLoaded(dir);

			string translationPath = Path.Combine(dir, Midi2TransportAssemblyFileName);
			if (!File.Exists(translationPath))
			{
				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Not found: '" + translationPath + "'.]");
				return null;
			}

			try
			{
				s_Midi2TransportAlc ??= new WindowsMidi2LoadContext(translationPath);

				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Loading 'Midi2.Transport.dll' via custom ALC]");
				// Midi2.Transport.dll is loaded into its own context, so the component's private
				// dependencies resolve from its deps file rather than from the host.
				Assembly componentAssembly = s_Midi2TransportAlc.LoadFromAssemblyPath(translationPath);

				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Loaded transport assembly: " + componentAssembly.FullName + "]");
				Type componentType = componentAssembly.GetType(Midi2TransportTypeName, throwOnError: true)!;
				if (componentType == null)
				{
					if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, "MidiFactory:Create [Type not found: 'Midi2.Transport.Midi2Transport'.]");
					return null;
				}
				// This passes only when the component's IMidiTransport is the very same type as
				// the host's, which the context guarantees by returning the host's contract
				// assembly.
				if (!typeof(IMidiTransport).IsAssignableFrom(componentType))
				{
					if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, "MidiFactory:Create [Type 'Midi2.Transport.Midi2Transport' does not implement IMidiTransport.]");
					return null;
				}
				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Creating instance: 'Midi2.Transport.Midi2Transport'.]");
				IMidiTransport? instance = null;
				try
				{
					instance = (IMidiTransport)(Activator.CreateInstance(componentType)!);

					// Probe required to see if the WinRT component actually works.
					if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [HealthCheck]");
					// The probe's result is not used; only whether it throws matters.
					var portsProbe = instance.HealthCheck();
					if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [HealthCheck OK]");
				}
				catch (Exception ex)
				{
					if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiFactory:Create [Probe failed (GetInputPorts): {ex}]");
					// instance is still null here if the constructor threw, so Dispose runs only
					// for an object that was created but failed the probe.
					instance?.Dispose();
					return null;
				}

				return instance;
			}
			catch (Exception ex)
			{
				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiFactory:Midi2 [Load/activate failed: {ex.GetType().Name}: {ex}]");
				
				return null;
			}
		}

		/// <summary>
		/// Like the Midi2 path, but it honours the class-not-registered skip flag. It also hooks
		/// the Default resolver, logs whether the process is elevated, and probes with
		/// GetInputPorts instead of HealthCheck.
		/// </summary>
		static IMidiTransport? TryCreateWorkingWinRTTransport()
		{
			if (s_SkipWindowsTransport_EClassNotReg)
				return null;

			string? dir = AppContext.BaseDirectory;
			
			EnsureSharedWinRtAssembliesLoaded(dir);
			
			try
			{
				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(
					TracingLevel.INFO,
					$"MidiFactory:Create [Windows transport preflight. BaseDir='{dir}', Is64BitProcess={Environment.Is64BitProcess}]");

				EnsureDefaultResolverHooked(dir);
				LogElevationStatus();

				string translationPath = Path.Combine(dir, WindowsTransportAssemblyFileName);
				if (!File.Exists(translationPath))
				{
					if(MyLogger.ShouldILogLevel2)StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Not found: '" + translationPath + "'.]");
					return null;
				}

				s_WindowsMidi2Alc ??= new WindowsMidi2LoadContext(translationPath);

				if(MyLogger.ShouldILogLevel2)StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Loading 'WinRT.Transport.dll' via custom ALC.]");
				Assembly componentAssembly = s_WindowsMidi2Alc.LoadFromAssemblyPath(translationPath);

				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Loaded transport assembly: " + componentAssembly.FullName + "]");
				// throwOnError false makes a missing type come back as null, which is logged and
				// returns null.
				Type? componentType = componentAssembly.GetType(WindowsTransportTypeName, throwOnError: false);
				if (componentType == null)
				{
					if(MyLogger.ShouldILogLevel2)StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, "MidiFactory:Create [Type not found: 'WinRT.Transport.WinRTTransport'.]");
					return null;
				}

				if (!typeof(IMidiTransport).IsAssignableFrom(componentType))
				{
					if(MyLogger.ShouldILogLevel2)StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, "MidiFactory:Create [Type 'WinRT.Transport.WinRTTransport' does not implement IMidiTransport.]");
					return null;
				}

				if(MyLogger.ShouldILogLevel2)StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Creating instance: 'WinRT.Transport.WinRTTransport'.]");
				IMidiTransport? instance = null;
				try
				{
					instance = (IMidiTransport)(Activator.CreateInstance(componentType)!);
				}
				catch (TargetInvocationException ex)
				{
					// Reflection wraps constructor exceptions in TargetInvocationException, so the
					// inner COMException is inspected. Other exception types from CreateInstance
					// fall through to the outer catch, which does not set the skip flag.
					if (ex.InnerException is COMException com && com.HResult == REGDB_E_CLASSNOTREG)
					{
						s_SkipWindowsTransport_EClassNotReg = true;

						if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN,
							$"MidiFactory:Create [E_CLASSNOTREG from WinRT activation. Disabling Windows transport for this session. Is64BitProcess={Environment.Is64BitProcess}]");
					}

					if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiFactory:Create [Ctor failed: {ex}]");
					instance?.Dispose();
					return null;
				}

				try
				{
					if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Probe: GetInputPorts()]");
					// This is a direct call, so a COM failure arrives unwrapped and is checked
					// as-is below.
					instance.GetInputPorts();
					
					if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Create [Probe OK]");
				}
				catch (Exception ex)
				{
					if (ex is COMException com && com.HResult == REGDB_E_CLASSNOTREG)
						s_SkipWindowsTransport_EClassNotReg = true;

					if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiFactory:Create [Probe failed (GetInputPorts): {ex}]");
					instance?.Dispose();
					return null;
				}

				return instance;
			}
			catch (Exception ex)
			{
				if (MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiFactory:Create [Failed loading {WindowsTransportAssemblyFileName}: {ex}]");
				return null;
			}
		}

		/// <summary>
		/// Adds a Default Resolving handler that runs only after normal probing fails. It serves
		/// just Microsoft.Windows.SDK.NET and WinRT.Runtime, loading them from the baseDir captured
		/// on the first call. The handler is hooked at most once per process under double-checked
		/// locking; later calls with a different baseDir have no effect.
		/// </summary>
		static void EnsureDefaultResolverHooked(string baseDir)
		{
			if (s_DefaultResolverHooked)
				return;

			lock (s_DefaultResolverLock)
			{
				if (s_DefaultResolverHooked)
					return;

				AssemblyLoadContext.Default.Resolving += (_, assemblyName) =>
				{
					var name = assemblyName?.Name;
					if (string.IsNullOrWhiteSpace(name))
						return null;

					// Be strict: only handle the WinRT projection assemblies
					if (!string.Equals(name, "Microsoft.Windows.SDK.NET", StringComparison.OrdinalIgnoreCase) &&
						!string.Equals(name, "WinRT.Runtime", StringComparison.OrdinalIgnoreCase))
					{
						return null;
					}

					string path = Path.Combine(baseDir, name + ".dll");
					if (!File.Exists(path))
					{
						if(MyLogger.ShouldILogLevel2)StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiFactory:Resolver [Missing '{name}.dll' in BaseDir]");
						return null;
					}

					if(MyLogger.ShouldILogLevel2)StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MidiFactory:Resolver [Resolved '{assemblyName}' -> '{path}']");
					return AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
				};

				s_DefaultResolverHooked = true;
				if(MyLogger.ShouldILogLevel2)StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Resolver [Default ALC resolver hooked]");
			}
		}
		
		/// <summary>
		/// Logs whether the process runs as Administrator. It does this only on Windows with
		/// level-2 logging enabled, and any failure ends in a log line, never an exception.
		/// </summary>
		static void LogElevationStatus()
		{
			if (!MyLogger.ShouldILogLevel2)
				return;

			if (!OperatingSystem.IsWindows())
				return;

			try
			{
				// Avoid compile-time dependency; do it via reflection so it doesn't matter whether the assembly is referenced.
				// Use Type.GetType probing instead of LoadFromAssemblyName, since the ALC can throw FileNotFoundException.
				var identityType = Type.GetType("System.Security.Principal.WindowsIdentity, System.Security.Principal.Windows", throwOnError: false);
				var principalType = Type.GetType("System.Security.Principal.WindowsPrincipal, System.Security.Principal.Windows", throwOnError: false);
				var roleType = Type.GetType("System.Security.Principal.WindowsBuiltInRole, System.Security.Principal.Windows", throwOnError: false);

				// If the Windows principal assembly cannot be resolved, Type.GetType returns null
				// and the check is skipped.
				if (identityType == null || principalType == null || roleType == null)
				{
					if(MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Process [Elevation check unavailable]");
					return;
				}

				var getCurrent = identityType.GetMethod("GetCurrent", BindingFlags.Public | BindingFlags.Static, binder: null, types: Type.EmptyTypes, modifiers: null);
				var ctor = principalType.GetConstructor(new[] { identityType });
				var isInRole = principalType.GetMethod("IsInRole", BindingFlags.Public | BindingFlags.Instance, binder: null, types: new[] { roleType }, modifiers: null);

				if (getCurrent == null || ctor == null || isInRole == null)
				{
					if(MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Process [Elevation check unavailable (missing members)]");
					return;
				}

				object? identity = getCurrent.Invoke(null, null);
				object? principal = ctor.Invoke(new[] { identity! });

				// Converts the role name to the WindowsBuiltInRole value through the type obtained
				// by reflection, since the enum is not referenced directly.
				object? administrator = Enum.Parse(roleType, "Administrator", ignoreCase: true);
				bool isAdmin = (bool)isInRole.Invoke(principal, new object[] { administrator! })!;

				if(MyLogger.ShouldILogLevel2)
				{
					if(isAdmin)StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "MidiFactory:Process [Process appears elevated (Administrator). This can break WinRT/AppX activation -> E_CLASSNOTREG]");
					else       StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MidiFactory:Process [Process not elevated]");
				}
			}
			catch (Exception ex)
			{
				if(MyLogger.ShouldILogLevel2)StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiFactory:Process [Elevation check failed: {ex.GetType().Name}: {ex.Message}]");
			}
		}

		/// <summary>
		/// Non-collectible load context for one transport component. It returns the host's own
		/// contract, logger and tracing assemblies, reuses the WinRT projections already loaded in
		/// the host, and loads everything else from the component's own dependency graph into
		/// itself.
		/// </summary>
		private sealed class WindowsMidi2LoadContext(string componentAssemblyPath) : AssemblyLoadContext(isCollectible: false)
		{
			private readonly AssemblyDependencyResolver resolver = new(componentAssemblyPath);

			/// <summary>
			/// Called only when this context is asked for an assembly it has not loaded yet.
			/// Returning null lets the runtime fall back to the Default context.
			/// </summary>
			protected override Assembly? Load(AssemblyName assemblyName)
			{
				// Share the transport contract assembly
				Assembly contractAssembly = typeof(IMidiTransport).Assembly;
				var contractName = contractAssembly.GetName().Name;

				if (string.Equals(assemblyName.Name, contractName,
					StringComparison.OrdinalIgnoreCase))
				{
					// Handing back the host's assembly keeps IMidiTransport a single type on both
					// sides of the context boundary.
					return contractAssembly;
				}

				// Share Stream Deck tooling (logger, TracingLevel, etc.)
				Assembly loggerAssembly = typeof(MyLogger).Assembly;
				var loggerName = loggerAssembly.GetName().Name;

				if (string.Equals(assemblyName.Name, loggerName, StringComparison.OrdinalIgnoreCase))
				{
					return loggerAssembly;
				}

				Assembly tracingAssembly = typeof(TracingLevel).Assembly;
				var tracingName = tracingAssembly.GetName().Name;

				if (string.Equals(assemblyName.Name, tracingName, StringComparison.OrdinalIgnoreCase))
				{
					return tracingAssembly;
				}

				// Share WinRT projections with whatever is already loaded in the Default ALC
				if (string.Equals(assemblyName.Name, "Microsoft.Windows.SDK.NET", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(assemblyName.Name, "WinRT.Runtime", StringComparison.OrdinalIgnoreCase)
					|| string.Equals(assemblyName.Name, "Microsoft.Windows.Devices.Midi2.NetProjection", StringComparison.OrdinalIgnoreCase))
				{
					// Uses whatever context holds the contract assembly, which is normally
					// Default, and falls back to Default if it has none.
					AssemblyLoadContext contract =
						AssemblyLoadContext.GetLoadContext(typeof(IMidiTransport).Assembly)
						?? AssemblyLoadContext.Default;

					var already = contract.Assemblies.FirstOrDefault(a =>
						string.Equals(a.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase));

					if (already != null)
						return already;

					// Last-ditch: try loading from BaseDir next to the plugin (if present there)
					string baseCandidate = Path.Combine(AppContext.BaseDirectory, assemblyName.Name + ".dll");
					// A projection not yet loaded is loaded into the shared context, not into this
					// one, so later components get the same copy.
					if (File.Exists(baseCandidate))
						return contract.LoadFromAssemblyPath(baseCandidate);
				}

				// Everything else resolves from the component's own folder.
				string? path = resolver.ResolveAssemblyToPath(assemblyName);
				if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
				{
					// IMPORTANT: load dependencies INTO THIS ALC (not Default)
					return LoadFromAssemblyPath(path);
				}

				return null;
			}

			protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
			{
				// Native libraries are looked up through the component's deps file first.
				string? path = resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
				if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
				{
					return LoadUnmanagedDllFromPath(path);
				}

				return IntPtr.Zero; // let the OS try to resolve it the usual way
			}
		}

	}
}
