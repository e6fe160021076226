/*
 * Exercises each rig driver directly on the connected modules: the power supply, the aux/UART
 * module, the PIC programmer, PCV20 routing, the calibrator and the serial-port search. Each
 * driver call returns true only once its module has acknowledged the command, so the assertions
 * check the acknowledgements. rig.Connect must run first so that TRMManager.Modules is filled; the
 * duplication test then changes that shared list and restores it.
 */
using System.Globalization;
using TestRig2.SweepTests;
using WelbeZa.TestEquipment;
using TestRig2.TRM_Modules;

namespace TestRig2.Tests;

[Collection("Rig")]
public class DriverTests(Rig rig)
{
    [Fact]
    public async Task MultiPsuAndAuxUartSwitchWithAcknowledgements()
    {
        await rig.Connect();
        var psu = new MultiPSU(0);
        Assert.True(await psu.SetVoltage(MultiPSU.PSUVoltages.AC_230V));
        Assert.True(await psu.SetVoltage(MultiPSU.PSUVoltages.DC_48V));
        Assert.True(await psu.SetAllOff());

        var aux = new AuxUart(0);
        Assert.True(await aux.SetVoltageON(AuxUart.AuxVoltages.DC_12V));
        Assert.True(await aux.SetVoltageOFF(AuxUart.AuxVoltages.DC_12V));
        Assert.True(await aux.SetAllOff());
        // All three data-path commands must return replies that start with the same three bytes.
        foreach (var command in new Func<Task<byte[]>>[] { aux.SendEnableICSPCommand, aux.SendEnableUARTCommand, aux.SendDisableDataCommand })
            Assert.Equal(new byte[] { 1, 1, 6 }, (await command()).Take(3));
    }

    [Fact]
    public async Task ModulesOfAKindAreTakenByIndexWhenTwoArePresent()
    {
        await rig.Connect();
        // Adding the list to itself makes every module kind appear twice, so index 0 has to pick
        // the first of each pair rather than fail because the module is not unique.
        var twice = TRMManager.Modules.ToList();
        TRMManager.Modules.AddRange(twice);
        try
        {
            Assert.True(await new AuxUart(0).SetAllOff());
            Assert.True(await new MultiPSU(0).SetAllOff());
            Assert.True(await new PicProgrammer(0).ClearSRAM());
            Assert.NotNull(PCV20.Open(0));
            Assert.NotNull(new PCV20(0));
            Assert.True(await PCV20_BOX.Open(0).SetInputOff());
            Assert.True(await new PCV20_BOX(0).SetInputOff());
        }
        finally
        {
            // Removes exactly the appended copies and leaves the original modules in their
            // original order.
            TRMManager.Modules.RemoveRange(twice.Count, twice.Count);
        }
    }

    [Fact]
    public async Task CalibratorClosedIsOpenedAgainAndReadsItsDateInAnyCulture()
    {
        await rig.Connect();
        // Closing the calibrator first checks that Open reopens a closed port instead of handing
        // back the dead instance.
        T1000.Open()!.Close();
        var (culture, current) = (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.CurrentCulture);
        // th-TH uses the Thai Buddhist calendar by default, so parsing the device's date with the
        // current culture would give the wrong year.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            var calibrator = T1000.Open()!;
            Assert.True(await calibrator.FindDevice());
            Assert.Equal(DateTime.Now.Date, calibrator.DateTime.Date);
        }
        finally
        {
            (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.CurrentCulture) = (culture, current);
        }
    }

    [Fact]
    public async Task CodeStagedInTheProgrammerReadsBackAndIsProgrammed()
    {
        await rig.Connect();
        var programmer = new PicProgrammer(0);
        // Eighty bytes: each index times 7, masked to one byte.
        var code = Enumerable.Range(0, 80).Select(x => (x * 7) & 0xFF).ToList();
        Assert.True(await programmer.ClearSRAM());

        Assert.True(await programmer.WriteCodeBlock(code, 0x100, 2));
        // The block staged by WriteCodeBlock reads back unchanged from the programmer's SRAM.
        Assert.Equal(code, await programmer.ReadSRAM(0x20000, 80));
        Assert.True(await programmer.ProgramSRAM(code, 0x30000, 3));
        Assert.True(await programmer.ProgramPIC(0x74A0));
        Assert.True(await programmer.ProgramSection(0x74A0, 2));
    }

    [Fact]
    public async Task RoutingOffOpensTheBoxInputAndOutput()
    {
        await rig.Connect();
        var route = new Routing(PCV20_BOX.Open());
        Assert.True(await route.Route(new UserSettings()));
        Assert.True(await route.Off());
    }

    [Fact]
    public void HardwareSerialPortsAreTheRigsComPorts()
    {
        var ports = SerialPortSearcher.GetHardwareSerialPorts();
        // Expects exactly six ports, COM11 to COM16 in order; port is null for each one, so the
        // search lists the ports without opening them.
        Assert.Equal(Enumerable.Range(11, 6).Select(x => $"COM{x}"), ports.Select(x => x.name));
        // The first port must report this USB vendor and product ID pair.
        Assert.Equal(("0403", "6015"), (ports[0].vid, ports[0].pid));
        Assert.All(ports, x => Assert.Null(x.port));
    }
}
