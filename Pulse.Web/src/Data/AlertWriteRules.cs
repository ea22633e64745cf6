using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>Which resolution states may be written to alerts from SCOM Pulse (settings Alert.OperatorStates and
    /// Alert.AckResolutionState, checked against the states SCOM defines).</summary>
    public static partial class AlertWriteRules
    {
        public const int Closed = 255;
        public const int DefaultAck = 249;

        /// <summary>The states people may set: the configured operator list (every defined state when unset), the
        /// acknowledge state and Closed.</summary>
        public static List<int> OfferedStates()
        {
            var configured = SettingsRepository.GetList("Alert.OperatorStates")
                .Select(s => { int n; return int.TryParse(s, out n) ? n : -1; }).Where(n => n >= 0 && n < Closed).ToList();
            var states = configured.Count > 0 ? configured : Defined().Where(n => n < Closed).ToList();
            states.Add(SettingsRepository.GetInt("Alert.AckResolutionState", DefaultAck));
            states.Add(Closed);
            return states.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>Null when the state may be written; otherwise why not.</summary>
        public static string ValidateState(int state)
        {
            var problem = Defines(state);
            if (problem != null) return problem;
            return OfferedStates().Contains(state) ? null
                : "Resolution state " + state + " is not one of the states people may set here (Settings: resolution states people may set).";
        }

        /// <summary>Null when the configured acknowledge state may be written; otherwise what to fix in Settings.</summary>
        public static string ValidateAckState()
        {
            var state = SettingsRepository.GetInt("Alert.AckResolutionState", DefaultAck);
            if (state == Closed) return "The acknowledge state in Settings is Closed (255); choose an open resolution state.";
            var problem = ValidateState(state);
            return problem == null ? null : "The acknowledge state in Settings cannot be written: " + problem;
        }

        /// <summary>Null when the operator list is usable with the given acknowledge state; otherwise why not.</summary>
        public static string ValidateOperatorStates(List<int> states, int defaultState)
        {
            foreach (var s in states)
            {
                if (s == Closed) return "Closed (255) is always offered and need not be listed.";
                var problem = Defines(s);
                if (problem != null) return problem;
            }
            if (states.Count > 0 && !states.Contains(defaultState))
                return "the acknowledge state " + defaultState + " must be one of them.";
            return null;
        }

        private static string Defines(int state)
        {
            if (state < 0 || state > Closed) return "A resolution state is a number from 0 to 255.";
            var defined = Defined();
            // Before the first catalog sync nothing is known, so only the range is checked.
            if (defined.Count > 0 && !defined.Contains(state)) return "Resolution state " + state + " is not defined in SCOM.";
            return null;
        }

        private static HashSet<int> Defined()
        {
            return new HashSet<int>(CatalogRepository.ResolutionStates().Select(kv => kv.Key));
        }
    }
}
