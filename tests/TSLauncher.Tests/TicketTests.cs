using System.Net;
using System.Net.Http;
using Xunit;

namespace TSLauncher.Tests;

public class TicketTests
{
    [Fact]
    public void ParseReadsPlayLinksAndSafeAccOnlyPositiveNumbers()
    {
        Assert.Equal(new PlayTicket("T", 5), ProtocolHandler.Parse(new[] { "-x", "tsam://play?token=T&acc=5" }));
        Assert.Equal(new PlayTicket("T", 0), ProtocolHandler.Parse(new[] { "tsam://play?token=T" }));
        Assert.Null(ProtocolHandler.Parse(new[] { "-x" }));
        Assert.Null(ProtocolHandler.Parse(new[] { "tsam://play?acc=5" }));
        Assert.Equal(0, ProtocolHandler.SafeAcc("x"));
        Assert.Equal(0, ProtocolHandler.SafeAcc("-2"));
    }

    [Fact]
    public void HandedOffTokenArrivesOnceAndLeavesNoFile()
    {
        int acc = new Random().Next(1000, 1000000);
        foreach (var (file, handOff) in new (string, Action)[]
        {
            (Path.Combine(AccountLock.Dir, "handoff.token"), () => ProtocolHandler.HandOff("fixed")),
            (AccountLock.TicketFile(acc), () => AccountLock.HandOff(acc, "fixed")),
        })
        {
            var got = new List<string>();
            using var watch = ProtocolHandler.WatchTicketFile(file, t => { lock (got) got.Add(t); });
            handOff();
            for (int i = 0; i < 100 && got.Count == 0; i++) Thread.Sleep(100);
            Thread.Sleep(500);
            Assert.Equal(new[] { "fixed" }, got);
            Assert.False(File.Exists(file));
        }
    }

    [Fact]
    public void AccountLockHoldsOneClaimPerAccount()
    {
        int acc = new Random().Next(1000, 1000000);
        var held = AccountLock.TryClaim(acc);
        Assert.NotNull(held);
        Assert.Null(AccountLock.TryClaim(acc));
        held!.Dispose();
        using var again = AccountLock.TryClaim(acc);
        Assert.NotNull(again);
        Assert.Null(AccountLock.TryClaim(0));
    }

    [Fact]
    public async Task RelayRefusesAReturnWithoutTokenThenTakesTheTicket()
    {
        using var relay = new GoogleLoginRelay();
        var got = new TaskCompletionSource<PlayTicket>();
        relay.TicketReceived += t => got.TrySetResult(t);
        int port = relay.Start();
        using var http = new HttpClient();

        var refused = await http.GetAsync($"http://127.0.0.1:{port}/?acc=7");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var ok = await http.GetAsync($"http://127.0.0.1:{port}/?playtoken=abc&acc=7");
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal(new PlayTicket("abc", 7), await got.Task);
    }
}
