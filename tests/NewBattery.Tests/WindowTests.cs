/*
 * Opens the real main window and drives it through its protected event methods, reading results
 * from the header, the visible cards and private fields found by reflection. Battery data comes
 * from files named by the WMI_DATA and POWERCFG_REPORT environment variables, or from the demo
 * switch. Dispose clears those variables, restores the working folder and disposes the window.
 * Each action is followed by pumping the message loop, so timers and background reads finish
 * before the asserts run. The shared collection stops these tests from running in parallel with
 * others that change the same process-wide settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.NewBattery.Tests
{
    // MainWindow as Program.Main opens it, driven by clicks and typing (run under xvfb-run).
    [Collection("host")]
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// Working folder at construction, restored in Dispose because one test moves to the sample
        /// folder.
        /// </summary>
        readonly string folder = Environment.CurrentDirectory;
        /// <summary>
        /// Set by Open and disposed in Dispose, so each test owns at most one window.
        /// </summary>
        MainWindow window;

        public WindowTests()
        {
            // The app name and version are registered before any window is built.
            AppInfo.Init("LanmeLio New Battery Verifier", "newbattery", Program.Version);
        }

        public void Dispose()
        {
            if (window != null) window.Dispose();
            Environment.CurrentDirectory = folder;
            Environment.SetEnvironmentVariable("WMI_DATA", null);
            Environment.SetEnvironmentVariable("POWERCFG_REPORT", null);
        }

        static void Pump(int ms)
        {
            // Runs DoEvents at least once, then keeps sleeping and pumping until ms milliseconds
            // have passed, so timers and posted callbacks fire on this thread.
            var clock = Stopwatch.StartNew();
            do { Application.DoEvents(); Thread.Sleep(10); } while (clock.ElapsedMilliseconds < ms);
        }

        MainWindow Open(params string[] args)
        {
            window = new MainWindow(args);
            window.Show();
            var clock = Stopwatch.StartNew();
            while (Cards().Length < 2 && clock.ElapsedMilliseconds < 10000) Pump(50);
            return window;
        }

        /// <summary>
        /// Flattens the control tree depth first, each parent before its children.
        /// </summary>
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
        /// <summary>
        /// Visible cards in reading order, top then left, which the tests index by position.
        /// </summary>
        CardBase[] Cards() { return All(window).OfType<CardBase>().Where(c => c.Visible).OrderBy(c => c.Top).ThenBy(c => c.Left).ToArray(); }
        T Card<T>() where T : CardBase { return Cards().OfType<T>().First(); }
        FlatButton Button(string text) { return All(window).OfType<FlatButton>().First(b => b.Text == text); }
        /// <summary>
        /// Text boxes of the claim card in tree order: index 0 is the capacity and index 1 the
        /// voltage, as the typing test uses them.
        /// </summary>
        TextBox Box(int i) { return All(Card<ClaimCard>()).OfType<TextBox>().ElementAt(i); }
        Verdict Verdict { get { return Private<Verdict>(window, "verdict"); } }
        string Subtitle { get { return window.Header.Subtitle; } }

        /// <summary>
        /// Reads a private instance field by name; a renamed field makes GetField return null and
        /// GetValue throw.
        /// </summary>
        static T Private<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
        /// <summary>
        /// Invokes a protected Control method such as OnClick or OnKeyDown; calling through the
        /// base method still dispatches to overrides, raising the same events as real input.
        /// </summary>
        static void Call(Control c, string method, EventArgs e) { typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e }); }
        static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); Pump(100); }
        /// <summary>
        /// An items card's titles come from its private items list.
        /// </summary>
        static string[] Titles(ItemsCard card) { return Private<List<Item>>(card, "items").Select(i => i.Title).ToArray(); }

        [Fact]
        public void DemoShowsEveryCardLaidOutBySpan()
        {
            Open("--demo");
            Assert.Equal("Dell Latitude 5490 · demo", Subtitle);
            Assert.Equal(new[] { "Copy report", "Save report", "Refresh", "Privacy", "Web page" }, All(window.Header).OfType<FlatButton>().Select(b => b.Text));
            CardBase[] cards = Cards();
            // Positions follow reading order, so the ItemsCard at index 4 holds the checks and the
            // one at index 6 the next steps.
            Assert.Equal(new[] { "NoticeCard", "ClaimCard", "ScoreCard", "CapacityCard", "ItemsCard", "KeyValueCard", "ItemsCard", "CtaCard", "ToolsCard" },
                cards.Select(c => c.GetType().Name));
            Assert.Equal("8950 mAh", Box(0).Text);
            Assert.Equal("2 failed · 3 warnings · 4 passed", cards[4].As<ItemsCard>().TitleNote);
            // Score 4 and capacity 8 share a row, as do facts 5 and next steps 7.
            Assert.Equal(cards[2].Top, cards[3].Top);
            Assert.Equal(cards[5].Top, cards[6].Top);
            // In the shared row, the capacity card gets about twice the score card's width.
            Assert.InRange(cards[3].Width / (double)cards[2].Width, 2.0, 2.3);
            for (int i = 0; i < cards.Length; i++)
            {
                // No card may be shorter than the height it measures for its width, and a card
                // that starts a new row must begin below the previous card's bottom.
                Assert.True(cards[i].Height >= cards[i].MeasureHeight(cards[i].Width), cards[i].GetType().Name + " is clipped");
                if (i > 0 && cards[i].Top != cards[i - 1].Top) Assert.True(cards[i].Top > cards[i - 1].Bottom);
            }
            var page = (ScrollableControl)cards[0].Parent;
            // The scroll minimum must cover every card so the last one can be scrolled into view.
            Assert.True(page.AutoScrollMinSize.Height >= cards.Last().Bottom - cards[0].Top);

            int before = cards[3].Width;
            // Shrinking the window must narrow the cards, so card widths follow the window.
            window.Width -= 200;
            Pump(100);
            Assert.True(cards[3].Width < before);
        }

        [Fact]
        public void NoticeSwitchesCasesAndRefreshReloadsTheDemo()
        {
            Open("--demo");
            Click(Button("Show a genuine battery"));
            Assert.Equal("As described", Verdict.ShortHeading);
            Click(Button("Show a suspicious battery"));
            Assert.Equal("Not as described", Verdict.ShortHeading);
            // Refresh reloads the demo case, replacing the edited capacity with the demo label
            // text, unlike a real read, where a typed claim survives.
            Box(0).Text = "60 Wh";
            Click(Button("Refresh"));
            Assert.Equal("8950 mAh", Box(0).Text);
        }

        [Fact]
        public void TypingReevaluatesAfterThePauseAndAtOnceOnEnter()
        {
            Open("--demo");
            // Clearing the voltage box makes the conversion use the battery voltage: 5000 mAh
            // gives 38.0 Wh, so that voltage is 7.6 V.
            Box(1).Text = "";
            Box(0).Text = "5000 mAh";
            // Typing re-evaluates only after a pause, and 600 ms waits it out.
            Pump(600);
            Assert.Equal(38.0, Verdict.ClaimWh.Value, 6);
            Box(0).Text = "150 Wh";
            // Enter re-evaluates at once, so no pump is needed before asserting.
            Call(Box(0), "OnKeyDown", new KeyEventArgs(Keys.Return));
            Assert.StartsWith("Impossible claim", Verdict.Checks.First().Title);
            Box(0).Text = "";
            Call(Box(0), "OnKeyDown", new KeyEventArgs(Keys.Return));
            Assert.StartsWith("Type the capacity", Verdict.ClaimNote);
            // The last items card lists next steps. With no claim it asks for the label capacity,
            // and its Type it button moves focus to the capacity box.
            ItemsCard next = Cards().OfType<ItemsCard>().Last();
            Assert.Contains("Type the capacity from the label", Titles(next));
            Click(Button("Type it"));
            Assert.True(Box(0).Focused);
        }

        [Fact]
        public void CopyReportPutsTheTextOnTheClipboard()
        {
            Open("--demo");
            Click(Button("Copy report"));
            Snapshot snap = Private<Snapshot>(window, "snap");
            Assert.Equal(Report.Text(Verdict, snap.Machine, snap.Taken), Clipboard.GetText());
            // The first header button is Copy report. After copying it reads Copied for about two
            // seconds, hence the 2,100 ms pump before it is checked again.
            Assert.Equal("Copied", All(window.Header).OfType<FlatButton>().First().Text);
            Pump(2100);
            Assert.Equal("Copy report", All(window.Header).OfType<FlatButton>().First().Text);
        }

        [Fact]
        public void FailedReadShowsTryAgainAndLogsTheError()
        {
            // The log is appended to, so only the part written after the recorded length is
            // searched.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", "newbattery.log");
            string wmi = Path.Combine(Host.TempDir(), "broken.xml");
            // An unclosed root element makes the data unreadable, and the window shows a message
            // card with a Try again button.
            File.WriteAllText(wmi, "<wmi>");
            Environment.SetEnvironmentVariable("WMI_DATA", wmi);
            long logged = File.Exists(log) ? new FileInfo(log).Length : 0;
            Open();
            MessageCard message = Card<MessageCard>();
            Assert.Equal("Could not read the battery", message.Title);
            Assert.NotNull(Button("Try again"));
            Assert.Contains("XmlException", File.ReadAllText(log).Substring((int)logged));
        }

        [Fact]
        public void ReadsTheSampleBatteryAndKeepsATypedClaim()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(Host.Stubs, "wmi.xml"));
            Environment.SetEnvironmentVariable("POWERCFG_REPORT", Path.Combine(Host.Stubs, "batteryreport.xml"));
            // Both variables point at sample files, and the working folder moves there as well.
            Environment.CurrentDirectory = Host.Stubs;
            Open();
            Assert.Equal("HP EliteBook 840 G5", Subtitle);
            // The install day comes from the history in the sample battery report.
            Assert.Contains(Verdict.Checks, c => c.Title == "Installed around 14 Sep 2026");
            Box(0).Text = "50 Wh";
            Call(Box(0), "OnKeyDown", new KeyEventArgs(Keys.Return));
            // Refresh re-reads the machine, and the 1.5 s pump waits for it; the typed 50 Wh claim
            // must survive and be evaluated again.
            Click(Button("Refresh"));
            Pump(1500);
            Assert.Equal("50 Wh", Box(0).Text);
            Assert.Equal(50.0, Verdict.ClaimWh);
        }

        [Fact]
        public void TwoBatteriesCanBePicked()
        {
            // Host.Wmi builds data with two batteries plus the laptop entry. The window starts on
            // the first battery and offers a choice in the notice card.
            Environment.SetEnvironmentVariable("WMI_DATA", Host.Wmi(Host.Battery("BAT0", "L17L3P71", 50000, 49000)
                .Concat(Host.Battery("BAT1", "L17M3P72", 24000, 23000)).Concat(new[] { Host.Laptop }).ToArray()));
            Open();
            Assert.Equal("Lenovo ThinkPad T480 · battery 1 of 2", Subtitle);
            Assert.True(Card<NoticeCard>().HasContent);
            Click(Button("Battery 2"));
            Assert.Equal("Lenovo ThinkPad T480 · battery 2 of 2", Subtitle);
            // Battery 2 has a 24,000 mWh design, so DesignWh of 24.0 shows that the verdict
            // switched along with the subtitle.
            Assert.Equal(24.0, Verdict.DesignWh);
        }

        [Fact]
        public void DesktopWithoutBatteryOffersTheDemo()
        {
            // Data for a desktop system and chassis with no battery entries: the window reports
            // that no battery was found and offers the demo instead.
            Environment.SetEnvironmentVariable("WMI_DATA", Host.Wmi(@"root\cimv2|Win32_ComputerSystem|Manufacturer=Dell Inc.|Model=OptiPlex 7080|PCSystemType=1",
                @"root\cimv2|Win32_SystemEnclosure|ChassisTypes=3"));
            Open();
            Assert.Equal("Dell OptiPlex 7080 · no battery", Subtitle);
            Assert.Equal("No laptop battery found", Card<MessageCard>().Title);
            Click(Button("Show demo"));
            Assert.Equal("Dell Latitude 5490 · demo", Subtitle);
        }
    }

    static class ControlCast
    {
        /// <summary>
        /// Cast for chained use; a control of another type throws InvalidCastException.
        /// </summary>
        public static T As<T>(this Control c) where T : Control { return (T)c; }
    }
}
