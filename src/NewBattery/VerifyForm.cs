/*
 * Reads the laptop's battery data, compares it with the capacity, voltage and part details the
 * user types, and shows the result as a set of cards. MainWindow gets a Snapshot either from
 * BatteryReader.Collect through RunAsync or from Demo.Create, keeps it in snap, and reruns
 * Evaluate whenever the claim card or the chosen battery changes. Evaluate turns the battery,
 * install info and claim into one Verdict and refills every card from it. That Verdict stays in a
 * field, so Copy and Save report what is on screen. Program either opens the window or, with
 * --export, evaluates the first battery without any window and writes report files to a folder,
 * returning an exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.NewBattery
{
    // Main form: pick the laptop's battery, type what the label or listing claims, and read
    // whether battery and listing agree.
    sealed class MainWindow : AppWindow
    {
        public static readonly MarkStyle AppMark = MarkStyle.NewBattery;
        const string SitePath = "/apps/new-battery-verifier";

        readonly NoticeCard notice;
        readonly ClaimCard claimCard;
        readonly ScoreCard score;
        readonly CapacityCard capacity;
        readonly ItemsCard checks;
        readonly KeyValueCard facts;
        readonly ItemsCard next;
        readonly CtaCard cta;
        readonly ToolsCard tools;
        readonly FlatButton copyButton;
        readonly Timer copiedTimer;

        /// <summary>
        /// Set by --demo or by the Show demo action, and never cleared afterwards, so from then on
        /// Start, and with it Refresh and F5, reloads sample data instead of reading the hardware.
        /// </summary>
        bool demo;
        string demoCase;
        /// <summary>
        /// Null until the first successful read, and set back to null when no battery is found;
        /// Evaluate, CopyReport and SaveReport all do nothing while it is null.
        /// </summary>
        Snapshot snap;
        /// <summary>
        /// Index into snap.Batteries. It is clamped to 0 in Collected when the new snapshot has
        /// fewer batteries, and clamped again with Math.Min in Evaluate.
        /// </summary>
        int selected;
        /// <summary>
        /// The last Verdict shown on screen, which Copy and Save export; it is cleared together
        /// with snap when no battery is found.
        /// </summary>
        Verdict verdict;

        public MainWindow(string[] args) : base(AppMark)
        {
            demo = KitProgram.HasFlag(args, "--demo");
            // Any value other than the genuine case falls back to the suspicious sample once
            // LoadDemo compares it.
            demoCase = KitProgram.Option(args, "--demo-case") ?? Demo.Suspicious;
            InitialSize = new Size(1180, 800);
            PrivacyText = "The app reads the battery's capacity, cycle count, chemistry, maker and part name "
                        + "from Windows on this PC. It never reads the battery's serial number, your user or "
                        + "computer name, and it sends nothing anywhere. Reports are saved or copied only when "
                        + "you click Save or Copy. Links open lanmelio.com in your browser with the laptop model "
                        + "and battery part number.";

            copyButton = AddHeaderButton("Copy report", Glyphs.Copy, ButtonKind.Secondary,
                "Copy the report for the seller as text", CopyReport);
            AddHeaderButton("Save report", Glyphs.Save, ButtonKind.Secondary,
                "Save the report as an image (PNG) or text file", SaveReport);
            AddHeaderButton("Refresh", Glyphs.Refresh, ButtonKind.Secondary,
                "Read the battery again (F5)", Start);
            AddStandardButtons(SitePath);

            notice = new NoticeCard(T);
            claimCard = new ClaimCard(T);
            // Edits re-evaluate with show set to false, so the existing cards are refilled and
            // laid out again rather than rebuilt as a new card list.
            claimCard.Changed += delegate { Evaluate(false); };
            // The claim card's battery buttons are refreshed with the new index before the verdict
            // is recomputed for that battery.
            claimCard.BatteryPicked += delegate(int i)
            {
                selected = i;
                claimCard.SetBatteries(snap.Batteries.Count, selected);
                Evaluate(false);
            };
            // The spans pair up to 12 per row (4+8 and 5+7), and checks and the call-to-action
            // card take 12 alone.
            score = new ScoreCard(T, "Verdict"); score.Span = 4;
            capacity = new CapacityCard(T); capacity.Span = 8;
            checks = new ItemsCard(T, "Checks"); checks.Span = 12;
            facts = new KeyValueCard(T, "What the battery reports"); facts.Span = 5;
            next = new ItemsCard(T, "What to do next"); next.Span = 7;
            cta = new CtaCard(T); cta.Span = 12;
            tools = new ToolsCard(T, this);

            // Puts the Copy button's label back to "Copy report" 1.8 seconds after a successful
            // copy.
            copiedTimer = new Timer();
            copiedTimer.Interval = 1800;
            copiedTimer.Tick += delegate { copiedTimer.Stop(); Header.Relabel(copyButton, "Copy report"); };
        }

        protected override void OnShown(EventArgs e) { base.OnShown(e); Start(); }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks F5 as handled, so it refreshes whichever control has focus and
            // goes no further.
            if (keyData == Keys.F5) { Start(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // --- Loading ---
        void Start()
        {
            if (demo) { LoadDemo(demoCase); return; }
            SetSubtitle("Reading the battery…");
            ShowBusy("Reading the battery", "Capacity, cycles and specs straight from the battery. This takes a few seconds.");
            // Collect is the work delegate. Its Snapshot goes to Collected, and any exception goes
            // to the third delegate, which logs it and shows a message with a retry action.
            RunAsync(
                delegate { return BatteryReader.Collect(); },
                Collected,
                delegate(Exception ex)
                {
                    KitProgram.LogError(ex);
                    ShowMessage(Tone.Bad, "Could not read the battery", ex.Message)
                        .AddAction("Try again", ButtonKind.Primary, Glyphs.Refresh, Start);
                    Relayout();
                });
        }

        void Collected(Snapshot s)
        {
            // With no battery, verdict is cleared together with snap so the export buttons stay
            // inert. The explanation checks for a virtual machine first, then a non-laptop, and
            // otherwise uses the generic text.
            if (s.Batteries.Count == 0)
            {
                snap = null;
                verdict = null;
                SetSubtitle((s.Machine == null ? "This PC" : s.Machine.DisplayName) + " · no battery");
                bool vm = s.Machine != null && s.Machine.IsVirtualMachine;
                string why = vm ? "This looks like a virtual machine, which has no battery of its own."
                    : (s.Machine != null && !s.Machine.IsLaptop) ? "This looks like a desktop PC."
                    : "Windows reports no battery on this PC.";
                MessageCard message = ShowMessage(Tone.Info, "No laptop battery found", why
                    + " Put the new battery in your laptop, start it and open this app there: it reads the capacity, "
                    + "cycle count and specs straight from the battery and compares them with the label. To see "
                    + "how the check works, open the demo with a sample battery.");
                message.AddAction("Show demo", ButtonKind.Primary, Glyphs.Play, delegate { demo = true; demoCase = Demo.Suspicious; Start(); });
                message.AddAction("Try again", ButtonKind.Secondary, Glyphs.Refresh, Start);
                Relayout();
                // Evaluate is skipped on this path, so ContentReady has to be called here.
                ContentReady();
                return;
            }

            // A typed claim survives a Refresh of real data, but a claim from the first read or
            // from demo data is not carried over.
            bool keepClaim = snap != null && !snap.IsDemo;
            // The claim is read before snap is replaced, while the card still shows the previous
            // values.
            Claim prior = keepClaim ? claimCard.Read() : null;
            snap = s;
            // Example: battery 2 was selected (index 1), and the new read finds one battery, so
            // selection returns to index 0.
            if (selected >= s.Batteries.Count) selected = 0;
            claimCard.SetBatteries(s.Batteries.Count, selected);
            claimCard.Load(prior);
            Evaluate(true);
        }

        void LoadDemo(string kind)
        {
            // Matching is case-insensitive; anything that is not the genuine case becomes the
            // suspicious sample.
            demoCase = string.Equals(kind, Demo.Genuine, StringComparison.OrdinalIgnoreCase) ? Demo.Genuine : Demo.Suspicious;
            snap = Demo.Create(demoCase);
            selected = 0;
            // Demo snapshots are treated as having exactly one battery.
            claimCard.SetBatteries(1, 0);
            claimCard.Load(Demo.ClaimFor(demoCase));
            Evaluate(true);
        }

        MachineInfo Machine { get { return snap == null ? null : snap.Machine; } }

        // --- Evaluation and display ---
        void Evaluate(bool show)
        {
            if (snap == null || snap.Batteries.Count == 0) return;
            BatteryInfo b = snap.Batteries[Math.Min(selected, snap.Batteries.Count - 1)];
            InstallInfo inst = snap.Install;
            Claim claim = claimCard.Read();
            verdict = Verifier.Evaluate(b, inst, claim, snap.Taken);
            Verdict v = verdict;

            string model = Machine == null ? null : Machine.DisplayName;
            // Example: a second battery chosen on a two-battery laptop gives "<model> · battery 2
            // of 2". Demo data adds " · demo".
            SetSubtitle((model ?? "This laptop")
                + (snap.Batteries.Count > 1 ? " · battery " + (selected + 1) + " of " + snap.Batteries.Count : "")
                + (snap.IsDemo ? " · demo" : ""));

            // A demo gets a warning notice whose action swaps to the other sample. More than one
            // battery gets an info notice. Otherwise the notice is set with no text, and later
            // checks of HasContent leave it out of the card list.
            if (snap.IsDemo)
            {
                bool genuine = snap.DemoCase == Demo.Genuine;
                notice.Set(Tone.Warn, "Demo data — a sample " + (model ?? "laptop") + " with "
                    + (genuine ? "a genuine new battery" : "a suspicious \"new\" battery")
                    + ". Edit the fields to see how the checks react.",
                    genuine ? "Show a suspicious battery" : "Show a genuine battery",
                    delegate { LoadDemo(genuine ? Demo.Suspicious : Demo.Genuine); });
            }
            else if (snap.Batteries.Count > 1)
            {
                notice.Set(Tone.Info, "This laptop has " + snap.Batteries.Count
                    + " batteries. Pick the new one with the Battery buttons in the first card.", null, null);
            }
            else notice.Set(Tone.Neutral, null, null, null);

            claimCard.SetNote(v.ClaimNote, v.ClaimNoteTone);
            score.Set(v.Score, null, v.ShortHeading, v.Tone, v.Summary);
            capacity.Set(v);

            checks.TitleNote = Summary(v);
            // Sorts Bad first, then Warn, then Good, then everything else. OrderBy is stable, so
            // checks of the same tone keep the order the Verifier gave them.
            checks.SetItems(v.Checks.OrderBy(delegate(Check c)
            {
                return c.Tone == Tone.Bad ? 0 : c.Tone == Tone.Warn ? 1 : c.Tone == Tone.Good ? 2 : 3;
            }).Select(ToItem));

            // Rows are cleared first, because Evaluate runs on every edit and would otherwise add
            // duplicates.
            facts.Clear();
            foreach (KeyValuePair<string, string> kv in Report.Reported(v))
                facts.Add(kv.Key, kv.Value, FactTone(kv.Key, v));
            // Example: 87 percent while on AC shows "87%, plugged in". When OnAc is null, only
            // "87%" is shown.
            if (b.ChargePercent != null) facts.Add("Charge now", b.ChargePercent.Value + "%"
                + (b.OnAc == true ? ", plugged in" : (b.OnAc == false ? ", on battery" : "")));
            // The serial number identifies the exact pack, so the app deliberately does not collect it.
            // Say so in the report rather than leaving a field the seller expects to be filled blank
            // without comment.
            facts.Add("Serial number", "not read (privacy)");

            next.SetItems(NextSteps(v));

            // The part number and Wh are captured now, so the link always uses the values from the
            // latest evaluation. The battery's design Wh wins over the claimed Wh.
            string pn = Verifier.PartNumberForLink(b, claim);
            double? wh = v.DesignWh ?? v.ClaimWh;
            // A Bad verdict changes only the heading and text. In both branches the secondary
            // label is null when the machine has no FriendlyModel.
            if (v.Tone == Tone.Bad)
            {
                cta.Set("Get a battery that is what it says",
                    "Batteries that fit your " + (model ?? "laptop")
                    + ", listed with their real capacity and voltage, so you can compare before you buy.",
                    "Find a replacement battery", Machine != null && Machine.FriendlyModel != null ? "Parts for this laptop" : null);
            }
            else
            {
                cta.Set("Batteries for your " + (model ?? "laptop"),
                    "Compatible batteries with the original part numbers and specs, plus chargers and other parts for this model.",
                    "See compatible batteries", Machine != null && Machine.FriendlyModel != null ? "Parts for this laptop" : null);
            }
            cta.PrimaryAction = delegate
            {
                Dictionary<string, string> opts = SiteLinks.Machine(Machine);
                if (pn != null) opts["pn"] = pn;
                // Rounded and formatted with the invariant culture, so 56.2 becomes "56" whatever
                // the user's locale.
                if (wh != null) opts["wh"] = Math.Round(wh.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
                Links.Open(this, SiteLinks.Go("battery", opts));
            };
            cta.SecondaryAction = delegate { Links.Open(this, SiteLinks.Go("laptop", SiteLinks.Machine(Machine))); };

            // The notice card goes in only when it has text; all the other cards are always shown,
            // in this order.
            if (show)
            {
                var cards = new List<CardBase>();
                if (notice.HasContent) cards.Add(notice);
                cards.Add(claimCard);
                cards.Add(score);
                cards.Add(capacity);
                cards.Add(checks);
                cards.Add(facts);
                cards.Add(next);
                cards.Add(cta);
                cards.Add(tools);
                ShowCards(cards.ToArray());
                ContentReady();
            }
            else Relayout();
        }

        /// <summary>
        /// Example: 2 Bad, 0 Warn and 5 Good checks give "2 failed · 5 passed". Info checks are not
        /// counted, so a list of only Info checks gives an empty string.
        /// </summary>
        static string Summary(Verdict v)
        {
            int fail = v.Checks.Count(delegate(Check c) { return c.Tone == Tone.Bad; });
            int warn = v.Checks.Count(delegate(Check c) { return c.Tone == Tone.Warn; });
            int pass = v.Checks.Count(delegate(Check c) { return c.Tone == Tone.Good; });
            var parts = new List<string>();
            if (fail > 0) parts.Add(fail + " failed");
            if (warn > 0) parts.Add(Fmt.Plural(warn, "warning", "warnings"));
            if (pass > 0) parts.Add(pass + " passed");
            return string.Join(" · ", parts.ToArray());
        }

        // Colour for an individual fact row, keyed by its name. Rows with a check attached take that
        // check's verdict (the capacities); every other row reads in neutral grey rather than green,
        // so derived wording is never dressed up as an observation.
        static Tone FactTone(string key, Verdict v)
        {
            if (key == "Design capacity") return v.DesignTone != Tone.Info ? v.DesignTone : Tone.Neutral;
            if (key == "Full charge now") return v.FullTone != Tone.Info ? v.FullTone : Tone.Neutral;
            return Tone.Neutral;
        }

        static Item ToItem(Check c)
        {
            Item i = new Item(c.Tone, c.Title, c.Detail);
            // Info checks get the clock glyph unless the title starts with "Part name". Good checks,
            // and "Part name" Info checks, get the info glyph. Bad and Warn keep the Item default.
            if (c.Tone == Tone.Info || c.Tone == Tone.Good) i.Glyph = c.Tone == Tone.Info && !c.Title.StartsWith("Part name") ? Glyphs.Clock : Glyphs.Info;
            if (!string.IsNullOrEmpty(c.Value)) i.Value = c.Value;
            if (!string.IsNullOrEmpty(c.Chip)) i.Chip(c.Chip, c.Tone);
            return i;
        }

        /// <summary>
        /// The send and refund steps depend on the verdict's tone, and the capacity step appears
        /// only when no claimed Wh could be read. The recharge-and-refresh step is always present.
        /// </summary>
        IEnumerable<Item> NextSteps(Verdict v)
        {
            var list = new List<Item>();
            if (v.Tone == Tone.Bad || v.Tone == Tone.Warn)
                list.Add(new Item(Tone.Info, "Send the report to the seller", "Copy it as text or save it as an image, and attach it to your message or return request.")
                    { Glyph = Glyphs.Share }.WithAction("Copy report", Glyphs.Copy, CopyReport));
            if (v.Tone == Tone.Bad)
                list.Add(new Item(Tone.Info, "Ask for a refund or a genuine part", "Marketplaces accept returns for items not as described. Keep the battery as it is: do not open, bend or puncture it.")
                    { Glyph = Glyphs.Shield });
            if (v.ClaimWh == null)
                list.Add(new Item(Tone.Info, "Type the capacity from the label", "It is printed on the battery (mAh or Wh, plus the voltage) and in the listing. The check then compares it with the battery.")
                    { Glyph = Glyphs.Keyboard }.WithAction("Type it", Glyphs.Open, delegate { claimCard.FocusCapacity(); ScrollToTop(); }));
            list.Add(new Item(Tone.Info, "Check again after a full charge", "Charge to 100%, use the laptop until about 10%, then charge again and click Refresh. The capacity settles after the first full cycle.")
                { Glyph = Glyphs.Battery }.WithAction("Refresh", Glyphs.Refresh, Start));
            if (v.Tone == Tone.Good)
                list.Add(new Item(Tone.Info, "Keep the report with your receipt", "Useful if the battery wears out early and you need the warranty.")
                    { Glyph = Glyphs.Save }.WithAction("Save report", Glyphs.Save, SaveReport));
            return list;
        }

        // --- Export ---
        void CopyReport()
        {
            // Does nothing until a verdict exists, for example when no battery was found.
            if (verdict == null || snap == null) return;
            // Demo reports use the snapshot's own time so the sample output stays the same; real
            // reports use the current time.
            string text = Report.Text(verdict, Machine, snap.IsDemo ? snap.Taken : DateTime.Now);
            try
            {
                // Clipboard.SetText throws ExternalException when another program holds the
                // clipboard, which the catch below reports.
                Clipboard.SetText(text);
                Header.Relabel(copyButton, "Copied");
                // Stopping before starting restarts the 1.8-second countdown when the user clicks
                // Copy again.
                copiedTimer.Stop(); copiedTimer.Start();
            }
            catch (ExternalException ex)
            {
                MessageBox.Show(this, "The clipboard is busy: " + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void SaveReport()
        {
            if (verdict == null || snap == null) return;
            // The same timestamp is used for both the default file name and the report contents.
            DateTime taken = snap.IsDemo ? snap.Taken : DateTime.Now;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save the battery report";
                dialog.Filter = "PNG image (*.png)|*.png|Text file (*.txt)|*.txt";
                dialog.FileName = Report.DefaultFileName(taken);
                dialog.DefaultExt = "png";
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Text is written when the second filter is chosen or the name ends in .txt;
                    // everything else is saved as PNG. UTF8Encoding(true) writes a byte-order
                    // mark.
                    if (dialog.FilterIndex == 2 || dialog.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        File.WriteAllText(dialog.FileName, Report.Text(verdict, Machine, taken), new UTF8Encoding(true));
                    else
                    {
                        using (Bitmap bmp = Report.Image(verdict, Machine, taken))
                            bmp.Save(dialog.FileName, ImageFormat.Png);
                    }
                }
                catch (Exception ex)
                {
                    // Only file-system, access and GDI+ errors are shown to the user; any other
                    // exception is rethrown.
                    if (!(ex is IOException) && !(ex is UnauthorizedAccessException) && !(ex is ExternalException)) throw;
                    MessageBox.Show(this, "Could not save the report: " + ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) copiedTimer.Dispose();
            base.Dispose(disposing);
        }
    }

    static class Program
    {
        public const string Version = "1.0";

        [STAThread]
        static int Main(string[] args)
        {
            // AppInfo is set up before either path runs, so both the window and the export see the
            // same product details.
            AppInfo.Init("LanmeLio New Battery Verifier", "newbattery", Version);
            string export = KitProgram.Option(args, "--export");
            // Export mode never creates a window, and its return value becomes the process exit
            // code.
            if (export != null) return Export(args, export);
            return KitProgram.Run(args, delegate(string[] a) { return new MainWindow(a); });
        }

        static int Export(string[] args, string dir)
        {
            // Both the current thread and new threads use the invariant culture, so numbers in
            // exported files do not depend on the PC's locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                bool demo = KitProgram.HasFlag(args, "--demo");
                string dcase = KitProgram.Option(args, "--demo-case") ?? Demo.Suspicious;
                Snapshot snap = demo ? Demo.Create(dcase) : BatteryReader.Collect();
                // Real reads start from an empty Claim; each option below then overrides one claim
                // field, in demo mode too.
                Claim claim = demo ? Demo.ClaimFor(dcase) : new Claim();
                if (KitProgram.Option(args, "--claim") != null) claim.CapacityText = KitProgram.Option(args, "--claim");
                if (KitProgram.Option(args, "--volts") != null) claim.VoltageText = KitProgram.Option(args, "--volts");
                if (KitProgram.Option(args, "--pn") != null) claim.PartNumber = KitProgram.Option(args, "--pn");
                if (KitProgram.Option(args, "--original") != null) claim.OriginalText = KitProgram.Option(args, "--original");

                // No battery writes a one-line report.txt and returns 3. Any exception is logged
                // and returns 1, and success returns 0.
                if (snap.Batteries.Count == 0)
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "report.txt"), "No battery found on this PC ("
                        + (snap.Machine == null ? "unknown" : snap.Machine.DisplayName) + ").\r\n");
                    return 3;
                }
                // Export always evaluates the first battery; there is no option to pick another
                // one.
                Verdict v = Verifier.Evaluate(snap.Batteries[0], snap.Install, claim, snap.Taken);
                Report.Export(dir, v, snap.Machine, snap.Taken);
                return 0;
            }
            catch (Exception ex)
            {
                KitProgram.LogError(ex);
                return 1;
            }
        }
    }
}
