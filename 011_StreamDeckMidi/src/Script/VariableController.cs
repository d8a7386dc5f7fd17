/*
 * Keeps the plugin's script variables in one shared, lock-guarded list, where each entry is keyed
 * by an owner string and a lowercased name. The name's prefix decides the owner. Local names (l_,
 * local_) belong to the calling owner and event names (e_, event_) to the command ID or the owner.
 * Typed prefixes follow their local or global letter when typed variables are enabled, and any
 * other name goes to the "global" owner. Readers shorten the name with ShortName and resolve the
 * owner with LocalOrGlobal before searching, and some getters create a missing variable with a
 * default. Setters move the old value into PreviousValue and, when given an event chain, notify
 * subscribers through VariableChangedEvent. The delete methods build layout objects for the
 * removed properties and raise the same event with null arguments, while DeleteAllVariables raises
 * VariablesDeletedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using BarRaider.SdTools;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// All members are static, so there is one variable store per process, shared by every caller.
    /// </summary>
    internal class VariableController
    {
        /// <summary>
        /// Every read and change of this list in the class happens inside a lock on VariableLock;
        /// DeleteAllDottedVariables swaps in a new list instead of editing this one in place.
        /// </summary>
        internal static List<VariableV2> Variables = [];

        /// <summary>
        /// The one monitor object guarding Variables; C# lock is reentrant, so code already holding
        /// it on the same thread can take it again.
        /// </summary>
        private static object VariableLock = new object();

        #region Local variable prefixes

        /// <summary>
        /// SetVariable and SetStringVariable pass the caller's unshortened name as both name and
        /// name_Original, and the resolved owner as owner; the delete methods pass nulls and an
        /// empty chain instead.
        /// </summary>
        public delegate void VariableChanged(string owner, string name, object previousValue, object value, List<string> eventChain, string name_Original);
        /// <summary>
        /// A public delegate field rather than an event; AttachScript and DetachScript add and
        /// remove handlers with += and -=.
        /// </summary>
        public static VariableChanged VariableChangedEvent;
        public delegate void VariablesDeleted();
        public static VariablesDeleted VariablesDeletedEvent;

        /// <summary>
        /// Reference marks e_ and event_ names; the six typed members are only returned by
        /// GetVariableType when typed variables are enabled.
        /// </summary>
        internal enum eVariableType
        {
            Local,
            Global,
            Reference,
            LocalInt,
            GlobalInt,
            LocalDecimal,
            GlobalDecimal,
            LocalString,
            GlobalString
        }

        /// <summary>
        /// Long prefixes are rewritten to their short forms by ShortName before storage, so stored
        /// names begin with l_ or e_, never local_ or event_.
        /// </summary>
        public const string LongLocalPrefix = "local_";
        public const string LocalPrefix = "l_";
        public const string ReferencePrefix = "e_";
        public const string LongReferencePrefix = "event_";
        /// <summary>
        /// Owner string under which every global variable is stored and which GetVariables lists
        /// next to the caller's own variables.
        /// </summary>
        public const string GlobalID = "global";

        /// <summary>
        /// These typed prefixes only change owner and type when
        /// GlobalSettings.globalSettings.useTypedVariables is true; otherwise "li_count" is a plain
        /// global stored under owner "global".
        /// </summary>
        public const string LocalStringPrefix = "ls_";
        public const string GlobalStringPrefix = "gs_";
        public const string LocalIntPrefix = "li_";
        public const string GlobalIntPrefix = "gi_";
        public const string LocalFloatPrefix = "lf_";
        public const string GlobalFloatPrefix = "gf_";

        /// <summary>
        /// Each name is l_ followed by a new 32-hex-digit GUID made once per process, so it
        /// resolves to its owner as a local and is typed Local by GetVariableType.
        /// </summary>
        public static string ValueChannel = $"{LocalPrefix}{Guid.NewGuid().ToString("N")}";
        public static string ValueValue = $"{LocalPrefix}{Guid.NewGuid().ToString("N")}";
        public static string ValueControl = $"{LocalPrefix}{Guid.NewGuid().ToString("N")}";

        /// <summary>
        /// Each built-in event name in both its short e_ and long event_ spelling, all lowercase;
        /// IsBuiltIn checks only the prefix and does not consult this list.
        /// </summary>
        public static List<string> KnownBuiltIn = new()
        {
            $"{ReferencePrefix}state",
            $"{LongReferencePrefix}state",

            $"{ReferencePrefix}note",
            $"{LongReferencePrefix}note",
            $"{ReferencePrefix}notevelocity",
            $"{LongReferencePrefix}notevelocity",
            $"{ReferencePrefix}notechannel",
            $"{LongReferencePrefix}notechannel",

            $"{ReferencePrefix}cc",
            $"{LongReferencePrefix}cc",
            $"{ReferencePrefix}ccvalue",
            $"{LongReferencePrefix}ccvalue",
            $"{ReferencePrefix}ccchannel",
            $"{LongReferencePrefix}ccchannel",

            $"{ReferencePrefix}nrpn",
            $"{LongReferencePrefix}nrpn",
            $"{ReferencePrefix}nrpnvalue",
            $"{LongReferencePrefix}nrpnvalue",
            $"{ReferencePrefix}nrpnchannel",
            $"{LongReferencePrefix}nrpnchannel",

            $"{ReferencePrefix}pc",
            $"{LongReferencePrefix}pc",
            $"{ReferencePrefix}pcvalue",
            $"{LongReferencePrefix}pcvalue",
            $"{ReferencePrefix}pcchannel",
            $"{LongReferencePrefix}pcchannel",

            $"{ReferencePrefix}cp",
            $"{LongReferencePrefix}cp",
            $"{ReferencePrefix}cpvalue",
            $"{LongReferencePrefix}cpvalue",
            $"{ReferencePrefix}cpchannel",
            $"{LongReferencePrefix}cpchannel",

            $"{ReferencePrefix}pb",
            $"{LongReferencePrefix}pb",
            $"{ReferencePrefix}pbvalue",
            $"{LongReferencePrefix}pbvalue",
            $"{ReferencePrefix}pbchannel",
            $"{LongReferencePrefix}pbchannel",

            $"{ReferencePrefix}sysex",
            $"{LongReferencePrefix}sysex",
            $"{ReferencePrefix}sysexvalue",
            $"{LongReferencePrefix}sysexvalue",
            $"{ReferencePrefix}sysextext",
            $"{LongReferencePrefix}sysextext",

            $"{ReferencePrefix}row",
            $"{LongReferencePrefix}row",
            $"{ReferencePrefix}column",
            $"{LongReferencePrefix}column",
            $"{ReferencePrefix}id",
            $"{LongReferencePrefix}id",

            $"{ReferencePrefix}fadervalue",
            $"{LongReferencePrefix}fadervalue",

            $"{ReferencePrefix}vpotvalue",
            $"{LongReferencePrefix}vpotvalue",

            $"{ReferencePrefix}tapx",
            $"{LongReferencePrefix}tapx",
            $"{ReferencePrefix}tapy",
            $"{LongReferencePrefix}tapy",
            $"{ReferencePrefix}tics",
            $"{LongReferencePrefix}tics",

            $"{ReferencePrefix}rotatevalue",
            $"{LongReferencePrefix}rotatevalue",

            $"{ReferencePrefix}value",
            $"{LongReferencePrefix}value",
            $"{ReferencePrefix}rotated",
            $"{LongReferencePrefix}rotated",
            $"{ReferencePrefix}selectedindex",
            $"{LongReferencePrefix}selectedindex",
            $"{ReferencePrefix}selectedtext",
            $"{LongReferencePrefix}selectedtext",

            $"{ReferencePrefix}deeplinkpath",
            $"{LongReferencePrefix}deeplinkpath",
            $"{ReferencePrefix}deeplinkquery",
            $"{LongReferencePrefix}deeplinkquery",
            $"{ReferencePrefix}deeplinkfragment",
            $"{LongReferencePrefix}deeplinkfragment",
            $"{ReferencePrefix}deeplinkpart1",
            $"{LongReferencePrefix}deeplinkpart1",
            $"{ReferencePrefix}deeplinkpart2",
            $"{LongReferencePrefix}deeplinkpart2",
            $"{ReferencePrefix}deeplinkpart3",
            $"{LongReferencePrefix}deeplinkpart3",

            $"{ReferencePrefix}oscaddress", $"{LongReferencePrefix}oscaddress", $"{ReferencePrefix}oscargcount", $"{LongReferencePrefix}oscargcount",
            $"{ReferencePrefix}oscarg1", $"{LongReferencePrefix}oscarg1", $"{ReferencePrefix}oscarg1text", $"{LongReferencePrefix}oscarg1text", $"{ReferencePrefix}oscarg1type", $"{LongReferencePrefix}oscarg1type",
            $"{ReferencePrefix}oscarg2", $"{LongReferencePrefix}oscarg2", $"{ReferencePrefix}oscarg2text", $"{LongReferencePrefix}oscarg2text", $"{ReferencePrefix}oscarg2type", $"{LongReferencePrefix}oscarg2type",
            $"{ReferencePrefix}oscarg3", $"{LongReferencePrefix}oscarg3", $"{ReferencePrefix}oscarg3text", $"{LongReferencePrefix}oscarg3text", $"{ReferencePrefix}oscarg3type", $"{LongReferencePrefix}oscarg3type",
            $"{ReferencePrefix}oscarg4", $"{LongReferencePrefix}oscarg4", $"{ReferencePrefix}oscarg4text", $"{LongReferencePrefix}oscarg4text", $"{ReferencePrefix}oscarg4type", $"{LongReferencePrefix}oscarg4type",
            $"{ReferencePrefix}oscarg5", $"{LongReferencePrefix}oscarg5", $"{ReferencePrefix}oscarg5text", $"{LongReferencePrefix}oscarg5text", $"{ReferencePrefix}oscarg5type", $"{LongReferencePrefix}oscarg5type",

            $"{ReferencePrefix}deviceid",
            $"{LongReferencePrefix}deviceid",
            $"{ReferencePrefix}devicename",
            $"{LongReferencePrefix}devicename",
            $"{ReferencePrefix}devicetype",
            $"{LongReferencePrefix}devicetype",
            $"{ReferencePrefix}devicesize",
            $"{LongReferencePrefix}devicesize",

            $"{ReferencePrefix}datetime",
            $"{LongReferencePrefix}datetime",
            $"{ReferencePrefix}date_short",
            $"{LongReferencePrefix}date_short",
            $"{ReferencePrefix}date_long",
            $"{LongReferencePrefix}date_long",
            $"{ReferencePrefix}month",
            $"{LongReferencePrefix}month",
            $"{ReferencePrefix}month_long",
            $"{LongReferencePrefix}month_long",
            $"{ReferencePrefix}month_short",
            $"{LongReferencePrefix}month_short",
            $"{ReferencePrefix}time_short",
            $"{LongReferencePrefix}time_short",
            $"{ReferencePrefix}time_long",
            $"{LongReferencePrefix}time_long",
            $"{ReferencePrefix}dayofweek",
            $"{LongReferencePrefix}dayofweek",
            $"{ReferencePrefix}dayofweek_long",
            $"{LongReferencePrefix}dayofweek_long",
            $"{ReferencePrefix}dayofweek_short",
            $"{LongReferencePrefix}dayofweek_short",
            $"{ReferencePrefix}year",
            $"{LongReferencePrefix}year",
            $"{ReferencePrefix}dayofyear",
            $"{LongReferencePrefix}dayofyear",
            $"{ReferencePrefix}day",
            $"{LongReferencePrefix}day",
            $"{ReferencePrefix}hour",
            $"{LongReferencePrefix}hour",
            $"{ReferencePrefix}minute",
            $"{LongReferencePrefix}minute",
            $"{ReferencePrefix}second",
            $"{LongReferencePrefix}second"
        };

        #endregion

        #region Script accessible methods

        /// <summary>
        /// Adds both handlers; attaching the same handler twice makes it run twice and needs two
        /// detaches, as with any multicast delegate.
        /// </summary>
        public static void AttachScript(VariableChanged vChanged, VariablesDeleted vDeleted)
        {
            VariableChangedEvent += vChanged;
            VariablesDeletedEvent += vDeleted;
        }

        /// <summary>
        /// Removing a handler that was never added leaves the delegate unchanged.
        /// </summary>
        public static void DetachScript(VariableChanged vChanged, VariablesDeleted vDeleted)
        {
            VariableChangedEvent -= vChanged;
            VariablesDeletedEvent -= vDeleted;
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Get the value of a variable. 
        /// If it doesn't exist the variable will be created with a value of 0.
        /// </summary>
        internal static object GetVariable(string owner, string name, string commandID = null)
        {
            // Shortening first is enough for owner resolution because long prefixes become short
            // ones; "Local_Count" with owner "ctx" becomes name "l_count" under "ctx", while
            // "Speed" becomes "speed" under "global".
            string usename = ShortName(name);
            var useOwner = LocalOrGlobal(owner, usename, out _, commandID);

            lock (VariableLock)
            {
                string searchPhrase = usename;
                // The match is exact and case-sensitive; it works because ShortName has already
                // lowercased stored names.
                var variable = Variables.FirstOrDefault(x => x?.Owner == useOwner && x?.Name == searchPhrase);

                if (variable != null) return variable.Value;
            }

            // Creation runs after the lock is released, and SetVariable takes it again. Its own
            // owner resolution yields the same owner: local names keep useOwner, event names fall
            // back to it because no commandID is passed, and other names become global. The new
            // entry holds int 0 with PreviousValue "".
            SetVariable(useOwner, usename, 0);
            return 0;
        }

        /// <summary>
        /// Never creates a variable; null means none exists, and a variable first created by
        /// SetVariable reports "" here until its second set.
        /// </summary>
        internal static object GetPreviousVariableValue(string owner, string name, string commandID = null)
        {
            string usename = ShortName(name);
            var useOwner = LocalOrGlobal(owner, usename, out _, commandID);
            lock (VariableLock)
            {
                string searchPhrase = usename;
                var variable = Variables.FirstOrDefault(x => x?.Owner == useOwner && x?.Name == searchPhrase);

                if (variable != null) return variable.PreviousValue;
            }
            
            return null;
        }

        /// <summary>
        /// Same lookup as GetVariable but returns null instead of creating a variable holding 0.
        /// </summary>
        internal static object GetVariableValueIfExists(string owner, string name, string commandID = null)
        {
            string usename = ShortName(name);
            var useOwner = LocalOrGlobal(owner, usename, out _, commandID);

            lock (VariableLock)
            {
                string searchPhrase = usename;
                var variable = Variables.FirstOrDefault(x => x?.Owner == useOwner && x?.Name == searchPhrase);

                if (variable != null) return variable.Value;
            }

            return null;
        }

        /// <summary>
        /// Collects the dotted sub-variables of one name, such as "title.color" and "title.zorder"
        /// for "title".
        /// </summary>
        internal static List<DisplayController.Dial.LayoutItems.ExtendedVariableItem> GetExtendedVariables(string owner, string name, string commandID = null)
        {
            // "Title" becomes "title.", and the owner is resolved from that form, so prefix rules
            // still apply; the name is not passed through ShortName here.
            var usename = $"{name.ToLower()}.";
            var useOwner = LocalOrGlobal(owner, usename, out _, commandID);

            lock (VariableLock)
            {
                // Each item carries the caller's name, the text after the first dot and the value
                // text; "title.color" holding "red" yields (name, "color", "red").
                var retval = Variables.Where(x => x?.Owner == useOwner && (x?.Name.ToLower().StartsWith(usename) ?? false))
                                      .Select(x => new DisplayController.Dial.LayoutItems.ExtendedVariableItem(name, StringAfterDot(x.Name), x.Value.ToString()))
                                      .ToList();

                // Stored names are lowercase, so the zorder property is renamed back to the
                // mixed-case key zOrder.
                foreach (var item in retval.Where(x => x.PropertyName == "zorder"))
                {
                    item.PropertyName = "zOrder";
                }

                return retval;
            }

        }

        /// <summary>
        /// "title.color" gives "color", "a.b.c" gives "b.c", and "title" or "title." gives ""; null
        /// or empty is returned as is.
        /// </summary>
        private static string StringAfterDot(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;

            int dotIndex = name.IndexOf('.');
            if (dotIndex == -1 || dotIndex == name.Length - 1)
                return string.Empty;

            return name.Substring(dotIndex + 1);
        }

        /// <summary>
        /// Missing variables are created holding string.Empty and "" is returned; an existing
        /// non-string value is turned into text, so int 5 returns "5".
        /// </summary>
        internal static string GetStringVariable(string owner, string name, string commandID = null)
        {
            string usename = ShortName(name);
            var useOwner = LocalOrGlobal(owner, usename, out _, commandID);

            lock (VariableLock)
            {
                string searchPhrase = usename;
                var variable = Variables.FirstOrDefault(x => x?.Owner == useOwner && x?.Name == searchPhrase);
                if (variable != null) return variable.Value.ToString();
            }

            SetVariable(useOwner, usename, string.Empty);
            return string.Empty;
        }

        /// <summary>
        /// Unlike the other getters, the owner and name are matched exactly as given, with no
        /// ShortName or owner resolution. An int is returned as is, "42" parses to 42, and a
        /// decimal is converted. Any other value, including "4.5" or a double, gives 0, and null
        /// means no such variable.
        /// </summary>
        internal static int? GetValueVariableIfExists(string commandID, string name)
        {
            lock (VariableLock)
            {
                var variable = Variables.FirstOrDefault(x => x.Owner == commandID && x.Name == name);

                if (variable != null)
                {
                    var value = variable.Value;
                    if (value is int valueInt)
                        return valueInt;

                    if (variable.Value is string str && int.TryParse(str, out int result))
                        return result;

                    if (value is decimal decimalValue)
                        return decimal.ConvertToInteger<int>(decimalValue);

                    // If all else fails, return zero
                    return 0;
                }

                return null;
            }
        }

        /// <summary>
        /// Removes only this owner's three value variables; other owners keep theirs.
        /// </summary>
        internal static void ClearValueVariables(string owner)
        {
            lock (VariableLock)
            {
                Variables.RemoveAll(x => x.Owner == owner && x.Name == ValueChannel);
                Variables.RemoveAll(x => x.Owner == owner && x.Name == ValueControl);
                Variables.RemoveAll(x => x.Owner == owner && x.Name == ValueValue);
            }
        }

        internal static bool DoesValueVariablesExist(string owner)
        {
            lock (VariableLock)
            {
                return Variables.Any(x => x.Owner == owner && (x.Name == ValueValue || x.Name == ValueControl || x.Name == ValueChannel));
            }
        }

        /// <summary>
        /// Adds only when absent and never updates an existing entry. Value and PreviousValue start
        /// equal, owner and name are used exactly as given, and no event is raised.
        /// </summary>
        internal static void AddValueVariable(string owner, string name, int value)
        {
            lock (VariableLock)
            {
                VariableV2 variable = Variables.FirstOrDefault(x => x?.Owner == owner && x?.Name == name);
                if (variable == null)
                {
                    variable = new VariableV2()
                    {
                        Owner = owner,
                        Name = name,
                        Value = value,
                        PreviousValue = value
                    };
                    Variables.Add(variable);
                }
            }
        }

        /// <summary>
        /// Resolves owner and short name for each entry; no commandID is passed, so e_ names are
        /// looked up under owner.
        /// </summary>
        internal static bool VariableExists(string owner, string name)
        {
            lock (VariableLock)
            {
                return Variables.Any(x => x.Owner == LocalOrGlobal(owner, name, out _) && x.Name == ShortName(name));
            }
        }

        internal static void SetVariable(string owner, string name, object value, List<string> eventChain = null)
        {
            // The owner comes from the raw name, which works because LocalOrGlobal also checks
            // long prefixes; with no commandID here, e_ names are always stored under owner.
            var useOwner = LocalOrGlobal(owner, name, out _);
            var usename = ShortName(name);

            lock (VariableLock)
            {
                var variable = Variables.FirstOrDefault(x => x?.Owner == useOwner && x?.Name == usename);
                // A new VariableV2 starts with Value "", so its first PreviousValue becomes "".
                if (variable == null)
                {
                    variable = new VariableV2()
                    {
                        Owner = useOwner,
                        Name = usename
                    };
                    Variables.Add(variable);
                }
                // PreviousValue is overwritten on every call, even when the value is unchanged, so
                // setting 5 twice leaves PreviousValue 5.
                variable.PreviousValue = variable.Value;
                if (Logger.Instance.ShouldILogExtreme)
                {
                    Logger.Instance.Log(TracingLevel.DEBUG, $"VariableCtrl:SetVariable [{useOwner}:{usename} set to {value ?? 0}]");
                }
                // Null is stored as 0, so Value is never null after a set through this method. A
                // whole JavaScript number (double) is stored as the int a script would store.
                if (value is double d && d % 1 == 0 && Math.Abs(d) <= int.MaxValue) value = (int)d;
                // For example 3.0 becomes int 3, 2.5 stays a double, and 3e10 stays a double
                // because it exceeds int.MaxValue.
                variable.Value = value ?? 0;
                // Subscribers are only told when an event chain is given, and their handlers run
                // while VariableLock is held.
                if (eventChain != null) VariableChangedEvent?.Invoke(useOwner, name, variable.PreviousValue, variable.Value, eventChain, name);
            }
        }

        /// <summary>
        /// Turns int, numeric strings, decimal and float into an int; decimal and float casts drop
        /// the fraction toward zero, so 2.9m gives 2 and -2.9m gives -2.
        /// </summary>
        private static int ConvertToInt(object value)
        {
            // Handle the value based on its type
            if (value is int intValue)
            {
                return intValue; // No conversion needed
            }
            else if (value is string stringValue && int.TryParse(stringValue, out int parsedInt))
            {
                return parsedInt; // Parse the string to an int
            }
            else if (value is decimal decimalValue)
            {
                // A decimal outside the int range makes this cast throw OverflowException.
                return (int)decimalValue; // Explicitly cast to int (loses precision)
            }
            else if (value is float floatValue)
            {
                return (int)floatValue; // Explicitly cast to int (loses precision)
            }
            else
            {
                // Everything else, including double, long, bool, null and unparseable strings,
                // gives 0.
                return 0; // Default return value
            }
        }

        /// <summary>
        /// Turns decimal, float, int and numeric strings into a decimal; a NaN, infinite or
        /// out-of-range float makes the cast below throw OverflowException.
        /// </summary>
        private static decimal ConvertToDecimal(object value)
        {
            // Handle the value based on its type
            if (value is decimal decimalValue)
            {
                return decimalValue; // No conversion needed
            }
            else if (value is float floatValue)
            {
                return (decimal)floatValue; // Explicitly cast to decimal
            }
            else if (value is int intValue)
            {
                return (decimal)intValue; // Explicitly cast to decimal
            }
            else if (value is string stringValue && decimal.TryParse(stringValue, out decimal parsedDecimal))
            {
                return parsedDecimal; // Parse the string to decimal
            }
            else
            {
                // Any other type, null or unparseable text gives 0.
                return 0.0m; // Default return value
            }
        }

        /// <summary>
        /// String-specific setter; value must not be null, because ToString is called on it.
        /// </summary>
        internal static void SetStringVariable(string owner, string name, string value, List<string> eventChain = null)
        {
            var useOwner = LocalOrGlobal(owner, name, out _);
            var usename = ShortName(name);

            lock (VariableLock)
            {
                VariableV2 variable = Variables.FirstOrDefault(x => x?.Owner == useOwner && x?.Name == usename);
                if (variable == null)
                {
                    // A new variable starts with Value and PreviousValue both equal to value, so
                    // it shows no change.
                    variable = new VariableV2()
                    {
                        PreviousValue = value.ToString(),
                        Value = value.ToString(),
                        Owner = useOwner,
                        Name = usename
                    };
                    Variables.Add(variable);
                }
                else
                {
                    // Only a stored string that differs is replaced. A variable holding an int or
                    // decimal keeps it, so existing 5 with value "7" stays 5, and an equal string
                    // leaves both values untouched.
                    if (variable.Value is string varString && varString != value.ToString())
                    {
                        variable.PreviousValue = variable.Value;
                        variable.Value = value;
                    }
                }
                // Fires whenever an event chain is given, even if nothing changed, and reports the
                // value passed in rather than the stored one.
                if (eventChain != null) VariableChangedEvent?.Invoke(useOwner, name, variable.PreviousValue, value, eventChain, name);
            }
        }

        /// <summary>
        /// Stands for the '@' of a variable reference inside an expression, whose identifiers
        /// cannot hold '@'.
        /// </summary>
        public const string VariablePrefix = "var_";

        /// <summary>
        /// The short, lower-cased name under which variables are stored.
        /// </summary>
        internal static string ShortName(string name, bool lowerCase) => lowerCase ? ShortName(name) : name;

        /// <summary>
        /// Make an event variable name short
        /// </summary>
        internal static string ShortName(string name)
        {
            // Null or empty names are returned unchanged.
            if (string.IsNullOrEmpty(name))
                return name;
            // The prefix is matched ignoring case: "Local_Count" becomes "l_count".
            if (name.StartsWith(LongLocalPrefix, StringComparison.InvariantCultureIgnoreCase))
                return LocalPrefix + name.Substring(LongLocalPrefix.Length).ToLowerInvariant();

            // "EVENT_NoteVelocity" becomes "e_notevelocity".
            if (name.StartsWith(LongReferencePrefix, StringComparison.InvariantCultureIgnoreCase))
                return ReferencePrefix + name.Substring(LongReferencePrefix.Length).ToLowerInvariant();

            // All other names are only lowercased, typed ones included: "GI_Total" becomes
            // "gi_total".
            return name.ToLowerInvariant();
        }

        /// <summary>
        /// Get the variable owner
        /// </summary>
        private static string LocalOrGlobal(string owner, string name, out eVariableType variableType, string commandID = null)
        {
            // The type is computed independently of the owner; every caller in this class discards
            // it.
            variableType = GetVariableType(name);

            // Null or blank names skip every check and resolve to "global".
            if (!string.IsNullOrWhiteSpace(name))
            {
                // "ls_", "li_" and "lf_" do not start with "l_" because their second character
                // differs, so typed names fall through to the typed checks.
                if (name.StartsWith(LocalPrefix, StringComparison.InvariantCultureIgnoreCase))
                    return owner;

                if (name.StartsWith(LongLocalPrefix, StringComparison.InvariantCultureIgnoreCase))
                    return owner;

                // Event names belong to the command when commandID is given, else to owner; only
                // the getters pass a commandID.
                if (name.StartsWith(ReferencePrefix, StringComparison.InvariantCultureIgnoreCase))
                    return commandID ?? owner;

                if (name.StartsWith(LongReferencePrefix, StringComparison.InvariantCultureIgnoreCase))
                    return commandID ?? owner;

                // The setting is read on each resolution, so changing it moves names: "li_total"
                // resolves to owner when it is on and to "global" when it is off.
                if (GlobalSettings.globalSettings.useTypedVariables)
                {
                    // li_ - local int
                    if (IsType(LocalIntPrefix, name))
                        return owner;

                    // gi_ - global int
                    if (IsType(GlobalIntPrefix, name))
                        return VariableController.GlobalID;

                    // ls_ - local string
                    if (IsType(LocalStringPrefix, name))
                        return owner;

                    // gs_ - global string
                    if (IsType(GlobalStringPrefix, name))
                        return VariableController.GlobalID; // global variable

                    // lf_ - local float
                    if (IsType(LocalFloatPrefix, name))
                        return owner;

                    // gf_ - global float
                    if (IsType(GlobalFloatPrefix, name))
                        return VariableController.GlobalID; // global variable
                }
            }

            return VariableController.GlobalID; // global variable
        }

        private static bool IsType(string typePrefix, string name)
        {
            // An empty prefix never matches, so it cannot claim every name.
            if (string.IsNullOrEmpty(typePrefix))
                return false;

            return name.StartsWith(typePrefix, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static eVariableType GetVariableType(string name)
        {
            // Blank names are typed Local here.
            if (string.IsNullOrWhiteSpace(name))
            {
                return eVariableType.Local;
            }

            // Checked in order and the first match wins; only the four local and event prefixes
            // apply when typed variables are off.
            var prefixes = new (string prefix, eVariableType type)[]
            {
                (LocalPrefix, eVariableType.Local),
                (LongLocalPrefix, eVariableType.Local),
                (ReferencePrefix, eVariableType.Reference),
                (LongReferencePrefix, eVariableType.Reference)
            };

            if (GlobalSettings.globalSettings.useTypedVariables)
            {
                prefixes = prefixes.Concat(
                [
                    (LocalStringPrefix, eVariableType.LocalString),
                    (GlobalStringPrefix, eVariableType.GlobalString),
                    (LocalIntPrefix, eVariableType.LocalInt),
                    (GlobalIntPrefix, eVariableType.GlobalInt),
                    (LocalFloatPrefix, eVariableType.LocalDecimal),
                    (GlobalFloatPrefix, eVariableType.GlobalDecimal)
                ]).ToArray();
            }

            foreach (var (prefix, type) in prefixes)
            {
                if (!string.IsNullOrEmpty(prefix) && name.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    return type;
                }
            }

            // "Global" here only means the name has no known prefix.
            return eVariableType.Global;
        }

        /// <summary>
        /// Stored event names always start with "e_" because ShortName turns event_ into e_, so
        /// this removes every event variable of the context.
        /// </summary>
        internal static void ClearReferenceVariables(string ContextId)
        {
            lock (VariableLock)
            {
                Variables.RemoveAll(x => x.Owner == ContextId && x.Name.StartsWith(VariableController.ReferencePrefix));
            }
        }

        /// <summary>
        /// Only l_ and local_ count; typed local names such as "li_x" return false.
        /// </summary>
        internal static bool IsLocal(string name)
        {
            return name.StartsWith(LocalPrefix, StringComparison.InvariantCultureIgnoreCase) 
                || name.StartsWith(LongLocalPrefix, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Any e_ or event_ name returns true, whether or not it is in KnownBuiltIn.
        /// </summary>
        internal static bool IsBuiltIn(string name)
        {
            return name.StartsWith(ReferencePrefix, StringComparison.InvariantCultureIgnoreCase)
                || name.StartsWith(LongReferencePrefix, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The overload is picked by the static type of state, and the value is set only when the
        /// variable is absent. No event chain is passed, so no event fires, and an existing value
        /// is left untouched.
        /// </summary>
        internal static void AddReferenceVariable(string ContextId, string name, int state)
        {
            if (!VariableExists(ContextId, name))
            {
                SetVariable(ContextId, name, state);
            }
        }

        internal static void AddReferenceVariable(string ContextId, string name, object state)
        {
            if (!VariableExists(ContextId, name))
            {
                SetVariable(ContextId, name, state);
            }
        }

        /// <summary>
        /// Goes through SetStringVariable, so the new variable starts with Value and PreviousValue
        /// both equal to state.
        /// </summary>
        internal static void AddReferenceVariable(string ContextId, string name, string state)
        {
            if (!VariableExists(ContextId, name))
            {
                SetStringVariable(ContextId, name, state);
            }
        }

        internal static DisplayController.Dial.LayoutItems.LayoutObject DeleteVariable(string contextID, string owner, string name)
        {
            var useOwner = LocalOrGlobal(owner, name, out _);
            // ShortName already lowercases, and the search lowercases stored names too, so the
            // match ignores case.
            var usename = ShortName(name).ToLower();

            lock (VariableLock)
            {
                var variable = Variables.FirstOrDefault(x => x?.Owner == useOwner && x?.Name.ToLower() == usename);
                if (variable != null)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VariableCtrl:DeleteVariable [{contextID} Variable deleted: '{variable.Name}']");
                    Variables.Remove(variable);

                    // Only the first two dot parts are used: "title.color" gives key "title" and
                    // property "color", "title" gives property "value", and "a.b.c" gives property
                    // "b".
                    string[] variableParts = variable.Name.Split('.');
                    string key = variableParts[0];
                    string propertyName = variableParts.Length > 1 ? variableParts[1] : "value";

                    var newLayoutProperty = DisplayController.Dial.LayoutItems.Properties.layoutProperty.GetItemObject(propertyName);
                    // The layout property carries the text of the deleted value.
                    newLayoutProperty.Value = variable.StringValue;

                    var layout = new DisplayController.Dial.LayoutItems.LayoutObject(key)
                    {
                        LayoutProperties = [
                            newLayoutProperty
                        ]
                    };

                    // Null arguments and an empty chain tell subscribers that variables were
                    // removed rather than one being set.
                    VariableChangedEvent?.Invoke(null, null, null, null, [], null);

                    return layout;
                }
                return null;
            }
        }

        internal static DisplayController.Dial.LayoutItems.LayoutObject DeleteAllDottedVariables(string contextID, string owner, string name)
        {
            var useOwner = LocalOrGlobal(owner, name, out _);
            // Surrounding dots are trimmed before one is appended: "Title." and ".Title" both
            // become "title."; the owner is still resolved from the raw name.
            var nameWithDot = $"{name.ToLower().Trim('.')}.";

            lock (VariableLock)
            {
                // This is a lazy query over the list instance current at this point, and it is
                // enumerated again by Count, by the log line and by the loop below.
                var variables = Variables.Where(x => x.Owner == useOwner && x.Name.ToLower().StartsWith(nameWithDot));

                if (variables == null || variables.Count() == 0)
                {
                    return null;
                }
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VariableCtrl:DelAllDottedVars [{contextID} Variables deleted: '{string.Join(',', variables.Select(x => x.Name))}']");
                // Except builds a new list without the matched entries, comparing by reference
                // because VariableV2 does not override Equals. The loop below still finds the
                // removed variables, because the query reads the old list instance.
                Variables = Variables.Except(variables).ToList();

                // The layout key is the name as passed, not lowercased.
                var layout = new DisplayController.Dial.LayoutItems.LayoutObject(name);

                foreach (var variable in variables)
                {
                    // One property per removed variable, named after its first dot: "title.color"
                    // gives "color".
                    var newLayoutProperty = DisplayController.Dial.LayoutItems.Properties.layoutProperty.GetItemObject(StringAfterDot(variable.Name));
                    newLayoutProperty.Value = variable.StringValue;
                    layout.LayoutProperties.Add(newLayoutProperty);
                }

                VariableChangedEvent?.Invoke(null, null, null, null, [], null);

                return layout;
            }
        }

        /// <summary>
        /// For each layout key, removes both its dotted sub-variables and the plain variable, and
        /// merges the results into one layout object per key.
        /// </summary>
        internal static List<DisplayController.Dial.LayoutItems.LayoutObject> DeleteAllVariablesForLayout(string contextId, List<DisplayController.Dial.LayoutItems.LayoutObject> layoutobjects)
        {
            List<DisplayController.Dial.LayoutItems.LayoutObject> retObjects = [];
            foreach (var layoutObject in layoutobjects)
            {
                // contextId is passed as owner, but the owner still comes from the key's prefix:
                // key "title" deletes global variables, while "l_title" deletes those of
                // contextId.
                var newObject = DeleteAllDottedVariables(contextId, contextId, layoutObject.Key);
                if (newObject != null)
                {
                    newObject.ItemType = layoutObject.ItemType;
                    retObjects.Add(newObject);
                }

                var newObject2 = DeleteVariable(contextId, contextId, layoutObject.Key);
                if (newObject2 != null)
                {
                    // When both kinds existed, the dotted result gains a "value" property if
                    // missing; that property is a fresh GetItemObject("value") without the deleted
                    // text, and the plain result is used only to detect that the variable existed.
                    if (newObject != null)
                    {
                        if (!newObject.LayoutProperties.Any(x => x.Key == "value"))
                        {
                            newObject.LayoutProperties.Add(DisplayController.Dial.LayoutItems.Properties.layoutProperty.GetItemObject("value"));
                        }
                    }
                    else
                    {
                        // Only the plain variable existed, so a new object is built with a single
                        // "value" property and the caller's item type.
                        newObject = new DisplayController.Dial.LayoutItems.LayoutObject(layoutObject.Key)
                        {
                            ItemType = layoutObject.ItemType,
                            LayoutProperties = [
                                DisplayController.Dial.LayoutItems.Properties.layoutProperty.GetItemObject("value")]
                        };
                        retObjects.Add(newObject);
                    }
                }

                // This extra notification per layout object runs outside the lock, after the ones
                // raised inside the delete calls.
                VariableChangedEvent?.Invoke(null, null, null, null, [], null);
            }

            return retObjects;
        }

        internal static void DeleteAllVariables()
        {
            lock (VariableLock)
            {
                Variables.Clear();
            }
            // Raised after the lock is released, so handlers that read variables see an empty
            // list.
            VariablesDeletedEvent?.Invoke();
        }

        internal static void GetVariables(string contextId, out List<DisplayMidiItem> variables)
        {
            variables = new List<DisplayMidiItem>();

            lock (VariableLock)
            {
                foreach (var variable in Variables)
                {
                    // Globals are listed together with the context's own variables; variables of
                    // other contexts are left out.
                    if (variable.Owner == contextId || variable.Owner == GlobalID)
                    {
                        string variableValue = string.Empty;
                        string variableType = "?";

                        var type = GetVariableType(variable.Name);
                        // The category comes from the name prefix and the code letter from the
                        // runtime value. For example l_count holding 3 shows "LI", gain holding
                        // 0.5m shows "GF", and a stored double 2.5 or "" shows "GS".
                        switch (type)
                        {
                            case eVariableType.Local:
                                variableType = variable.Value is int ? "LI" : (variable.Value is decimal ? "LF" : "LS");
                                variableValue = Tools.GetString(variable.Value);
                                break;

                            case eVariableType.Global:
                                variableType = variable.Value is int ? "GI" : (variable.Value is decimal ? "GF" : "GS");
                                variableValue = Tools.GetString(variable.Value);
                                break;

                            // Event variables are left out of the list.
                            case eVariableType.Reference:
                                // Do not show state variables
                                continue;

                            // Typed names reach this branch only when typed variables are enabled,
                            // and are shown with type "?".
                            default:
                                // Variables that do not fall into the categories above
                                variableValue = Tools.GetString(variable.Value);
                                variableType = "?";
                                break;
                        }
                        variables.Add(new DisplayMidiItem(variable.Name, variableValue, variableType));
                    }
                }
            }
            // Sorting runs after the lock is released, with the default string comparer.
            variables = variables.OrderBy(x => x.Name).ToList();
        }
        #endregion
    }

    /// <summary>
    /// One stored variable: its owner, lowercased name, current value and the value before the last
    /// set.
    /// </summary>
    public class VariableV2
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Value and PreviousValue default to "", so a variable just created by SetVariable reports
        /// "" as its previous value.
        /// </summary>
        public object Value { get; set; } = string.Empty;

        public string StringValue
        {
            get
            {
                // Null-safe: a null Value gives null, not an exception.
                return Value?.ToString();
            }
        }
        public object PreviousValue { get; set; } = string.Empty;
        public string PreviousStringValue
        {
            get
            {
                return PreviousValue?.ToString();
            }
        }
        public string Owner { get; set; }  = string.Empty;

        public override string ToString()
        {
            // For example "global:gain:0.4:0.5:System.Decimal".
            return $"{Owner}:{Name}:{PreviousStringValue}:{StringValue}:{Value.GetType()}";
        }
    }
}
