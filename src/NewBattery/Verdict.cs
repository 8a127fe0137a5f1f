using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LanmeLio.Kit;

namespace LanmeLio.NewBattery
{
    /// <summary>
    /// What the seller claims, taken exactly as it is written on a listing or BIOS screen.
    /// Units and forms are normalised here so the comparison below only deals in watt hours.
    ///
    ///   "58Wh" / "58 Wh" / "58WHr"                  -> 58.0 Wh
    ///   "4890 mAh, 11.4V"                           -> 55.7 Wh (mAh x V / 1000)
    ///   "2200mAh" with no V                         -> uses the battery's own voltage, else 11.1 V
    /// </summary>
    sealed class Claim
    {
        public string CapacityText { get; set; }      // the rated figure, keeps its unit
        public string VoltageText { get; set; }       // rated voltage, needed only for mAh ratings
        public string PartNumber { get; set; }
        public string OriginalText { get; set; }      // capacity of the battery that came with the machine

        public bool HasCapacity { get { return Capacity != null; } }

        /// <summary>The rated figure in mAh or Wh, whichever it was given in, or null.</summary>
        public double? Capacity
        {
            get
            {
                double? n = Number(CapacityText);
                // Zero or a negative figure counts as not entered.
                if (n == null || n.Value <= 0) return null;
                string u = Unit;
                // Ah is turned into mAh so that IsMah handles both the same way. For example, 2.2
                // Ah becomes 2200.
                if (u == "ah") return n.Value * 1000.0;
                if (u == "mwh") return n.Value / 1000.0; // mWh to Wh
                return n;
            }
        }

        string Unit
        {
            get
            {
                // Order matters here. "wh" is inside "mwh" and "ah" is inside "mah", so the longer
                // units are tested first. "58WHr" matches "wh".
                var s = (CapacityText ?? "").ToLowerInvariant().Replace(" ", "");
                if (s.Contains("mah")) return "mah";
                if (s.Contains("mwh")) return "mwh";
                if (s.Contains("wh")) return "wh";
                if (s.Contains("ah")) return "ah";
                return null;
            }
        }

        /// <summary>True when the rating is in charge (mAh) rather than energy (Wh).</summary>
        public bool IsMah
        {
            get
            {
                var u = Unit;
                if (u == "mah" || u == "ah") return true;
                if (u == "wh" || u == "mwh") return false;
                // No unit at all: a 4000s is always mAh, a 60s is always Wh.
                double? n = Number(CapacityText);
                // With no unit, a figure of exactly 250 or less is taken as Wh.
                return n != null && n.Value > 250;
            }
        }

        /// <summary>Rated voltage in volts, or null. "11.4 V", "11400mV", "11.4" all work.</summary>
        public double? Volts
        {
            get
            {
                double? v = Number(VoltageText);
                if (v == null) return null;
                // 11400 becomes 11.4.
                if (v.Value > 1000) v = v.Value / 1000.0; // mV given bare
                if (v.Value < 3 || v.Value > 30) return null; // not a cell voltage
                return v;
            }
        }

        /// <summary>The claim in watt hours. mAh without a voltage needs the battery's own voltage, assumed if neither exists.</summary>
        public double? Wh(double? batteryVolts, out string voltSource)
        {
            voltSource = null;
            double? cap = Capacity;
            if (cap == null) return null;
            if (!IsMah) return cap; // already watt hours

            double? v = Volts;
            double volts;
            // The voltage comes from the typed value first, then the battery's own, then 11.1.
            // voltSource records which one was used.
            if (v != null) { volts = v.Value; voltSource = "typed"; }
            else if (batteryVolts != null) { volts = batteryVolts.Value; voltSource = "battery"; }
            else { volts = 11.1; voltSource = "assumed"; }
            // For example, 2200 mAh with the assumed 11.1 V gives 24.4 Wh.
            return cap.Value * volts / 1000.0;
        }

        public double? OriginalWh
        {
            get
            {
                double? n = Number(OriginalText);
                if (n == null || n.Value <= 0) return null;
                // A bare number over 1000 is read as mWh, so 58651 becomes 58.651 Wh. Results
                // outside 5 to 200 Wh are dropped.
                if ((OriginalText ?? "").ToLowerInvariant().Contains("mwh") || n.Value > 1000) n = n.Value / 1000.0;
                return n.Value >= 5 && n.Value <= 200 ? n : null;
            }
        }

        /// <summary>Pull the first number out of free text. Handles "58,651mWh".</summary>
        public static double? Number(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var s = text.Trim();
            // Digits separated by a comma in groups of three are thousands, not decimals.
            s = Regex.Replace(s, @"(\d),(\d{3})(?!\d)", "$1$2");
            s = s.Replace(',', '.');
            // Only the first number counts. "11.4V 4400mAh" yields 11.4.
            Match m = Regex.Match(s, @"\d+(\.\d+)?");
            if (!m.Success) return null;
            // Parsed with the invariant culture, so this never depends on the system's settings.
            double d;
            return double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (double?)d : null;
        }

        public Claim Copy()
        {
            // Every other value is derived from these four texts, so copying them copies the whole
            // claim.
            return new Claim { CapacityText = CapacityText, VoltageText = VoltageText, PartNumber = PartNumber, OriginalText = OriginalText };
        }
    }

    sealed class Check
    {
        public Check(Tone tone, string title, string detail)
        {
            Tone = tone; Title = title; Detail = detail;
            // Penalty is set from the tone only here. Changing Tone afterwards leaves Penalty
            // unchanged.
            Penalty = tone == Tone.Bad ? 25 : tone == Tone.Warn ? 10 : 0;
        }
        public Tone Tone { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string Value { get; set; }
        public string Chip { get; set; }
        public int Penalty { get; set; }
    }

    sealed class Verdict
    {
        public BatteryInfo Battery { get; set; }
        public Claim Claim { get; set; }
        public InstallInfo Install { get; set; }

        public List<Check> Checks { get; private set; }
        public double? ClaimWh { get; set; }
        public string ClaimNote { get; set; }
        public Tone ClaimNoteTone { get; set; }
        public double? DesignWh { get; set; }
        public double? FullWh { get; set; }
        public double? OriginalWh { get; set; }
        public string OriginalLabel { get; set; }
        public int Score { get; set; }

        public Tone Tone { get; set; }
        public string Heading { get; set; }
        public string ShortHeading
        {
            get
            {
                switch (Tone)
                {
                    // A failure with no claimed capacity to compare is headed "Not new" rather
                    // than "Not as described".
                    case Tone.Bad: return ClaimWh == null ? "Not new" : "Not as described";
                    case Tone.Warn: return "Check it";
                    case Tone.Good: return "As described";
                    default: return "So far OK";
                }
            }
        }
        public string Summary { get; set; }

        public Tone DesignTone { get; set; }
        public Tone FullTone { get; set; }

        public bool AnyBad { get { return Checks.Any(c => c.Tone == Tone.Bad); } }
        public bool AnyWarn { get { return Checks.Any(c => c.Tone == Tone.Warn); } }

        public Verdict()
        {
            Checks = new List<Check>();
        }
    }
}
