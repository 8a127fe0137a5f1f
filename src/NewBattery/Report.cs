/*
 * Turns a finished Verdict into something that can be sent off the machine: a plain-text report, a
 * PNG image, and an Export that writes both to a folder. Promised and Reported build the two lists
 * of label/value rows that both renderers print, and Ordered sorts the checks the same way for
 * both. The image is drawn in two passes through Paint. The first pass draws onto a 1×1 probe with
 * draw false and only measures, and the second draws onto a bitmap of exactly the measured height.
 * For this to work, Paint and Column must advance y identically whether draw is set or not.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.NewBattery
{
    /// <summary>
    /// Everything that goes off the machine, ready to put in a shop message.
    /// </summary>
    static class Report
    {
        // ----- the two facts side by side ------------------------------------

        static string Wh(double? v) { return v == null ? "not reported" : Fmt.WattHours(v.Value); }
        /// <summary>
        /// Fixed six-character tags keep the check titles aligned in the text report; any tone
        /// other than Bad, Warn or Good, Neutral and Info included, falls to "[INFO]".
        /// </summary>
        static string Tag(Tone t)
        {
            switch (t)
            {
                case Tone.Bad: return "[FAIL]";
                case Tone.Warn: return "[WARN]";
                case Tone.Good: return "[ OK ]";
                default: return "[INFO]";
            }
        }

        /// <summary>The claim, as it would be typed on a listing.</summary>
        public static List<KeyValuePair<string, string>> Promised(Verdict v)
        {
            var rows = new List<KeyValuePair<string, string>>();
            var c = v.Claim;
            // ClaimWh is only non-null when the claim's Capacity parsed, so c.Capacity.Value is
            // safe in the mAh branch. An mAh claim shows the charge with thousands separators,
            // then its watt-hour equivalent in brackets.
            rows.Add(new KeyValuePair<string, string>("Capacity", v.ClaimWh == null ? "not entered" :
                (c.IsMah
                    ? Verifier.N0(c.Capacity.Value) + " mAh (" + Fmt.WattHours(v.ClaimWh.Value) + ")"
                    : Fmt.WattHours(v.ClaimWh.Value))));
            // Volts is null unless the typed voltage lands between 3 and 30 V, so out-of-range
            // input produces no Voltage row.
            if (c.Volts != null) rows.Add(new KeyValuePair<string, string>("Voltage", Verifier.N1(c.Volts.Value) + " V"));
            if (!string.IsNullOrWhiteSpace(c.PartNumber)) rows.Add(new KeyValuePair<string, string>("Part number", c.PartNumber.Trim()));
            // This is the typed original only; an original taken from install history appears
            // under Reported instead.
            if (c.OriginalWh != null) rows.Add(new KeyValuePair<string, string>("Original battery", Fmt.WattHours(c.OriginalWh.Value)));
            return rows;
        }

        /// <summary>What the battery itself says, in the same words.</summary>
        public static List<KeyValuePair<string, string>> Reported(Verdict v)
        {
            // Name, maker, chemistry, design, full charge and cycles always get a row, with "not
            // reported" as a placeholder; the rows after them appear only when their data exists.
            var b = v.Battery;
            var rows = new List<KeyValuePair<string, string>>();
            rows.Add(new KeyValuePair<string, string>("Part name", b.Name ?? "not reported"));
            rows.Add(new KeyValuePair<string, string>("Maker", b.Maker ?? "not reported"));
            // The readable name is followed by the raw code only when the two differ, e.g. "LION"
            // becomes "Li-ion (LION)". Codes that ChemistryName does not know come back unchanged
            // and are shown once.
            rows.Add(new KeyValuePair<string, string>("Chemistry", b.Chemistry == null ? "not reported"
                : Verifier.ChemistryName(b.Chemistry) + (Verifier.ChemistryName(b.Chemistry) != b.Chemistry ? " (" + b.Chemistry + ")" : "")));
            rows.Add(new KeyValuePair<string, string>("Design capacity", Wh(v.DesignWh)));
            // The percentage is added only when both capacities are known.
            rows.Add(new KeyValuePair<string, string>("Full charge now", Wh(v.FullWh) +
                (v.DesignWh.HasValue && v.FullWh.HasValue ? " (" + Fmt.Percent(v.FullWh.Value / v.DesignWh.Value, 0) + " of design)" : "")));
            rows.Add(new KeyValuePair<string, string>("Charge cycles", b.Cycles == null ? "not reported" : b.Cycles.Value.ToString(CultureInfo.InvariantCulture)));
            // Millivolts to volts, e.g. 11400 mV becomes "11.4 V".
            if (b.DesignVoltageMV != null) rows.Add(new KeyValuePair<string, string>("Design voltage", Verifier.N1(b.DesignVoltageMV.Value / 1000.0) + " V"));
            if (b.Manufactured != null) rows.Add(new KeyValuePair<string, string>("Manufactured", b.Manufactured.Value.ToString("MMMM yyyy", CultureInfo.InvariantCulture)));
            // An install date exists only when the install history recorded a battery change.
            if (v.Install != null && v.Install.ChangeFound && v.Install.InstalledOn != null)
            {
                rows.Add(new KeyValuePair<string, string>("Installed", "around " + v.Install.InstalledOn.Value.ToString("d MMM yyyy", CultureInfo.InvariantCulture)));
                if (v.Install.PreviousDesignMWh != null)
                    rows.Add(new KeyValuePair<string, string>("Previous battery", Fmt.WattHours(v.Install.PreviousDesignMWh.Value / 1000.0) + " design"));
            }
            return rows;
        }

        /// <summary>
        /// OrderBy is a stable sort, so checks of the same tone keep the order in which Evaluate
        /// added them: Bad first, then Warn, then Good, then the rest.
        /// </summary>
        static IEnumerable<Check> Ordered(Verdict v)
        {
            return v.Checks.OrderBy(c =>
                c.Tone == Tone.Bad ? 0 : c.Tone == Tone.Warn ? 1 : c.Tone == Tone.Good ? 2 : 3);
        }

        // ----- text ----------------------------------------------------------

        public static string Text(Verdict v, MachineInfo m, DateTime when)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Battery check report");
            sb.AppendLine("Date: " + when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            if (m != null && m.DisplayName != null) sb.AppendLine("Laptop: " + m.DisplayName);
            // The score is the clamped 10–100 value set by Summarize.
            sb.AppendLine($"Result: {v.Heading} (score {v.Score}/100)");
            sb.AppendLine(v.Summary);
            sb.AppendLine();
            sb.AppendLine("What the label or listing says:");
            foreach (var p in Promised(v)) sb.AppendLine("  " + p.Key + ": " + p.Value);
            sb.AppendLine();
            sb.AppendLine("What the battery reports to Windows:");
            foreach (var p in Reported(v)) sb.AppendLine("  " + p.Key + ": " + p.Value);
            sb.AppendLine();
            sb.AppendLine("Checks:");
            foreach (var c in Ordered(v))
            {
                sb.AppendLine("  " + Tag(c.Tone) + " " + c.Title);
                // Nine spaces line the detail up under the title: two spaces, the six-character
                // tag and one space.
                if (!string.IsNullOrEmpty(c.Detail)) sb.AppendLine("         " + c.Detail);
            }
            sb.AppendLine();
            sb.AppendLine("Values are read from the battery's own controller. Serial numbers and personal data are not included.");
            sb.AppendLine("Checked with " + AppInfo.ProductName + " " + AppInfo.Version + ", a free tool from lanmelio.example");
            return sb.ToString();
        }

        // ----- image ---------------------------------------------------------

        public static Bitmap Image(Verdict v, MachineInfo m, DateTime when)
        {
            // Measured first, then drawn at that height, so nothing is cut off.
            using (var t = new Theme(120))
            {
                // Sizes are given as base numbers and passed through the theme's S and F methods,
                // so the whole layout scales with it; the width is fixed and only the height is
                // measured.
                int width = t.S(860);
                int height;
                // Measuring pass: Paint runs with draw false on a throwaway bitmap and returns the
                // height the content needs.
                using (var probe = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(probe)) height = Paint(g, t, width, v, m, when, false);

                // The pixel format has no alpha channel, and the new bitmap is not white until the
                // Clear below, so the page background depends on that call.
                var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    Paint(g, t, width, v, m, when, true);
                }
                // The caller owns the returned bitmap and must dispose it, as Export does.
                return bmp;
            }
        }

        /// <summary>
        /// Returns the total page height: everything laid out, the footer note and a bottom margin
        /// equal to the side padding. With draw false, no drawing call is made but every
        /// measurement still runs.
        /// </summary>
        static int Paint(Graphics g, Theme t, int width, Verdict v, MachineInfo m, DateTime when, bool draw)
        {
            Ui.Smooth(g);
            int pad = t.S(32);
            int w = width - pad * 2;

            if (draw)
            {
                using (var head = new SolidBrush(Palette.Page))
                    g.FillRectangle(head, 0, 0, width, t.S(96));
                Ui.Mark(g, new RectangleF(pad, t.S(24), t.F(48), t.F(48)), MainWindow.AppMark);
                Ui.TextAt(g, "Battery check report", t.AppTitle, Palette.Text, pad + t.S(62), t.S(24));
                Ui.TextAt(g, AppInfo.ProductName + "  ·  " + when.ToString("d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture)
                    + (m != null && m.DisplayName != null ? "  ·  " + m.DisplayName : ""),
                    t.Small, Palette.Muted, pad + t.S(62), t.S(54));
            }
            // The header is a fixed 96 high, so y starts past it in both passes.
            int y = t.S(96) + t.S(22);

            // The verdict band.
            int summaryH = Ui.WrappedHeight(v.Summary, t.Body, w - t.S(160));
            // The band is at least 84 units tall. Otherwise it is the heading's line height, 8,
            // the wrapped summary and 32. The summary wraps 160 units narrower than the band to
            // leave room for the score on the right.
            int band = Math.Max(t.S(84), Ui.Measure("Ag", t.Big).Height + t.S(8) + summaryH + t.S(32));
            if (draw)
            {
                var r = new RectangleF(pad, y, w, band);
                Ui.Fill(g, Palette.Soft(v.Tone), r, t.F(12));
                Ui.Stroke(g, Palette.Line(v.Tone), 1, r, t.F(12));
                Ui.TextAt(g, v.Heading, t.Big, Palette.Ink(v.Tone), pad + t.S(18), y + t.S(14));
                // The summary starts 6 units below the heading line, which itself sits 14 units
                // into the band.
                Ui.Wrapped(g, v.Summary, t.Body, Palette.Text,
                    new Rectangle(pad + t.S(18), y + t.S(14) + Ui.Measure("Ag", t.Big).Height + t.S(6), w - t.S(160), summaryH));

                var sc = v.Score + "/100";
                var sz = Ui.Measure(sc, t.Big);
                // The score is right-aligned to 18 units inside the band's right edge, and "score"
                // is right-aligned beneath it.
                Ui.TextAt(g, sc, t.Big, Palette.Ink(v.Tone), pad + w - t.S(18) - sz.Width, y + t.S(14));
                var small = Ui.Measure("score", t.Small);
                Ui.TextAt(g, "score", t.Small, Palette.Muted, pad + w - t.S(18) - small.Width, y + t.S(14) + sz.Height);
            }
            // Both passes advance y past the band, so the measured height matches the drawn one.
            y += band + t.S(24);

            // Two columns of facts.
            int colW = (w - t.S(24)) / 2;
            // Both columns start at the same y, each 24 units narrower than half the width, which
            // leaves a 24-unit gap between them.
            int left = Column(g, t, draw, "WHAT WAS PROMISED", Promised(v), pad, y, colW);
            int right = Column(g, t, draw, "WHAT THE BATTERY REPORTS", Reported(v), pad + colW + t.S(24), y, colW);
            // The section ends below whichever column ran longer.
            y = Math.Max(left, right) + t.S(18);

            // Checks.
            if (draw) Ui.TextAt(g, "CHECKS", t.Label, Palette.Muted, pad, y);
            y += Ui.Measure("A", t.Label).Height + t.S(10);

            int rowX = pad + t.S(34);
            int rowW = w - t.S(34);
            foreach (var c in Ordered(v))
            {
                // "Ag" is measured so the line height covers both ascenders and descenders.
                int th = Ui.Measure("Ag", t.BodyBold).Height;
                // A check without detail adds no height; otherwise its wrapped detail plus 2 units
                // is added.
                int dh = string.IsNullOrEmpty(c.Detail) ? 0 : Ui.WrappedHeight(c.Detail, t.Small, rowW) + t.S(2);
                if (draw)
                {
                    Ui.StatusIcon(g, c.Tone, new RectangleF(pad, y + t.F(1), t.F(22), t.F(22)));
                    Ui.TextFit(g, c.Title, t.BodyBold, Palette.Text, rowX, y + t.S(1), rowW);
                    if (dh > 0) Ui.Wrapped(g, c.Detail, t.Small, Palette.Muted, new Rectangle(rowX, y + th + t.S(3), rowW, dh));
                }
                // Each row is at least 24 units tall, enough for the 22-unit icon. A row grows
                // with title and detail, then is followed by a 12-unit gap.
                y += Math.Max(t.S(24), th + t.S(3) + dh) + t.S(12);
            }
            y += t.S(6);

            var note = "Values are read from the battery's own controller. Serial numbers and personal data are not included. Made with the free " + AppInfo.ProductName + " from lanmelio.example.";
            int noteH = Ui.WrappedHeight(note, t.Small, w);
            if (draw)
            {
                using (var line = new Pen(Palette.Border, 1f))
                    g.DrawLine(line, pad, y, pad + w, y);
                Ui.Wrapped(g, note, t.Small, Palette.Faint, new Rectangle(pad, y + t.S(12), w, noteH));
            }
            // The note starts 12 units below the separator line, so the height adds those 12, the
            // note and the bottom padding.
            return y + t.S(12) + noteH + pad;
        }

        /// <summary>
        /// Lays out one column of label/value rows from (x, y) and returns the y below its last
        /// row; with draw false it only measures.
        /// </summary>
        static int Column(Graphics g, Theme t, bool draw, string heading, List<KeyValuePair<string, string>> rows, int x, int y, int w)
        {
            if (draw) Ui.TextAt(g, heading, t.Label, Palette.Muted, x, y);
            y += Ui.Measure("A", t.Label).Height + t.S(10);
            // The key column is as wide as the widest key plus 14, but never more than half the
            // column. DefaultIfEmpty(0) keeps Max from throwing on an empty list.
            int keyW = Math.Min(w / 2, (rows.Select(r => Ui.Measure(r.Key, t.Body).Width).DefaultIfEmpty(0).Max()) + t.S(14));
            foreach (var r in rows)
            {
                // Each row is at least one body line tall, so an empty value still advances y.
                int valH = Math.Max(Ui.WrappedHeight(r.Value, t.BodyBold, w - keyW), Ui.Measure("Ag", t.Body).Height);
                if (draw)
                {
                    // The key is fitted 8 units narrower than its column to keep a gap before the
                    // value.
                    Ui.TextFit(g, r.Key, t.Body, Palette.Muted, x, y, keyW - t.S(8));
                    Ui.Wrapped(g, r.Value, t.BodyBold, Palette.Text, new Rectangle(x + keyW, y, w - keyW, valH));
                }
                y += valH + t.S(8);
            }
            return y;
        }

        /// <summary>
        /// Only the date goes into the name and no extension is added, so two reports from one day
        /// share a name.
        /// </summary>
        public static string DefaultFileName(DateTime when)
        {
            return "battery-check-" + when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes fixed names inside dir, report.txt and report.png, replacing earlier files of
        /// those names.
        /// </summary>
        public static void Export(string dir, Verdict v, MachineInfo m, DateTime when)
        {
            System.IO.Directory.CreateDirectory(dir);
            // UTF8Encoding(true) writes a byte-order mark, so editors read non-ASCII names from
            // the battery as UTF-8.
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "report.txt"), Text(v, m, when), new UTF8Encoding(true));
            using (var bmp = Image(v, m, when))
                bmp.Save(System.IO.Path.Combine(dir, "report.png"), ImageFormat.Png);
        }
    }
}
