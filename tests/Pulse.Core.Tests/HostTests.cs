using Pulse.Stubs;

namespace Pulse.Core.Tests;

public sealed class HostTests
{
    [Fact]
    public async Task TheLicenceIsTheConfirmedPlanAloneAndALaptopGetsItsPresets()
    {
        using var server = new AccountServer();
        var host = new PulseHost(TestMachine.Laptop(), server.Address);
        var ticket = await host.Account.SignUp("dev@example.com", "long enough");
        await host.Account.Confirm(ticket.Ticket, ticket.TestCode!);
        host.Settings.DeveloperPro = true;

        Assert.False(host.License.IsPro);
        Assert.Equal(["safe", "gaming", "battery"], host.Presets.Select(p => p.Id));
        Assert.False(host.Engine.Apply(["power.ultimate"], host.License, false).Results.Single().Success);

        server.SetPro("dev@example.com");
        await host.Account.Refresh();
        Assert.True(host.License.IsPro);
    }
}
