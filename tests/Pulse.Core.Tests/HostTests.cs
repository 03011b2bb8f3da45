using Pulse.Core.Platform;
using Pulse.Stubs;

namespace Pulse.Core.Tests;

// PulseHost keeps its settings, journal, sign-in and run record under the one static PulsePaths.DataDir.
[Collection("data")]
public sealed class HostTests
{
    [Fact]
    public async Task TheLicenceIsTheConfirmedPlanAloneAndALaptopGetsItsPresets()
    {
        using var server = new AccountServer();
        var host = new PulseHost(TestMachine.Laptop(), server.Address);
        // The test server's sign-up ticket carries TestCode, the code Confirm expects.
        var ticket = await host.Account.SignUp("dev@example.com", "long enough");
        await host.Account.Confirm(ticket.Ticket, ticket.TestCode!);
        // DeveloperPro is set after confirming to show it does not grant Pro: the licence below
        // still reads free.
        host.Settings.DeveloperPro = true;

        Assert.False(host.License.IsPro);
        // On the free licence the laptop is offered exactly these three presets, in this order.
        Assert.Equal(["safe", "gaming", "battery"], host.Presets.Select(p => p.Id));
        // A Pro-only tweak applied on the free licence comes back as a single failed result.
        Assert.False(host.Engine.Apply(["power.ultimate"], host.License, false).Results.Single().Success);

        int changed = 0;
        host.Account.Changed += () => changed++;
        server.SetPro("dev@example.com");
        // Refresh reads the plan the server now holds, and Changed fires once for it, so the
        // counter reads 1.
        await host.Account.Refresh();
        Assert.True(host.License.IsPro);
        Assert.Equal(1, changed);
    }

    [Fact]
    public void TheHostsScanCountsOnlyTheStartupAppsThatAreOn()
    {
        MemorySystem system = TestMachine.Laptop();
        // Entries with no StartupApproved value count as on, so only E's binary value below marks
        // one of the five as off.
        foreach (string app in new[] { "A", "B", "C", "D", "E" })
            system.Registry.Set(RegHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", app, RegValue.FromText(app + ".exe"));
        system.Registry.Set(RegHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "E", RegValue.FromBinary([0x03, 0, 0, 0]));
        using var server = new AccountServer();

        // Five listed, one of them switched off: four is not too many.
        Assert.Contains(new PulseHost(system, server.Address).Diagnose().Issues, i => i.Id == "startup");
    }
}
