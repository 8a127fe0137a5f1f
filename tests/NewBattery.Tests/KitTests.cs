/*
 * Unit tests for the Kit helpers that turn inputs into values: number and plural formatting in
 * Fmt, command-line lookup in KitProgram, query URLs in SiteLinks, naming and virtual-machine
 * detection in MachineInfo, and row-value conversion in Wmi. Each test builds its inputs in memory
 * and calls the static members or properties directly, with no process, file or environment
 * involved.
 */
using System.Collections.Generic;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.NewBattery.Tests
{
    // The Kit pieces that decide a value.
    public class KitTests
    {
        [Fact]
        public void FmtWritesInvariantNumbers()
        {
            // With 1 the singular is used, with 3 the plural, each prefixed by the count.
            Assert.Equal("1 warning", Fmt.Plural(1, "warning", "warnings"));
            Assert.Equal("3 warnings", Fmt.Plural(3, "warning", "warnings"));
            // 49.87 rounds to one decimal as 49.9; Percent takes a fraction, so 0.733 prints as
            // 73% with 0 digits and 73.3% with 1.
            Assert.Equal("49.9 Wh", Fmt.WattHours(49.87));
            Assert.Equal("73%", Fmt.Percent(0.733, 0));
            Assert.Equal("73.3%", Fmt.Percent(0.733, 1));
        }

        [Fact]
        public void KitProgramReadsFlagsAndOptions()
        {
            // "--DEMO" still matches "--demo", so flag lookup ignores case; "out dir" is one
            // element and comes back whole as the value after --export.
            string[] args = { "--DEMO", "--export", "out dir", "--claim" };
            Assert.True(KitProgram.HasFlag(args, "--demo"));
            Assert.False(KitProgram.HasFlag(args, "--pn"));
            Assert.Equal("out dir", KitProgram.Option(args, "--export"));
            // An option at the end has no value.
            Assert.Null(KitProgram.Option(args, "--claim"));
            Assert.Null(KitProgram.Option(args, "--volts"));
        }

        [Fact]
        public void SiteLinksCarryTheModelAsAnEscapedQuery()
        {
            var m = new MachineInfo { Manufacturer = "Dell Inc.", Model = "Latitude 5490" };
            Dictionary<string, string> options = SiteLinks.Machine(m);
            // Machine returns a dictionary the caller can extend, and pn then appears last in the
            // query; space becomes %20 and slash %2F.
            options["pn"] = "GJKNX/86";
            Assert.Equal("https://lanmelio.com/battery?maker=Dell%20Inc.&model=Latitude%205490&pn=GJKNX%2F86", SiteLinks.Go("battery", options));
            // A null machine gives no parameters, so the URL ends at the page name with no '?'.
            Assert.Equal("https://lanmelio.com/laptop", SiteLinks.Go("laptop", SiteLinks.Machine(null)));
        }

        [Fact]
        public void MachineInfoNamesTheLaptop()
        {
            // "Dell Inc." shortens to Dell, and an HP model already starting with HP is not
            // prefixed again.
            Assert.Equal("Dell Latitude 5490", new MachineInfo { Manufacturer = "Dell Inc.", Model = "Latitude 5490" }.DisplayName);
            Assert.Equal("HP EliteBook 840 G5", new MachineInfo { Manufacturer = "HP", Model = "HP EliteBook 840 G5" }.DisplayName);
            var lenovo = new MachineInfo { Manufacturer = "LENOVO", Model = "20L5S0ME00", Family = "ThinkPad T480" };
            // The Lenovo model is a type code, so Family supplies the friendly model and LENOVO is
            // shown as Lenovo.
            Assert.Equal("ThinkPad T480", lenovo.FriendlyModel);
            Assert.Equal("Lenovo ThinkPad T480", lenovo.DisplayName);
            var blank = new MachineInfo { Manufacturer = "System manufacturer", Model = "To Be Filled By O.E.M." };
            // Placeholder firmware strings give no model and no display name at all.
            Assert.Null(blank.FriendlyModel);
            Assert.Null(blank.DisplayName);
            Assert.True(new MachineInfo { Manufacturer = "innotek GmbH", Model = "VirtualBox" }.IsVirtualMachine);
            Assert.False(new MachineInfo { Manufacturer = "Dell Inc.", Model = "Latitude 5490" }.IsVirtualMachine);
        }

        [Fact]
        public void WmiConvertsRowValues()
        {
            // 50000u is a uint: Long widens it and Str prints it; Bool takes both a real bool and
            // the text "True", while Long gives null for non-numeric text, a null value, a missing
            // key or a null row.
            var row = new Dictionary<string, object> { { "DesignedCapacity", 50000u }, { "PowerOnline", true }, { "Text", "True" }, { "Empty", null } };
            Assert.Equal(50000L, Wmi.Long(row, "DesignedCapacity"));
            Assert.Equal("50000", Wmi.Str(row, "DesignedCapacity"));
            Assert.True(Wmi.Bool(row, "PowerOnline"));
            Assert.True(Wmi.Bool(row, "Text"));
            Assert.Null(Wmi.Long(row, "Text"));
            Assert.Null(Wmi.Long(row, "Empty"));
            Assert.Null(Wmi.Str(row, "Missing"));
            Assert.Null(Wmi.Bool(null, "PowerOnline"));
        }
    }
}
