/*
 * A card with four text boxes for the seller's claimed capacity, voltage, part number and
 * old-battery Wh. Typing restarts a 300 ms timer whose tick raises Changed once, while Enter
 * raises it at once. Read and Load map box texts to a Claim by position, so the constructor's Add
 * order ties each box to its property. The boxes are borderless: the card paints their frames,
 * labels, an intro and an optional toned note, and BoxRect drives both painting and placement.
 * With more than one battery, buttons at the top right raise BatteryPicked with a zero-based
 * index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.NewBattery
{
    internal sealed class ClaimCard : CardBase
    {
        /// <summary>
        /// Win32 SendMessage overload with a string lParam, used only to set the grey cue text
        /// shown in an empty box.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        private const int EM_SETCUEBANNER = 0x1501;

        private const string Intro = "Type what the battery label or the seller's listing says. Only the capacity is needed; the rest makes the check sharper.";

        /// <summary>
        /// Holds a box together with its label and cue text; the label is painted by the card, not
        /// shown by a Label control.
        /// </summary>
        private sealed class Field
        {
            public string Label;
            public string Cue;
            public TextBox Box;
        }

        private readonly List<Field> fields = new List<Field>();
        private readonly List<FlatButton> batteryButtons = new List<FlatButton>();
        /// <summary>
        /// Merges a burst of keystrokes into one Changed event; it is disposed in Dispose.
        /// </summary>
        private readonly Timer debounce;
        /// <summary>
        /// True while Load writes texts, so those programmatic changes don't start the timer.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Text and tone of the line painted under the boxes; null or empty hides it and makes
        /// NoteHeight zero.
        /// </summary>
        private string note;
        private Tone noteTone;

        public ClaimCard(Theme t) : base(t)
        {
            Title = "What the seller promised";

            // The order of these calls fixes the indexes 0 to 3 used by Read, Load and
            // FocusCapacity; the last argument becomes the box's MaxLength.
            Add("CAPACITY", "e.g. 4400 mAh or 50 Wh", 16);
            Add("VOLTAGE", "e.g. 11.4 V", 10);
            Add("PART NUMBER (OPTIONAL)", "from the label", 30);
            Add("ORIGINAL BATTERY (OPTIONAL)", "Wh of the old battery", 12);

            debounce = new Timer();
            debounce.Interval = 300;
            debounce.Tick += delegate { debounce.Stop(); if (Changed != null) Changed(); };
        }

        public event Action Changed;
        public event Action<int> BatteryPicked;

        private void Add(string label, string cue, int max)
        {
            var f = new Field();
            f.Label = label;
            f.Cue = cue;
            f.Box = new TextBox();
            f.Box.BorderStyle = BorderStyle.None;
            f.Box.BackColor = Color.White;
            f.Box.ForeColor = Palette.Text;
            f.Box.MaxLength = max;
            f.Box.AccessibleName = label;
            // The cue is sent once the handle exists, because the message needs a live handle and
            // a recreated handle would lose it; wParam 1 keeps the cue visible while the box has
            // focus.
            f.Box.HandleCreated += delegate { SendMessage(f.Box.Handle, EM_SETCUEBANNER, (IntPtr)1, f.Cue); };
            // Each edit restarts the timer, so Changed fires 300 ms after the last keystroke
            // rather than once per key.
            f.Box.TextChanged += delegate
            {
                if (loading) return;
                debounce.Stop();
                debounce.Start();
            };
            // Repaints the card so PaintContent can switch the frame to the focused colour and
            // width.
            f.Box.GotFocus += delegate { Invalidate(); };
            f.Box.LostFocus += delegate { Invalidate(); };
            f.Box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    // Enter skips the wait: the pending tick is cancelled and Changed is raised
                    // now, and the key is kept from reaching the box.
                    e.SuppressKeyPress = true;
                    debounce.Stop();
                    if (Changed != null) Changed();
                }
            };
            Controls.Add(f.Box);
            fields.Add(f);
        }

        /// <summary>
        /// Returns the raw, unparsed texts; interpreting them is left to whoever reads the Claim.
        /// </summary>
        public Claim Read()
        {
            var c = new Claim();
            c.CapacityText = fields[0].Box.Text;
            c.VoltageText = fields[1].Box.Text;
            c.PartNumber = fields[2].Box.Text;
            c.OriginalText = fields[3].Box.Text;
            return c;
        }

        /// <summary>
        /// A null claim clears every box. Select(0, 0) afterwards puts each caret at the start with
        /// nothing selected.
        /// </summary>
        public void Load(Claim c)
        {
            loading = true;
            fields[0].Box.Text = c != null ? c.CapacityText ?? "" : "";
            fields[1].Box.Text = c != null ? c.VoltageText ?? "" : "";
            fields[2].Box.Text = c != null ? c.PartNumber ?? "" : "";
            fields[3].Box.Text = c != null ? c.OriginalText ?? "" : "";
            loading = false;
            foreach (Field f in fields) f.Box.Select(0, 0);
        }

        public void SetNote(string text, Tone tone)
        {
            // Skips the repaint when neither text nor tone changed, so callers can call this on
            // every update.
            if (text == note && tone == noteTone) return;
            note = text;
            noteTone = tone;
            Invalidate();
        }

        public void FocusCapacity() { fields[0].Box.Focus(); }

        /// <summary>
        /// Rebuilds the buttons from scratch on each call, disposing the old ones. With a count of
        /// 0 or 1 no buttons are shown; otherwise button i reads "Battery i+1" and only the
        /// selected index gets the primary style, e.g. count 3, selected 1 gives Secondary,
        /// Primary, Secondary.
        /// </summary>
        public void SetBatteries(int count, int selected)
        {
            foreach (FlatButton b in batteryButtons) { Controls.Remove(b); b.Dispose(); }
            batteryButtons.Clear();
            if (count <= 1) { LayoutChildren(); Invalidate(); return; }
            for (int i = 0; i < count; i++)
            {
                var b = new FlatButton(T, "Battery " + (i + 1), i == selected ? ButtonKind.Primary : ButtonKind.Secondary);
                b.Compact = true;
                // Copies the loop variable so each handler reports its own index instead of the
                // final value of i.
                int index = i;
                b.Click += delegate { if (BatteryPicked != null) BatteryPicked(index); };
                AddButton(b);
                batteryButtons.Add(b);
            }
            LayoutChildren();
            Invalidate();
        }

        private int Columns(int width)
        {
            // Two columns below 820 scaled pixels, otherwise four, so the four fields take two
            // rows or one.
            return width < T.S(820) ? 2 : 4;
        }

        /// <summary>
        /// One line of body text plus 18 scaled pixels of padding.
        /// </summary>
        private int BoxHeight { get { return Ui.Measure("Ag", T.Body).Height + T.S(18); } }
        private int LabelHeight { get { return Ui.Measure("A", T.Label).Height; } }
        private int IntroHeight(int inner)
        {
            return Ui.WrappedHeight(Intro, T.Small, inner);
        }

        private int NoteHeight(int inner)
        {
            if (String.IsNullOrEmpty(note)) return 0;
            // The note wraps in the inner width minus 24 for the icon, plus 12 pixels of spacing.
            return Ui.WrappedHeight(note, T.Small, inner - T.S(24)) + T.S(12);
        }

        /// <summary>
        /// Vertical space of one field row: label, 6 gap, box, 14 gap.
        /// </summary>
        private int FieldBlock { get { return LabelHeight + T.S(6) + BoxHeight + T.S(14); } }

        /// <summary>
        /// Adds up the same parts that BoxRect and PaintContent place. With four fields, 2 columns
        /// give rows = (4 + 1) / 2 = 2 and 4 columns give (4 + 3) / 4 = 1. The inner width is held
        /// at no less than 200 scaled pixels when measuring text wrap.
        /// </summary>
        public override int MeasureHeight(int width)
        {
            int inner = Math.Max(T.S(200), width - Pad * 2);
            int cols = Columns(width);
            int rows = (fields.Count + cols - 1) / cols;
            int fieldsHeight = rows * FieldBlock;
            return Pad + TitleHeight + IntroHeight(inner) + T.S(14) + fieldsHeight + NoteHeight(inner) + Pad - T.S(8);
        }

        /// <summary>
        /// Returns the painted frame of field i; the text box sits inside it. Example at scale 1
        /// with inner 600 and two columns: w = (600 - 14) / 2 = 293, so field 3 lands in col 1, row
        /// 1, at x = Pad + 307.
        /// </summary>
        private Rectangle BoxRect(int i)
        {
            int cols = Columns(Width);
            int gap = T.S(14);
            int inner = Width - Pad * 2;
            int w = (inner - gap * (cols - 1)) / cols;
            int col = i % cols;
            int row = i / cols;
            int top = Pad + TitleHeight + IntroHeight(inner) + T.S(14) + row * FieldBlock + LabelHeight + T.S(6);
            return new Rectangle(Pad + col * (w + gap), top, w, BoxHeight);
        }

        protected override void LayoutChildren()
        {
            if (fields.Count == 0) return;
            for (int i = 0; i < fields.Count; i++)
            {
                TextBox box = fields[i].Box;
                // Reassigns the font only when it is a different object, such as after a theme
                // change.
                if (!ReferenceEquals(box.Font, T.Body)) box.Font = T.Body;
                Rectangle r = BoxRect(i);
                int h = box.PreferredHeight;
                // Insets the box 12 scaled pixels from each side of the frame, centres it
                // vertically by its preferred height, and keeps it at least 40 wide.
                box.SetBounds(r.Left + T.S(12), r.Top + (r.Height - h) / 2, Math.Max(T.S(40), r.Width - T.S(24)), h);
            }
            // Buttons are placed right to left from the right padding, 6 apart, so the last
            // battery ends at the right edge; the row sits 8 above the padding line.
            int x = Width - Pad;
            for (int i = batteryButtons.Count - 1; i >= 0; i--)
            {
                FlatButton b = batteryButtons[i];
                b.SetTheme(T);
                b.Compact = true;
                x -= b.Width;
                b.Location = new Point(x, Pad - T.S(8));
                x -= T.S(6);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int inner = Width - Pad * 2;
            int top = Pad + TitleHeight;
            int introH = IntroHeight(inner);
            Ui.Wrapped(g, Intro, T.Small, Palette.Muted, new Rectangle(Pad, top, inner, introH));

            for (int i = 0; i < fields.Count; i++)
            {
                Rectangle r = BoxRect(i);
                // The label goes above the box, in the space FieldBlock reserves for it.
                Ui.TextFit(g, fields[i].Label, T.Label, Palette.Muted, r.Left, r.Top - LabelHeight - T.S(6), r.Width);
                // The half-pixel offset and one-pixel shrink keep a 1-pixel stroke on whole
                // pixels.
                var border = new RectangleF(r.X + .5f, r.Y + .5f, r.Width - 1, r.Height - 1);
                bool focused = fields[i].Box.Focused;
                Ui.Fill(g, Color.White, border, T.F(8));
                Ui.Stroke(g, focused ? Palette.Indigo : Palette.Border, focused ? Math.Max(1.5f, T.F(1.6)) : 1f, border, T.F(8));
            }

            if (!String.IsNullOrEmpty(note))
            {
                // The last field is in the bottom row for both column counts, so the note starts
                // 14 below that row.
                Rectangle last = BoxRect(fields.Count - 1);
                int y = last.Bottom + T.S(14);
                // Neutral uses the muted colour and other tones use Palette.Ink; the glyph is a
                // warning only for Warn, and is drawn only when the theme has an icon font.
                Color ink = noteTone == Tone.Neutral ? Palette.Muted : Palette.Ink(noteTone);
                if (T.Icons != null)
                    Ui.TextAt(g, noteTone == Tone.Warn ? Glyphs.Warning : Glyphs.Info, T.Icons, ink, Pad, y + T.S(1));
                Ui.Wrapped(g, note, T.Small, ink, new Rectangle(Pad + T.S(24), y, inner - T.S(24), Ui.WrappedHeight(note, T.Small, inner - T.S(24))));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) debounce.Dispose();
            base.Dispose(disposing);
        }
    }
}
