/*
 * Checks the verdict rules with fixed inputs. Claim parses label text into watt hours, and
 * Verifier.Evaluate turns one battery, optional install data and the claim into a scored Verdict
 * made of checks. BatteryHistory.Analyze and BatteryReader.ParseReport build install data from
 * report history, and Report.Text renders a verdict as text. Most cases go through the Battery and
 * Evaluate helpers, so a test changes one field of a near-perfect battery and then looks for the
 * check title it expects. The fixed Now keeps age and install wording the same from run to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.NewBattery.Tests
{
    // The rules the verdict rests on, one test per rule set, one assertion per branch.
    public class RulesTests
    {
        /// <summary>
        /// Fixed clock passed to every evaluation, so ages such as manufacture and install are
        /// measured from it and not from the real time.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 1);

        /// <summary>
        /// Baseline battery: 50,000 mWh design, 49,500 mWh full charge (99%) and 2 cycles, so each
        /// test changes one argument to trip a single rule. Passing null for design or full reaches
        /// the missing-data branches.
        /// </summary>
        static BatteryInfo Battery(long? design = 50000, long? full = 49500, int? cycles = 2)
        {
            return new BatteryInfo { Name = "DELL GJKNX", Maker = "SMP", Chemistry = "LION", DesignMWh = design, FullMWh = full,
                                     Cycles = cycles, DesignVoltageMV = 11400, Manufactured = new DateTime(2026, 8, 1) };
        }

        static Verdict Evaluate(string capacity, BatteryInfo b = null, InstallInfo install = null, string volts = null)
        {
            // A null battery falls back to the baseline. The claim carries only capacity and
            // optional voltage text, so part number and original capacity stay unset.
            return Verifier.Evaluate(b ?? Battery(), install, new Claim { CapacityText = capacity, VoltageText = volts }, Now);
        }

        [Fact]
        public void ClaimReadsUnitsAndNumbers()
        {
            // A unit attached to the number is read. The comma in "58,651mWh" is a thousands
            // separator, giving 58,651 mWh = 58.651 Wh. "2.2 Ah" becomes 2,200 mAh, which marks
            // the claim as mAh.
            Assert.Equal(58.0, new Claim { CapacityText = "58WHr" }.Capacity);
            Assert.False(new Claim { CapacityText = "58WHr" }.IsMah);
            Assert.Equal(58.651, new Claim { CapacityText = "58,651mWh" }.Capacity.Value, 3);
            Assert.Equal(2200.0, new Claim { CapacityText = "2.2 Ah" }.Capacity.Value, 6);
            Assert.True(new Claim { CapacityText = "2.2 Ah" }.IsMah);
            // Without a unit, 250 is still watt hours and 251 is mAh.
            Assert.False(new Claim { CapacityText = "250" }.IsMah);
            Assert.True(new Claim { CapacityText = "251" }.IsMah);
            // Zero is no capacity, so Capacity is null rather than 0.
            Assert.Null(new Claim { CapacityText = "0 Wh" }.Capacity);
            // Millivolts are scaled to volts, a 2 V claim is refused as null, and Number takes
            // only the first number in a mixed string.
            Assert.Equal(11.4, new Claim { VoltageText = "11400mV" }.Volts);
            Assert.Null(new Claim { VoltageText = "2 V" }.Volts);
            Assert.Equal(11.4, Claim.Number("11.4V 4400mAh"));
            // A bare original of 58651 is read as mWh and scaled to 58.651 Wh, while 300 Wh is
            // refused as an original.
            Assert.Equal(58.651, new Claim { OriginalText = "58651" }.OriginalWh.Value, 3);
            Assert.Null(new Claim { OriginalText = "300 Wh" }.OriginalWh);
        }

        [Fact]
        public void ClaimTurnsMahIntoWattHoursWithTheBestVoltage()
        {
            string source;
            // Voltage priority: a typed 11.1 V gives 5 Ah × 11.1 = 55.5 Wh even though the battery
            // reports 7.6 V. Without a typed voltage, the battery's 7.6 V gives 38.0 Wh. With
            // neither, the 55.5 result shows an assumed 11.1 V, and source names which one was
            // used.
            Assert.Equal(55.5, new Claim { CapacityText = "5000 mAh", VoltageText = "11.1" }.Wh(7.6, out source).Value, 6);
            Assert.Equal("typed", source);
            Assert.Equal(38.0, new Claim { CapacityText = "5000 mAh" }.Wh(7.6, out source).Value, 6);
            Assert.Equal("battery", source);
            Assert.Equal(55.5, new Claim { CapacityText = "5000 mAh" }.Wh(null, out source).Value, 6);
            Assert.Equal("assumed", source);
        }

        [Fact]
        public void EvaluateHeadsEachState()
        {
            // A 50 Wh label against a 50,000 mWh design with a 99% full charge passes every check
            // and scores 100.
            Verdict good = Evaluate("50 Wh");
            Assert.Equal(Tone.Good, good.Tone);
            Assert.Equal("Looks new and as described", good.Heading);
            Assert.Equal(100, good.Score);

            // An empty claim cannot fail the label checks, so the tone is only Info and the claim
            // note asks for the capacity.
            Verdict open = Evaluate("");
            Assert.Equal(Tone.Info, open.Tone);
            Assert.Equal("No problems so far", open.Heading);
            Assert.StartsWith("Type the capacity", open.ClaimNote);

            // 20 cycles alone move the verdict from Good to the warning heading; ShortHeading is
            // the compact form of the same state.
            Verdict warn = Evaluate("50 Wh", Battery(cycles: 20));
            Assert.Equal("Check with the seller", warn.Heading);
            Assert.Equal("Check it", warn.ShortHeading);

            // A 70 Wh label fails against the claim. With no claim, a 30,000 mWh full charge (60%)
            // fails against what a new battery should hold, which gives a different heading.
            Verdict bad = Evaluate("70 Wh");
            Assert.Equal("Not as described", bad.Heading);
            Verdict badUnclaimed = Evaluate("", Battery(full: 30000));
            Assert.Equal("Not like a new battery", badUnclaimed.Heading);
            Assert.Equal("Not new", badUnclaimed.ShortHeading);

            // Every check failing still leaves a score of 10.
            var worst = Verifier.Evaluate(new BatteryInfo { Chemistry = "PBAC", DesignMWh = 20000, FullMWh = 5000, Cycles = 900, DesignVoltageMV = 7600 },
                null, new Claim { CapacityText = "150 Wh", VoltageText = "14.8", OriginalText = "60" }, Now);
            Assert.Equal(10, worst.Score);
        }

        [Fact]
        public void EvaluateBandsTheDesignAgainstTheLabel()
        {
            // Only the first check is read: design against label, with the 50 Wh baseline design.
            // 52 Wh is 96% and matches, 54 Wh is 93% and a little below, 40 Wh means the battery
            // reports more, and 60 Wh is 83% and fails.
            Func<string, Check> first = cap => Evaluate(cap).Checks.First();
            Assert.Equal("Design capacity matches the label", first("52 Wh").Title);
            Assert.Equal("The battery reports more than the label", first("40 Wh").Title);
            Assert.Equal("Design capacity a little below the label", first("54 Wh").Title);
            Check below = first("60 Wh");
            Assert.Equal(Tone.Bad, below.Tone);
            Assert.Equal("Not as described", below.Chip);
            // Value is design over label: 50 / 60 = 0.833, shown as 83%.
            Assert.Equal("83%", below.Value);
            Check impossible = first("150 Wh");
            Assert.StartsWith("Impossible claim", impossible.Title);
            // 50 / 70 = 71%, so the title states the shortfall as 29%.
            Assert.Contains(Evaluate("70 Wh", null, null, null).Checks, c => c.Title == "Design capacity is 29% below the label");
        }

        [Fact]
        public void EvaluateJudgesWearCyclesVoltageAndTheOriginal()
        {
            Func<Verdict, string, bool> has = (v, title) => v.Checks.Any(c => c.Title.StartsWith(title));
            // Wear is full charge over design. 45,000 is 90% and only holds less, while 40,000 is
            // 80% and counts as worn. At 0 cycles the same 80% reads as low from the start.
            Assert.True(has(Evaluate("", Battery(full: 45000)), "Holds less than a new battery should"));
            Assert.True(has(Evaluate("", Battery(full: 40000)), "Worn: holds only 80%"));
            Assert.True(has(Evaluate("", Battery(full: 40000, cycles: 0)), "0 cycles, but the capacity is already low"));
            Assert.True(has(Evaluate("", Battery(cycles: 31)), "31 charge cycles: this battery has been used"));
            // Cycles seen at install count, not the owner's own since.
            var install = new InstallInfo { ChangeFound = true, InstalledOn = new DateTime(2026, 10, 1), CyclesWhenInstalled = 3, PreviousDesignMWh = 50000, PreviousFullMWh = 30000 };
            // The previous design equals the current one (50,000 mWh), so the same-class check
            // appears and the original label switches to the previous battery's design.
            Verdict later = Evaluate("", Battery(cycles: 40), install);
            Assert.True(has(later, "40 charge cycles: as new"));
            Assert.True(has(later, "Installed around 1 Oct 2026"));
            Assert.True(has(later, "Same capacity class as your previous battery"));
            Assert.Equal("Previous battery (design)", later.OriginalLabel);
            // A 7.4 V claim against the battery's 11,400 mV design voltage fails the voltage
            // check.
            Assert.True(has(Evaluate("50 Wh", null, null, "7.4"), "Voltage does not match the label"));
            // An original of 70 Wh against the 50 Wh design marks the battery as much smaller.
            Assert.True(has(Verifier.Evaluate(Battery(), null, new Claim { OriginalText = "70" }, Now), "Much smaller than the original battery"));
            Assert.True(has(Evaluate("", Battery(design: null, full: null)), "The battery reports no capacity"));
            // Without design, the full charge is compared with the label instead.
            Verdict noDesign = Evaluate("60 Wh", Battery(design: null, full: 50000));
            // A full charge of 50,000 mWh against a 60 Wh label is 83%. That only warns here,
            // while the same 83% on design fails above, and FullTone carries the warning.
            Assert.True(has(noDesign, "Holds a little less than the label"));
            Assert.Equal(Tone.Warn, noDesign.FullTone);
        }

        [Fact]
        public void EvaluateReadsMakerPartAndChemistry()
        {
            // Each call evaluates a claim holding only a part number and picks the single check
            // whose title starts with the text, so two matching titles would make Single throw.
            Func<BatteryInfo, string, string, Tone> tone = (b, pn, title) =>
                Verifier.Evaluate(b, null, new Claim { PartNumber = pn }, Now).Checks.Single(c => c.Title.StartsWith(title)).Tone;
            var b1 = Battery();
            // A label part number found in the battery name is Good, a different one is only Info,
            // and no label leaves the name as a Neutral fact.
            Assert.Equal(Tone.Good, tone(b1, "GJKNX", "Part name matches the label"));
            Assert.Equal(Tone.Info, tone(b1, "0M5Y1K", "Part name differs from the label"));
            Assert.Equal(Tone.Neutral, tone(b1, null, "Part name: DELL GJKNX"));
            // Placeholder names and makers warn, a known maker prefix is Good even with extra text
            // after it, and an unknown maker stays Neutral.
            Assert.Equal(Tone.Warn, tone(new BatteryInfo { Name = "----" }, null, "Generic part name \"----\""));
            Assert.Equal(Tone.Warn, tone(new BatteryInfo { Maker = "OEM" }, null, "Generic maker name \"OEM\""));
            Assert.Equal(Tone.Good, tone(new BatteryInfo { Maker = "SMP-ATL 2" }, null, "Maker: SMP-ATL 2"));
            Assert.Equal(Tone.Neutral, tone(new BatteryInfo { Maker = "Zenith Cells" }, null, "Maker: Zenith Cells"));
            // Lithium chemistry codes pass, a non-lithium code fails and an unknown code warns.
            Assert.Equal(Tone.Good, tone(new BatteryInfo { Chemistry = "LiP" }, null, "Lithium cells (Li-polymer)"));
            Assert.Equal(Tone.Bad, tone(new BatteryInfo { Chemistry = "NiMH" }, null, "Not a lithium battery"));
            Assert.Equal(Tone.Warn, tone(new BatteryInfo { Chemistry = "XYZ" }, null, "Unusual chemistry code"));
            Assert.Equal(Tone.Warn, tone(new BatteryInfo { Manufactured = new DateTime(2023, 3, 2) }, null, "Made March 2023: old stock"));
        }

        static HistoryPoint Point(int day, long design, long full, int? cycles = null)
        {
            // Day offsets count from Now, so negative days lie in the past. Cycles default to null
            // to model entries without a count.
            return new HistoryPoint { Start = Now.AddDays(day), DesignMWh = design, FullMWh = full, Cycles = cycles };
        }

        [Fact]
        public void AnalyzeFindsTheLatestBatteryChange()
        {
            var b = Battery();
            // A design change above 3% (at least 1000 mWh) is a swap.
            InstallInfo swap = BatteryHistory.Analyze(new List<HistoryPoint> { Point(-90, 56000, 40000, 400), Point(-30, 50000, 49900, 2), Point(-10, 50000, 49800, 5) }, b, Now);
            // The install point is the first entry after the design change. Its cycle count (2)
            // becomes the cycles at install, and the old design comes from the entry before it.
            Assert.True(swap.ChangeFound);
            Assert.Equal(Now.AddDays(-30), swap.InstalledOn);
            Assert.Equal(56000, swap.PreviousDesignMWh);
            Assert.Equal(2, swap.CyclesWhenInstalled);
            // The same design with a jump in full charge is a swap too.
            Assert.True(BatteryHistory.Analyze(new List<HistoryPoint> { Point(-60, 50000, 38000), Point(-20, 50000, 46000) }, b, Now).ChangeFound);
            // Small moves are no swap; unusable points are dropped before the walk.
            InstallInfo same = BatteryHistory.Analyze(new List<HistoryPoint> { Point(-40, 50000, 43000), Point(-60, 50000, 120000), Point(-50, 50800, 44000), Point(-20, 50000, 44500) }, b, Now);
            // The -60 entry, whose full charge is more than twice its design, is dropped. 50,800
            // against 50,000 is a 1.6% (800 mWh) move, under both limits. Kept entries are ordered
            // by date, so HistoryFrom is the earliest kept day, -50.
            Assert.False(same.ChangeFound);
            Assert.Equal(Now.AddDays(-50), same.HistoryFrom);
            // The only entry has design 0 and is unusable, so no history is left and Analyze
            // returns null.
            Assert.Null(BatteryHistory.Analyze(new List<HistoryPoint> { Point(-5, 0, 100) }, b, Now));
        }

        [Fact]
        public void ParseReportReadsHistoryAndFillsMissingCycles()
        {
            // Namespaced report: the first entry is given in attributes and the second in child
            // elements, and the third, with design 0, is dropped.
            var doc = XDocument.Parse(@"<BatteryReport xmlns='http://schemas.microsoft.com/battery/2012'>
  <Batteries><Battery><CycleCount>7</CycleCount></Battery><Battery><CycleCount>0</CycleCount></Battery></Batteries>
  <History>
    <HistoryEntry LocalStartDate='2026-05-01T08:00:00' StartDate='2026-05-01T06:00:00' DesignCapacity='56000' FullChargeCapacity='40000.5' CycleCount='400' />
    <HistoryEntry><StartDate>2026-09-14T00:00:00</StartDate><DesignCapacity>50000</DesignCapacity><FullChargeCapacity>49900</FullChargeCapacity></HistoryEntry>
    <HistoryEntry LocalStartDate='2026-10-01' DesignCapacity='0' FullChargeCapacity='49000' />
  </History>
</BatteryReport>");
            var s = new Snapshot();
            s.Batteries.Add(new BatteryInfo());
            s.Batteries.Add(new BatteryInfo());
            BatteryReader.ParseReport(doc, s);
            Assert.Equal(2, s.History.Count);
            // LocalStartDate wins over StartDate, and the fractional full charge 40000.5 ends as a
            // whole 40000.
            Assert.Equal(new DateTime(2026, 5, 1, 8, 0, 0), s.History[0].Start);
            Assert.Equal(40000, s.History[0].FullMWh);
            Assert.Equal(400, s.History[0].Cycles);
            Assert.Equal(new DateTime(2026, 9, 14), s.History[1].Start);
            // An entry without a cycle count keeps null.
            Assert.Null(s.History[1].Cycles);
            // Cycle counts from the report's battery list fill the batteries by position when they
            // have none, and mark them CyclesFromHistory; a count of 0 fills nothing.
            Assert.Equal(7, s.Batteries[0].Cycles);
            Assert.True(s.Batteries[0].CyclesFromHistory);
            Assert.Null(s.Batteries[1].Cycles);
        }

        [Fact]
        public void DecodeChemistryReadsFourAsciiCharacters()
        {
            // The packed value must decode to acceptable characters. Zero, a value that differs
            // from a good one by a single disallowed byte, and a value wider than 32 bits all
            // return null.
            Assert.Equal("LION", BatteryReader.DecodeChemistry(0x4E4F494C));
            Assert.Equal("LiP", BatteryReader.DecodeChemistry(0x0050694C));
            Assert.Null(BatteryReader.DecodeChemistry(0x0150694C));
            Assert.Null(BatteryReader.DecodeChemistry(0));
            Assert.Null(BatteryReader.DecodeChemistry(0x100000000L));
        }

        [Fact]
        public void PartNumberForLinkPrefersTheLabelThenTheBatteryName()
        {
            // The label part number is trimmed and used when it is usable. "ab" is too short, so
            // the code inside the battery name is used instead, while names such as Primary or
            // SMARTPACK give nothing.
            Assert.Equal("GJKNX-86", Verifier.PartNumberForLink(Battery(), new Claim { PartNumber = " GJKNX-86 " }));
            Assert.Equal("0M5Y1K", Verifier.PartNumberForLink(new BatteryInfo { Name = "Dell 0M5Y1K" }, new Claim { PartNumber = "ab" }));
            Assert.Null(Verifier.PartNumberForLink(new BatteryInfo { Name = "Primary" }, null));
            Assert.Null(Verifier.PartNumberForLink(new BatteryInfo { Name = "SMARTPACK" }, null));
            Assert.Null(Verifier.PartNumberForLink(null, null));
        }

        [Fact]
        public void ReportTextListsPromiseFactsAndOrderedChecks()
        {
            // Report.Text signs the report with the app name and version, so AppInfo must be set
            // before it is called.
            AppInfo.Init("LanmeLio New Battery Verifier", "newbattery", "1.0");
            Snapshot s = Demo.Create(Demo.Suspicious);
            Verdict v = Verifier.Evaluate(s.Batteries[0], s.Install, Demo.ClaimFor(Demo.Suspicious), s.Taken);
            string text = Report.Text(v, s.Machine, s.Taken);
            // Demo data supplies the machine and time, so the header lines are fixed; line ends
            // are normalised before comparing.
            Assert.Contains("Date: 2026-11-29 10:30\r\nLaptop: Dell Latitude 5490\r\nResult: Not as described (score 20/100)", text.Replace(Environment.NewLine, "\r\n"));
            Assert.Contains("  Capacity: 8,950 mAh (68.0 Wh)", text);
            Assert.Contains("  Full charge now: 49.9 Wh (97% of design)", text);
            Assert.Contains("  Installed: around 24 Nov 2026", text);
            // Checks are grouped by outcome, failures first and info last, and the first line of
            // each group must appear in that order.
            int fail = text.IndexOf("[FAIL]"), warn = text.IndexOf("[WARN]"), ok = text.IndexOf("[ OK ]"), info = text.IndexOf("[INFO]");
            Assert.True(fail < warn && warn < ok && ok < info);
            Assert.Contains("LanmeLio New Battery Verifier 1.0", text);

            // An empty battery and claim render placeholders, and a null machine drops the laptop
            // line.
            Verdict open = Verifier.Evaluate(new BatteryInfo(), null, new Claim(), s.Taken);
            string empty = Report.Text(open, null, s.Taken);
            Assert.Contains("  Capacity: not entered", empty);
            Assert.Contains("  Design capacity: not reported", empty);
            Assert.DoesNotContain("Laptop:", empty);
        }
    }
}
