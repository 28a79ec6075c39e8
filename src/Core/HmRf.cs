using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvvoNia.HomeManager.Core
{
    // ============================================================
    //  RF curtain motors
    // ============================================================
    /// <summary>A curtain motor model: coded models get a code generated here, learned ones copy a remote.</summary>
    public sealed class HmRfModel
    {
        public const string Generic = "Generic";

        public static readonly HmRfModel[] All =
        {
            new HmRfModel(Generic, RfKind.Learned),
            new HmRfModel("Fixed 24-bit", RfKind.FixedCode),
            new HmRfModel("Rolling 32-bit", RfKind.RollingCode),
        };

        private HmRfModel(string name, RfKind kind)
        {
            Name = name;
            Kind = kind;
        }

        public string Name { get; private set; }
        public RfKind Kind { get; private set; }

        /// <summary>The model with this name, ignoring case; null when there is none.</summary>
        public static HmRfModel Find(string name)
        {
            return All.FirstOrDefault(m => string.Equals(m.Name, (name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>One RF curtain of a blind adapter module.</summary>
    public sealed class HmRfBlind
    {
        public int Number { get; set; }
        public string Model { get; set; } = HmRfModel.Generic;
        public int TravelSeconds { get; set; } = HmRelayBlind.DefaultTravel;

        /// <summary>Generated code of a coded model; empty for a learned one.</summary>
        public string Code { get; set; } = string.Empty;

        /// <summary>Codes learned from a remote.</summary>
        public string OpenCode { get; set; } = string.Empty;
        public string CloseCode { get; set; } = string.Empty;
        public string StopCode { get; set; } = string.Empty;

        /// <summary>An unknown model is taken as the generic one.</summary>
        public HmRfModel Info { get { return HmRfModel.Find(Model) ?? HmRfModel.Find(HmRfModel.Generic); } }

        public string Describe(bool pt)
        {
            if (Info.Kind != RfKind.Learned)
                return string.IsNullOrEmpty(Code) ? (pt ? "sem código" : "no code") : (pt ? "código " : "code ") + Code;
            var learned = new List<string>();
            if (!string.IsNullOrEmpty(OpenCode)) learned.Add(pt ? "abrir" : "open");
            if (!string.IsNullOrEmpty(CloseCode)) learned.Add(pt ? "fechar" : "close");
            if (!string.IsNullOrEmpty(StopCode)) learned.Add(pt ? "parar" : "stop");
            if (learned.Count == 0) return pt ? "nenhum código aprendido" : "no code learned";
            return (pt ? "aprendido: " : "learned: ") + string.Join(", ", learned);
        }

        internal Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "number", (double)Number },
                { "model", Model },
                { "travel", (double)TravelSeconds },
                { "code", Code },
                { "open", OpenCode },
                { "close", CloseCode },
                { "stop", StopCode },
            };
        }

        internal static HmRfBlind FromJson(Dictionary<string, object> o)
        {
            return new HmRfBlind
            {
                Number = (int)(JsonExtensions.Num(o, "number") ?? 0),
                Model = JsonExtensions.Str(o, "model") ?? HmRfModel.Generic,
                TravelSeconds = (int)(JsonExtensions.Num(o, "travel") ?? HmRelayBlind.DefaultTravel),
                Code = JsonExtensions.Str(o, "code") ?? string.Empty,
                OpenCode = JsonExtensions.Str(o, "open") ?? string.Empty,
                CloseCode = JsonExtensions.Str(o, "close") ?? string.Empty,
                StopCode = JsonExtensions.Str(o, "stop") ?? string.Empty,
            };
        }
    }

    public static class HmRf
    {
        private const string LearnedPrefix = "RFL:";

        /// <summary>
        /// A new code for the blind, unique across every blind of the system: "F" and six hex
        /// digits for a fixed code, "R" and eight for a rolling code; a learned model has none.
        /// </summary>
        public static void GenerateCode(HmRfBlind blind, IEnumerable<HmRfBlind> allBlinds, Random random)
        {
            var kind = blind.Info.Kind;
            if (kind == RfKind.Learned)
            {
                blind.Code = string.Empty;
                return;
            }
            var used = new HashSet<string>(allBlinds.Where(b => b != blind).Select(b => b.Code), StringComparer.OrdinalIgnoreCase);
            string code;
            do
            {
                var bytes = new byte[kind == RfKind.FixedCode ? 3 : 4];
                random.NextBytes(bytes);
                code = (kind == RfKind.FixedCode ? "F" : "R") + string.Concat(bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
            } while (used.Contains(code) || code == blind.Code);
            blind.Code = code;
        }

        /// <summary>The module command for the action, or null when the blind has no code for it.</summary>
        public static string Build(HmRfBlind blind, RfAction action)
        {
            if (blind.Info.Kind == RfKind.Learned)
            {
                var learned = action == RfAction.Open ? blind.OpenCode : action == RfAction.Close ? blind.CloseCode : action == RfAction.Stop ? blind.StopCode : null;
                return string.IsNullOrEmpty(learned) ? null : "RF," + learned;
            }
            if (string.IsNullOrEmpty(blind.Code)) return null;
            return "RF," + blind.Code + ":" + "OCSP"[(int)action];
        }

        /// <summary>The "RFL:code" line a module sends after learnrf.</summary>
        public static bool TryParseLearned(string line, out string code)
        {
            code = null;
            var text = (line ?? string.Empty).Trim();
            if (!text.StartsWith(LearnedPrefix, StringComparison.OrdinalIgnoreCase) || text.Length == LearnedPrefix.Length) return false;
            code = text.Substring(LearnedPrefix.Length).Trim();
            return code.Length > 0;
        }
    }
}
