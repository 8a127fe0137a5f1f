/*
 * Builds a card that draws one horizontal bar per capacity figure taken from a Verdict: the label
 * claim, the design capacity, the full-charge capacity and, when present, the capacity of the
 * battery being replaced. Set rebuilds the bar list and a headline with its tone, then calls
 * Invalidate so the next paint picks them up. MeasureHeight and PaintContent both use
 * HeadlineHeight and RowHeight, so the height reserved matches the rows drawn. A bar with no value
 * shows an empty track and its Missing text instead of a number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.NewBattery
{
    /// <summary>
    /// The bar chart that settles it: the capacity on the label, the capacity the battery was built for,
    /// and what it holds now. A bar per figure, scaled to the biggest, so "68 Wh" next to a bar that is
    /// 18 Wh long is a sentence you do not need to translate.
    /// </summary>
    internal sealed class CapacityCard : CardBase
    {
        /// <summary>
        /// Rebuilt on every Set; its count drives the card height in MeasureHeight.
        /// </summary>
        private readonly List<Bar> bars = new List<Bar>();
        private string headline;
        private Tone headlineTone;

        private sealed class Bar
        {
            public string Label;
            public string Caption;
            /// <summary>
            /// Null means the figure is unknown, and the row then prints Missing instead of a
            /// number.
            /// </summary>
            public double? Wh;
            public Color Color;
            public string Missing;
        }

        public CapacityCard(Theme t) : base(t)
        {
            Title = "Capacity: promised vs real";
        }

        public void Set(Verdict v)
        {
            bars.Clear();
            bars.Add(new Bar { Label = "On the label", Caption = "what you were promised", Wh = v.ClaimWh, Color = Palette.Indigo, Missing = "type it above" });
            bars.Add(new Bar { Label = "Built for", Caption = "design capacity in the battery", Wh = v.DesignWh, Color = ToneColor(v.DesignTone), Missing = "not reported" });
            bars.Add(new Bar { Label = "Holds now", Caption = "full-charge capacity", Wh = v.FullWh, Color = ToneColor(v.FullTone), Missing = "not reported" });
            // The fourth row is added only when the verdict carries an original capacity, so the
            // card has three or four rows.
            if (v.OriginalWh != null)
            {
                bars.Add(new Bar { Label = v.OriginalLabel, Caption = "what it replaces", Wh = v.OriginalWh, Color = Palette.Faint, Missing = "" });
            }

            if (v.ClaimWh != null && v.FullWh != null)
            {
                double ratio = v.FullWh.Value / v.ClaimWh.Value;
                // Only the printed percentage is capped at 9.99, so a tiny or zero label figure
                // cannot print a huge number; the tone below still uses the uncapped ratio.
                headline = "It holds " + Fmt.WattHours(v.FullWh.Value) + ": " + Fmt.Percent(Math.Min(ratio, 9.99), 0) + " of the " + Fmt.WattHours(v.ClaimWh.Value) + " promised.";
                // At 0.92 or above the tone is Good, from 0.82 it is Warn, and below that it is
                // Bad. For example, 49.87 Wh held against 68 Wh promised gives 0.73, which is Bad.
                headlineTone = ratio >= 0.92 ? Tone.Good : (ratio >= 0.82 ? Tone.Warn : Tone.Bad);
            }
            else if (v.FullWh != null)
            {
                headline = "It holds " + Fmt.WattHours(v.FullWh.Value) + " when full. Type the label capacity to compare.";
                headlineTone = Tone.Neutral;
            }
            else
            {
                headline = "This battery does not report its capacity to Windows.";
                headlineTone = Tone.Warn;
            }

            Invalidate();
        }

        /// <summary>
        /// Neutral and Info both map to Sky; every other tone takes its colour from Palette.Of.
        /// </summary>
        private static Color ToneColor(Tone t)
        {
            switch (t)
            {
                case Tone.Neutral:
                case Tone.Info:
                    return Palette.Sky;
                default: return Palette.Of(t);
            }
        }

        private int RowHeight { get { return T.S(46); } }

        private int HeadlineHeight(int inner)
        {
            // Before the first Set the headline is null and is measured as an empty string.
            return Ui.WrappedHeight(headline ?? "", T.BodyBold, inner) + T.S(14);
        }

        public override int MeasureHeight(int width)
        {
            // The inner width never drops below T.S(200), even on a narrow card.
            int inner = Math.Max(T.S(200), width - Pad * 2);
            return Pad + TitleHeight + HeadlineHeight(inner) + bars.Count * RowHeight + Pad - T.S(10);
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Width - Pad * 2;
            int y = Pad + TitleHeight;

            int hh = HeadlineHeight(inner);
            Ui.Wrapped(g, headline ?? "", T.BodyBold, headlineTone == Tone.Neutral ? Palette.Text : Palette.Ink(headlineTone), new Rectangle(Pad, y, inner, hh));
            y += hh;

            // The scale is the largest known value, at least 10, plus 8% headroom. With 68, 51.28
            // and 49.87 Wh the scale is 73.44, so the 49.87 bar fills about 68% of its track.
            double max = Math.Max(10, bars.Where(b => b.Wh != null).Select(b => b.Wh.Value).DefaultIfEmpty(10).Max()) * 1.08;
            // The label column is a third of the inner width, kept between T.S(150) and T.S(210).
            int labelW = Math.Min(T.S(210), Math.Max(T.S(150), inner / 3));
            // The number column fits the widest right-hand text plus T.S(14), so the bars end
            // before the numbers start.
            int numW = T.S(14) + bars.Select(b => b.Wh == null ? Ui.Measure(b.Missing ?? "", T.Small).Width : Ui.Measure(Fmt.WattHours(b.Wh.Value), T.BodyBold).Width).DefaultIfEmpty(T.S(60)).Max();
            int barX = Pad + labelW;
            int barW = Math.Max(T.S(60), inner - labelW - numW);

            foreach (Bar b in bars)
            {
                Ui.TextFit(g, b.Label, T.BodyBold, Palette.Text, Pad, y, labelW - T.S(10));
                Ui.TextFit(g, b.Caption, T.Small, Palette.Muted, Pad, y + T.S(20), labelW - T.S(10));

                RectangleF track = new RectangleF(barX, y + T.F(9), barW, T.F(14));
                if (b.Wh != null)
                {
                    Ui.Bar(g, track, b.Wh.Value / max, b.Color, Palette.Track);
                    string num = Fmt.WattHours(b.Wh.Value);
                    Size sz = Ui.Measure(num, T.BodyBold);
                    // Numbers are right-aligned to the card's inner edge, whatever their width.
                    Ui.TextAt(g, num, T.BodyBold, Palette.Text, Width - Pad - sz.Width, y + T.S(4));
                }
                else
                {
                    // A zero fraction draws just the empty track, keeping every row the same
                    // shape.
                    Ui.Bar(g, track, 0, b.Color, Palette.Track);
                    Size sz = Ui.Measure(b.Missing, T.Small);
                    Ui.TextAt(g, b.Missing, T.Small, Palette.Faint, Width - Pad - sz.Width, y + T.S(7));
                }

                y += RowHeight;
            }
        }
    }
}
