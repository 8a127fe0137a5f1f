/*
 * Judges a battery against a seller's claim. Evaluate converts the battery's mWh and mV readings
 * to Wh and V and reads the claim in Wh. It then runs its checks in a fixed order: claimed
 * capacity, wear, cycles, voltage, the original battery, chemistry, maker, part name, manufacture
 * date and install history. Each check appends Check objects to the Verdict. Some later checks
 * depend on tones or values set by earlier ones, and Summarize runs last to turn the collected
 * penalties and tones into the score and heading. The static string helpers back the maker and
 * part-name comparisons, and N0 and N1 format numbers the same way for the report.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LanmeLio.Kit;

namespace LanmeLio.NewBattery
{
    // Compares the battery's own measurements with the capacity claimed by
    // whoever sold it.
    internal static class Verifier
    {
        /// <summary>
        /// Matched against the whole upper-cased maker name, then against its first token; a hit
        /// gives a Good check.
        /// </summary>
        private static readonly string[] KnownMakers =
        {
            "SMP","SIMPLO","LGC","LG","LGES","LG CHEM","SAMSUNG","SDI","SAMSUNG SDI",
            "SANYO","PANASONIC","SONY","MURATA","CELXPERT","CPT","SUNWODA","SWD",
            "DESAY","DSY","ATL","AMPEREX","BYD","COSMX","DYNAPACK","DP","HITACHI",
            "MAXELL","NVT","COSLIGHT","LISHEN","SCUD","GREAT POWER","HIGHPOWER",
            "AEC","SMP-SDI","LENOVO","DELL","HP","HEWLETT-PACKARD","ASUS","ASUSTEK",
            "ACER","MICROSOFT","APPLE","TOSHIBA","DYNABOOK","FUJITSU","MSI","XIAOMI",
            "HUAWEI","GETAC","PANASONIC CORP","SAMSUNG SDI CO., LTD.","LGC-LGC",
            "SONY CORP","SANYO ELECTRIC","ATL NVT","SMP-ATL","SMP-LGC","SMP-COS",
            "SMP-SDI"
        };

        /// <summary>
        /// Exact upper-cased placeholders. IsGeneric also catches blanks, single characters,
        /// digit-only names and repeated characters without needing an entry here.
        /// </summary>
        private static readonly string[] GenericNames =
        {
            "OEM","GENERIC","UNKNOWN","DEFAULT","MANUFACTURER","MANUFACTURE",
            "MANUFACTURER NAME","BATTERY","BAT","BAT0","BAT1","LI-ION","LION",
            "LI ION","NOTEBOOK","NB","ABC","XXX","XXXX","SMART BATTERY","CUSTOMER",
            "COMPANY","TBD","NONE","NULL","N/A","NA","TEST","PRIMARY","DEVICENAME",
            "DEVICE NAME","LAPTOP","LAPTOP BATTERY","BATTERY1","SBS"
        };

        /// <summary>
        /// Each check group adds zero or more checks. Summarize reads all of them, so it must stay
        /// the final step.
        /// </summary>
        public static Verdict Evaluate(BatteryInfo b, InstallInfo install, Claim claim, DateTime now)
        {
            var v = new Verdict { Battery = b, Claim = claim, Install = install,
                                  DesignTone = Tone.Neutral, FullTone = Tone.Neutral };

            // Battery figures arrive in mWh and mV and are converted to Wh and V; a missing figure
            // stays null.
            double? design = b.DesignMWh.HasValue ? b.DesignMWh.Value / 1000.0 : (double?)null;
            double? full = b.FullMWh.HasValue ? b.FullMWh.Value / 1000.0 : (double?)null;
            double? voltage = b.DesignVoltageMV.HasValue ? b.DesignVoltageMV.Value / 1000.0 : (double?)null;
            v.DesignWh = design;
            v.FullWh = full;

            string volSrc;
            // The battery's own voltage is only a fallback: volSrc records whether the typed, the
            // battery's or an assumed 11.1 V was used.
            double? claimWh = claim.Wh(voltage, out volSrc);
            v.ClaimWh = claimWh;

            if (!claim.HasCapacity)
            {
                v.ClaimNote = "Type the capacity from the battery label or the listing (mAh or Wh) to compare it with the battery.";
                v.ClaimNoteTone = Tone.Neutral;
            }
            else if (claim.IsMah)
            {
                // This repeats the voltage order used by Claim.Wh, so the note shows the same
                // arithmetic: 4890 mAh × 11.4 V = 55.746, shown as 55.7 Wh. HasCapacity guarantees
                // claimWh is non-null here.
                double vKnown = claim.Volts ?? voltage ?? 11.1;
                v.ClaimNote = "Read as " + N0(claim.Capacity.Value) + " mAh × " + N1(vKnown)
                              + " V = " + N1(claimWh.Value) + " Wh"
                              + (volSrc == "battery" ? " (voltage from the battery, type the label's voltage if it differs)"
                                 : volSrc == "assumed" ? " (11.1 V assumed: type the voltage from the label)" : "") + ".";
                // An assumed voltage only colours the note as Warn; it adds no Check, so it costs
                // no score.
                v.ClaimNoteTone = volSrc == "assumed" ? Tone.Warn : Tone.Info;
            }
            else
            {
                v.ClaimNote = "Read as " + N1(claimWh.Value) + " Wh"
                              + (claim.Volts.HasValue ? " at " + N1(claim.Volts.Value) + " V" : "") + ".";
                v.ClaimNoteTone = Tone.Info;
            }

            // A typed original capacity wins; otherwise fall back to the
            // battery that Windows learned to replace.
            double? original = claim.OriginalWh;
            string originalSource = "typed";
            // History is used only when nothing valid was typed. Claim.OriginalWh returns null
            // outside 5–200 Wh.
            if (original == null && install != null && install.ChangeFound && install.PreviousDesignMWh.HasValue)
            {
                original = install.PreviousDesignMWh.Value / 1000.0;
                originalSource = "history";
            }
            v.OriginalWh = original;
            v.OriginalLabel = originalSource == "history" ? "Previous battery (design)" : "Original battery";

            // Warn costs 10 points. The later capacity checks are skipped on their own because
            // they need these values.
            if (design == null && full == null)
            {
                v.Checks.Add(new Check(Tone.Warn, "The battery reports no capacity",
                    "Windows gets no design or full-charge capacity from this battery. "
                    + "Genuine batteries almost always report both; an empty battery chip is common on "
                    + "cheap copies. Try again after a full charge and a restart."));
            }

            // ---------------- Capacity claim ----------------
            if (claimWh != null)
            {
                // Above 100.5 Wh the claim is Bad (25 points), and the comparison with the
                // original is skipped because of the else.
                if (claimWh.Value > 100.5)
                {
                    var c = new Check(Tone.Bad, "Impossible claim: " + N1(claimWh.Value) + " Wh",
                        "Laptop batteries top out at about 99 Wh, the airline limit. "
                        + (claim.IsMah ? N0(claim.Capacity.Value) + " mAh at " + N1(claim.Volts ?? voltage ?? 11.1)
                                         + " V would be " + N0(claimWh.Value) + " Wh. " : "")
                        + "A number this high is a sure sign of an inflated listing.");
                    c.Chip = "Fake capacity claim";
                    v.Checks.Add(c);
                }
                else if (original != null && claimWh.Value > original.Value * 1.35)
                {
                    // Example: an original of 50 Wh and a claim of 70 Wh. Since 70 > 67.5, this is
                    // Warn, and the text says "40% more".
                    v.Checks.Add(new Check(Tone.Warn,
                        "Claims much more than the " + (originalSource == "history" ? "previous" : "original") + " battery",
                        N1(claimWh.Value) + " Wh claimed vs " + N1(original.Value) + " Wh. A battery of the same size "
                        + "cannot hold " + N0((claimWh.Value / original.Value - 1) * 100)
                        + "% more: cell technology does not improve that fast."));
                }

                if (design != null)
                {
                    // Design divided by claim. From 0.95 to 1.15 is Good, above 1.15 Warn, from
                    // 0.88 up to 0.95 Warn, below 0.88 Bad. Example: 48 / 55.7 is about 0.862,
                    // which gives Bad and "14% below".
                    double ratio = design.Value / claimWh.Value;
                    Check c;
                    if (ratio >= 0.95 && ratio <= 1.15)
                        c = new Check(Tone.Good, "Design capacity matches the label",
                            "The battery says it was built for " + N1(design.Value) + " Wh; the label says "
                            + N1(claimWh.Value) + " Wh.");
                    else if (ratio > 1.15)
                        c = new Check(Tone.Warn, "The battery reports more than the label",
                            "Built for " + N1(design.Value) + " Wh, the label says " + N1(claimWh.Value) + " Wh. "
                            + "Check the number and voltage you typed; if they are right, the battery chip "
                            + "was programmed with a different value.");
                    else if (ratio >= 0.88)
                        c = new Check(Tone.Warn, "Design capacity a little below the label",
                            N1(design.Value) + " Wh vs " + N1(claimWh.Value) + " Wh on the label ("
                            + N0((1 - ratio) * 100) + "% less). Small gaps happen with rounding, larger ones are not normal.");
                    else
                    {
                        c = new Check(Tone.Bad, "Design capacity is " + N0((1 - ratio) * 100) + "% below the label",
                            "The battery says it was built for " + N1(design.Value) + " Wh, but the label or listing "
                            + "promises " + N1(claimWh.Value) + " Wh. The battery is not what was advertised.");
                        c.Chip = "Not as described";
                    }
                    c.Value = Fmt.Percent(ratio, 0);
                    // Every branch sets a non-Neutral tone. The check against the label below runs
                    // only while DesignTone is still Neutral.
                    v.DesignTone = c.Tone;
                    v.Checks.Add(c);
                }
            }

            // Compare the battery with itself: design against now.
            if (design != null && full != null)
            {
                // The battery against itself: full divided by design, Good from 0.95, Warn from
                // 0.85, otherwise Bad.
                double ratio = full.Value / design.Value;
                Check c;
                if (ratio >= 0.95)
                    c = new Check(Tone.Good, "Holds its full capacity",
                        "Full charge: " + N1(full.Value) + " Wh of " + N1(design.Value) + " Wh designed. New batteries "
                        + "hold 95–100% or a bit more.");
                else if (ratio >= 0.85)
                    c = new Check(Tone.Warn, "Holds less than a new battery should",
                        "Full charge: " + N1(full.Value) + " Wh, " + Fmt.Percent(ratio, 0) + " of design. Charge to 100% and "
                        + "run it down once, then check again: if it stays under 95%, ask the seller.");
                else
                {
                    c = new Check(Tone.Bad, "Worn: holds only " + Fmt.Percent(ratio, 0) + " of its design capacity",
                        "Full charge: " + N1(full.Value) + " Wh of " + N1(design.Value) + " Wh. A new battery holds about "
                        + "100%; this one is used or old stock.");
                    c.Chip = "Worn";
                }
                c.Value = Fmt.Percent(ratio, 0);
                v.FullTone = c.Tone;
                v.Checks.Add(c);
            }

            // With a claim present, DesignTone is Neutral only when design is missing, so this
            // runs only when the wear check above did not. Full charge is judged against the label
            // instead, Good from 0.92, Warn from 0.82.
            if (claimWh != null && full != null && v.DesignTone == Tone.Neutral)
            {
                double ratio = full.Value / claimWh.Value;
                Check c;
                if (ratio >= 0.92)
                    c = new Check(Tone.Good, "Holds what the label promises", N1(full.Value) + " Wh now vs "
                        + N1(claimWh.Value) + " Wh on the label.");
                else if (ratio >= 0.82)
                    c = new Check(Tone.Warn, "Holds a little less than the label", N1(full.Value) + " Wh now vs "
                        + N1(claimWh.Value) + " Wh on the label.");
                else
                    c = new Check(Tone.Bad, "Holds far less than the label", N1(full.Value) + " Wh now vs "
                        + N1(claimWh.Value) + " Wh on the label.");
                c.Value = Fmt.Percent(ratio, 0);
                v.FullTone = c.Tone;
                v.Checks.Add(c);
            }

            // When either capacity is unknown this defaults to 1, so the reset-counter warning
            // below cannot fire.
            double fullRatioNow = (design != null && full != null) ? full.Value / design.Value : 1;

            // ---------------- Cycles ----------------
            // Windows forgets the count whenever the battery changes, so the
            // count seen when this pack was installed is judged when known.
            int? cyclesAtInstall = (install != null && install.ChangeFound) ? install.CyclesWhenInstalled : null;
            if (b.Cycles != null)
            {
                int count = b.Cycles.Value;
                // Bands are judged on the count when Windows first saw the pack if known, but
                // titles show the current count. Example: 40 now and 3 at install gives total 3,
                // which is Good.
                int total = cyclesAtInstall ?? count;
                string since = cyclesAtInstall != null
                    ? " It already had " + Fmt.Plural(cyclesAtInstall.Value, "cycle", "cycles") + " when Windows first saw it."
                    : " Your own charging since you installed it counts too.";

                Check c;
                // Tested first: a zero count with a full charge below 90% of design is a Warn,
                // even though zero would otherwise pass as new.
                if (count == 0 && fullRatioNow < 0.90)
                    c = new Check(Tone.Warn, "0 cycles, but the capacity is already low",
                        "A zero count with a worn capacity suggests the counter was reset, a trick used on refurbished packs.");
                else if (total <= 10)
                    c = new Check(Tone.Good, Fmt.Plural(count, "charge cycle", "charge cycles") + ": as new",
                        "A new battery has about 0–10 cycles from factory testing." + (cyclesAtInstall != null ? since : ""));
                else if (total <= 30)
                    c = new Check(Tone.Warn, Fmt.Plural(count, "charge cycle", "charge cycles") + ": lightly used",
                        "More than a new battery should have (about 0–10)." + since);
                else
                {
                    c = new Check(Tone.Bad, Fmt.Plural(count, "charge cycle", "charge cycles") + ": this battery has been used",
                        "A new battery has about 0–10 cycles." + since);
                    c.Chip = "Used";
                }
                c.Value = count.ToString(CultureInfo.InvariantCulture);
                v.Checks.Add(c);
            }
            else
            {
                // Neutral carries no penalty, so a missing count does not lower the score.
                v.Checks.Add(new Check(Tone.Neutral, "Cycle count not reported",
                    "Many laptops do not pass the cycle count to Windows. The capacity checks still apply."));
            }

            // ---------------- Voltage against the label ----------------
            if (claim.Volts != null && voltage != null)
            {
                // Up to 0.8 V apart counts as a match: 11.1 against 11.4 passes, 11.1 against 14.8
                // is Bad.
                double dv = Math.Abs(claim.Volts.Value - voltage.Value);
                if (dv <= 0.8)
                    v.Checks.Add(new Check(Tone.Good, "Voltage matches", "Label " + N1(claim.Volts.Value)
                        + " V, battery " + N1(voltage.Value) + " V."));
                else
                {
                    var c = new Check(Tone.Bad, "Voltage does not match the label", "Label "
                        + N1(claim.Volts.Value) + " V, battery " + N1(voltage.Value) + " V. "
                        + "That is a different number of cells, so it is a different battery than the one advertised.");
                    c.Chip = "Different battery";
                    v.Checks.Add(c);
                }
            }

            // ---------------- Compare with the original ----------------
            if (original != null && design != null)
            {
                // Design divided by the original. Below 0.8 is Bad, below 0.92 Warn, above 1.30
                // Warn, otherwise Good.
                double ratio = design.Value / original.Value;
                string fromName = originalSource == "history" ? "your previous battery" : "the original battery";
                if (ratio < 0.8)
                    v.Checks.Add(new Check(Tone.Bad, "Much smaller than " + fromName,
                        N1(design.Value) + " Wh vs " + N1(original.Value) + " Wh: about "
                        + N0((1 - ratio) * 100) + "% less runtime than the part it replaces."));
                else if (ratio < 0.92)
                    v.Checks.Add(new Check(Tone.Warn, "Smaller than " + fromName,
                        N1(design.Value) + " Wh vs " + N1(original.Value) + " Wh: a lower-capacity version or a copy."));
                else if (ratio > 1.30)
                    v.Checks.Add(new Check(Tone.Warn, "Much larger than " + fromName,
                        N1(design.Value) + " Wh vs " + N1(original.Value) + " Wh. Fine if it is an extended "
                        + "battery that fits your laptop; unusual otherwise."));
                else
                    v.Checks.Add(new Check(Tone.Good, "Same capacity class as " + fromName,
                        N1(design.Value) + " Wh vs " + N1(original.Value) + " Wh."));
            }

            // ---------------- Chemistry ----------------
            string chem = b.Chemistry;
            if (chem == null)
                v.Checks.Add(new Check(Tone.Neutral, "Chemistry not reported", "The battery does not say what cells it uses."));
            else
            {
                string ch = chem.ToUpperInvariant();
                // Any code starting with "LI", such as LION or LiP, counts as lithium.
                if (ch.StartsWith("LI"))
                    v.Checks.Add(new Check(Tone.Good, "Lithium cells (" + ChemistryName(chem) + ")",
                        "Normal for a laptop battery."){ Value = chem });
                else if (ch.StartsWith("PB") || ch.StartsWith("NI") || ch.Contains("LEAD") || ch.Contains("ALK"))
                    v.Checks.Add(new Check(Tone.Bad, "Not a lithium battery (" + chem + ")",
                        "Modern laptops use lithium cells only. The battery chip reports something else, which "
                        + "no genuine laptop battery does."));
                else
                    v.Checks.Add(new Check(Tone.Warn, "Unusual chemistry code \"" + chem + "\"",
                        "Genuine batteries report codes like LION or LiP. Odd values are typical for copies "
                        + "whose chip was never set up properly."));
            }

            // ---------------- Maker and part name ----------------
            string maker = b.Maker;
            // IsGeneric treats null as generic, so IsKnownMaker is reached only with a non-null
            // name.
            if (IsGeneric(maker))
                v.Checks.Add(new Check(Tone.Warn, maker == null ? "No maker name" : "Generic maker name \"" + maker + "\"",
                    "Genuine packs name their maker (for example SMP, LGC, Sunwoda, Celxpert, Panasonic). "
                    + "A missing or placeholder name is common on cheap copies."));
            else if (IsKnownMaker(maker))
                v.Checks.Add(new Check(Tone.Good, "Maker: " + maker, "A known battery pack or cell maker."));
            else
                v.Checks.Add(new Check(Tone.Neutral, "Maker: " + maker, "Not a name we know. That alone proves nothing; "
                    + "many good packs come from smaller makers."));

            string partInBattery = b.Name;
            // Both part numbers are compared as upper-case letters and digits only. A typed number
            // shorter than 4 of those is not compared.
            string partClaim = Normalize(claim.PartNumber);
            if (IsGeneric(partInBattery))
                v.Checks.Add(new Check(Tone.Warn, partInBattery == null ? "No part name in the battery" : "Generic part name \"" + partInBattery + "\"",
                    "Genuine batteries usually report their part number or model. A blank or placeholder name points to a copy."));
            else if (partClaim.Length >= 4)
            {
                string pb = Normalize(partInBattery);
                // Internal battery names are often codes like "BA06C015", so:
                // require either an overlap near what was typed, or a clearly long
                // shared run; a couple of matching characters do not count.
                bool overlap = pb.Contains(partClaim) || (pb.Length >= 4 && partClaim.Contains(pb)) || CommonRun(pb, partClaim) >= 5;
                if (overlap)
                    v.Checks.Add(new Check(Tone.Good, "Part name matches the label", "The battery reports \"" + partInBattery + "\"."));
                else
                    v.Checks.Add(new Check(Tone.Info, "Part name differs from the label", "The battery reports \""
                        + partInBattery + "\", the label says \"" + claim.PartNumber.Trim()
                        + "\". Makers often store an internal code, so this is only a hint; it matters more when "
                        + "other checks fail."));
            }
            else
                v.Checks.Add(new Check(Tone.Neutral, "Part name: " + partInBattery, "Type the part number from the label to compare."));

            // ---------------- Manufacture date ----------------
            if (b.Manufactured != null)
            {
                // Age in years uses 365.25-day years; more than 2 years since manufacture is a
                // Warn.
                double years = (now - b.Manufactured.Value).TotalDays / 365.25;
                if (years > 2)
                    v.Checks.Add(new Check(Tone.Warn, "Made " + b.Manufactured.Value.ToString("MMMM yyyy", CultureInfo.InvariantCulture) + ": old stock",
                        "About " + N1(years) + " years on a shelf. Lithium cells age even unused, so expect "
                        + "less life than a fresh battery."));
                else
                    v.Checks.Add(new Check(Tone.Good, "Made " + b.Manufactured.Value.ToString("MMMM yyyy", CultureInfo.InvariantCulture), "Recent production."));
            }

            // ---------------- Install date ----------------
            if (install != null && install.ChangeFound && install.InstalledOn != null)
            {
                // A missing previous full charge prints as 0.0 Wh.
                v.Checks.Add(new Check(Tone.Info, "Installed around " + install.InstalledOn.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture),
                    "Windows saw the battery change then" + (install.PreviousDesignMWh == null ? "."
                    : ": the previous battery was designed for " + N1(install.PreviousDesignMWh.Value / 1000.0)
                      + " Wh and held " + N1((install.PreviousFullMWh ?? 0) / 1000.0) + " Wh at the end.")){ Penalty = 0 });
            }
            else if (install != null && !install.ChangeFound && install.HistoryFrom != null && (now - install.HistoryFrom.Value).TotalDays > 45)
            {
                v.Checks.Add(new Check(Tone.Info, "No battery change in Windows' history",
                    "Windows has tracked the same battery since " + install.HistoryFrom.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                    + ". If you replaced it recently, the new one reports the same design capacity and a similar "
                    + "charge as the old one."));
            }

            Summarize(v);
            return v;
        }

        static void Summarize(Verdict v)
        {
            // Bad costs 25 and Warn 10; the result is clamped to 10–100. Example: one Bad and two
            // Warn give 100 − 45 = 55. Four Bad give 0, shown as 10.
            int s = 100 - v.Checks.Sum(c => c.Penalty);
            v.Score = Math.Max(10, Math.Min(100, s));

            bool claimed = v.ClaimWh != null;
            // Heading precedence: any Bad, then any Warn, then no claim typed (Info), and only
            // then Good.
            if (v.AnyBad)
            {
                v.Tone = Tone.Bad;
                v.Heading = claimed ? "Not as described" : "Not like a new battery";
                v.Summary = (claimed ? "This battery does not match what was promised."
                                     : "This battery does not look new.") + " Send the report to the seller and ask for a refund or a genuine part.";
            }
            else if (v.AnyWarn)
            {
                v.Tone = Tone.Warn;
                v.Heading = "Check with the seller";
                v.Summary = "Some details are not what a new battery should show. Read the warnings below and keep the report.";
            }
            else if (!claimed)
            {
                v.Tone = Tone.Info;
                v.Heading = "No problems so far";
                v.Summary = "Type the capacity from the label or the listing to finish the check.";
            }
            else
            {
                v.Tone = Tone.Good;
                v.Heading = "Looks new and as described";
                v.Summary = "Capacity, cycles and specs match a new battery. Keep the report with your receipt.";
            }
        }

        /// <summary>
        /// Upper-cases and drops hyphens before matching, so "Li-P" becomes "LIP" and then
        /// "Li-polymer". Unknown codes, and null, come back as given.
        /// </summary>
        public static string ChemistryName(string code)
        {
            string c = (code ?? "").ToUpperInvariant().Replace("-", "");
            if (c == "LIP" || c == "LIPO" || c == "LIPOLY") return "Li-polymer";
            if (c == "LION" || c == "LII" || c == "LIIO") return "Li-ion";
            return code;
        }

        /// <summary>
        /// Generic means blank, one character, only digits and separators, one character repeated,
        /// or an exact entry in GenericNames.
        /// </summary>
        static bool IsGeneric(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return true;
            string t = s.Trim().ToUpperInvariant();
            if (t.Length <= 1) return true;
            if (Regex.IsMatch(t, @"^[\d\s\-_.]+$"))
            {
                // all digits or separators
                return true;
            }
            // One character repeated, e.g. "XXXXX" or "00".
            if (Regex.IsMatch(t, @"^(.)\1+$")) return true;
            return GenericNames.Contains(t);
        }

        /// <summary>
        /// The caller must pass a non-null name.
        /// </summary>
        static bool IsKnownMaker(string s)
        {
            string t = s.Trim().ToUpperInvariant();
            if (KnownMakers.Contains(t)) return true;
            // first token, e.g. "SMP BATTERY" -> "SMP"
            string first = Regex.Split(t, @"[\s\-_,.]+").FirstOrDefault() ?? "";
            return KnownMakers.Contains(first);
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased; null gives "".
        /// </summary>
        public static string Normalize(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (char c in s.ToUpperInvariant())
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Length of the longest common substring, by brute force over every start pair. Example:
        /// "ABC123X" and "ZBC123" give 5, from "BC123".
        /// </summary>
        static int CommonRun(string a, string b)
        {
            int best = 0;
            for (int i = 0; i < a.Length; i++)
                for (int j = 0; j < b.Length; j++)
                {
                    int k = 0;
                    while (i + k < a.Length && j + k < b.Length && a[i + k] == b[j + k]) k++;
                    if (k > best) best = k;
                }
            return best;
        }

        // The part number a vendor search should be given: what was
        // typed first, then the battery's own name, with the maker prefix cut
        // off, as long as it looks like a part code.
        public static string PartNumberForLink(BatteryInfo b, Claim c)
        {
            // A typed part number wins if it has at least 4 letters or digits, and it is returned
            // trimmed but otherwise as typed.
            string typed = c == null ? null : (c.PartNumber ?? "").Trim();
            if (!string.IsNullOrEmpty(typed) && Normalize(typed).Length >= 4) return typed;
            string name = b == null ? null : b.Name;
            if (IsGeneric(name)) return null;
            // A leading brand word from the pattern and its following spaces are removed, ignoring
            // case.
            string cut = Regex.Replace(name.Trim(),
                @"^(DELL|HP|LENOVO|ASUS|ACER|MSI|TOSHIBA|FUJITSU|SAMSUNG|SONY)\s+", "",
                RegexOptions.IgnoreCase);
            // What remains must be 5–20 characters of letters, digits and hyphens, with at least
            // one digit and one letter; otherwise there is no part number.
            if (cut.Length >= 5 && cut.Length <= 20 && Regex.IsMatch(cut, @"^[A-Za-z0-9\-]+$")
                && Regex.IsMatch(cut, @"\d") && Regex.IsMatch(cut, @"[A-Za-z]"))
                return cut;
            return null;
        }

        /// <summary>
        /// N1 gives one decimal place, e.g. 55.746 becomes "55.7". N0 gives no decimals with
        /// thousands separators, e.g. 4890 becomes "4,890". Both use the invariant culture.
        /// </summary>
        public static string N1(double v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }
        public static string N0(double v) { return v.ToString("#,0", CultureInfo.InvariantCulture); }
    }
}
