using System.Security.Cryptography;
using ValroVio.Protocol;

namespace ValroVio.Tests.Protocol;

public class AgentNotifyTests
{
    private const ulong Expiry = 1_800_000_000, Now = Expiry - 60;
    private static readonly string RouteA = new('a', 32), RouteB = new('b', 32), Req = "0123456789abcdef0123456789abcdef";

    private sealed class Fixture
    {
        public readonly AgentNotifyDecisionStateMachine Machine = new();
        public readonly byte[] Digest = RandomNumberGenerator.GetBytes(32);
        public readonly Dictionary<string, byte[]> Keys = new() { [RouteA] = RandomNumberGenerator.GetBytes(32), [RouteB] = RandomNumberGenerator.GetBytes(32) };

        public Fixture() =>
            Machine.RegisterPending(new AgentNotifyPendingRequest("123456789", Req.ToUpperInvariant(), Digest, Expiry, new[] { RouteA, " " + RouteB.ToUpperInvariant() }));

        /// <summary>The MAC a paired phone puts on its decision (key of its route).</summary>
        public byte[] Mac(string route, AgentNotifyDecisionKind d, ulong expiry = Expiry, string hostId = "123-456-789") =>
            AgentNotifyCrypto.ComputeDecisionMac(Keys[route], hostId, Convert.FromHexString(route), Convert.FromHexString(Req), Digest, d, expiry);

        public AgentNotifyDecisionEvaluation Eval(string route, AgentNotifyDecisionKind d, byte[] mac, ulong now = Now, ulong msgExpiry = Expiry) =>
            Machine.Evaluate(route, Req, d, msgExpiry, mac, now, Keys);
    }

    [Fact]
    public void Decision_from_a_paired_route_is_accepted_once_and_the_other_routes_are_told()
    {
        var f = new Fixture();
        var r = f.Eval(RouteA.ToUpperInvariant(), AgentNotifyDecisionKind.Deny, f.Mac(RouteA, AgentNotifyDecisionKind.Deny));
        Assert.Equal(AgentNotifyDecisionStatus.Accepted, r.Status);
        Assert.Equal(AgentNotifyDecisionKind.Deny, r.CommittedDecision);
        Assert.False(r.ShouldFallbackHook);
        Assert.Equal(new[] { RouteB }, r.NotifyOtherRouteIds);
        Assert.True(f.Machine.IsConsumed(Req));
        Assert.Equal(0, f.Machine.PendingCount);

        // The second phone's answer (or a replay) comes too late.
        var late = f.Eval(RouteB, AgentNotifyDecisionKind.Allow, f.Mac(RouteB, AgentNotifyDecisionKind.Allow));
        Assert.Equal(AgentNotifyDecisionStatus.AlreadyResolved, late.Status);
        Assert.Null(late.CommittedDecision);
        // A consumed request cannot be registered again.
        f.Machine.RegisterPending(new AgentNotifyPendingRequest("123456789", Req, f.Digest, Expiry, new[] { RouteA }));
        Assert.Equal(0, f.Machine.PendingCount);
    }

    public static TheoryData<string, AgentNotifyDecisionStatus, bool> Refusals => new()
    {
        { "mac for the other decision", AgentNotifyDecisionStatus.InvalidMac, true },
        { "mac with another route's key", AgentNotifyDecisionStatus.InvalidMac, true },
        { "mac for another host", AgentNotifyDecisionStatus.InvalidMac, true },
        { "short mac", AgentNotifyDecisionStatus.InvalidMac, true },
        { "expiry changed", AgentNotifyDecisionStatus.InvalidMac, true },
        { "expired", AgentNotifyDecisionStatus.Expired, true },
        { "route not in request", AgentNotifyDecisionStatus.RouteRevoked, false },
        { "route key revoked", AgentNotifyDecisionStatus.RouteRevoked, false },
        { "expiry changed on a revoked route", AgentNotifyDecisionStatus.RouteRevoked, false },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void Bad_decisions_are_refused_and_fall_back_to_the_local_prompt(string why, AgentNotifyDecisionStatus status, bool consumed)
    {
        var f = new Fixture();
        var allow = AgentNotifyDecisionKind.Allow;
        var r = why switch
        {
            "mac for the other decision" => f.Eval(RouteA, allow, f.Mac(RouteA, AgentNotifyDecisionKind.Deny)),
            "mac with another route's key" => f.Eval(RouteA, allow, f.Mac(RouteB, allow)),
            "mac for another host" => f.Eval(RouteA, allow, f.Mac(RouteA, allow, hostId: "987654321")),
            "short mac" => f.Eval(RouteA, allow, f.Mac(RouteA, allow)[..16]),
            "expiry changed" => f.Eval(RouteA, allow, f.Mac(RouteA, allow, Expiry + 600), msgExpiry: Expiry + 600),
            "expired" => f.Eval(RouteA, allow, f.Mac(RouteA, allow), now: Expiry + 1),
            "route not in request" => f.Machine.Evaluate(new string('c', 32), Req, allow, Expiry, f.Mac(RouteA, allow), Now,
                new Dictionary<string, byte[]> { [new string('c', 32)] = f.Keys[RouteA] }),
            "expiry changed on a revoked route" => f.Machine.Evaluate(RouteA, Req, allow, Expiry + 600, new byte[32], Now, new Dictionary<string, byte[]> { [RouteB] = f.Keys[RouteB] }),
            _ => f.Machine.Evaluate(RouteA, Req, allow, Expiry, f.Mac(RouteA, allow), Now, new Dictionary<string, byte[]> { [RouteB] = f.Keys[RouteB] }),
        };
        Assert.Equal(status, r.Status);
        Assert.Null(r.CommittedDecision);
        Assert.Equal(consumed, r.ShouldFallbackHook);
        Assert.Equal(consumed, f.Machine.IsConsumed(Req));
        if (!consumed) // a revoked route leaves the request open for the other phone
            Assert.Equal(AgentNotifyDecisionStatus.Accepted, f.Eval(RouteB, allow, f.Mac(RouteB, allow)).Status);
    }

    [Fact]
    public void Unknown_requests_cancel_and_the_consumed_set_is_bounded()
    {
        var m = new AgentNotifyDecisionStateMachine(maxConsumedEntries: 2);
        Assert.Equal(AgentNotifyDecisionStatus.UnknownOrExpired,
            m.Evaluate(RouteA, Req, AgentNotifyDecisionKind.Allow, Expiry, new byte[32], Now, new Dictionary<string, byte[]>()).Status);

        m.RegisterPending(new AgentNotifyPendingRequest("123456789", Req, new byte[32], Expiry, new[] { RouteA }));
        Assert.True(m.TryCancelPending(Req.ToUpperInvariant(), 10, out var cancelled));
        Assert.Equal(Req, cancelled!.RequestIdHex);
        Assert.False(m.TryCancelPending(Req, 10, out _));

        m.MarkConsumed(new string('2', 32), 20);
        m.MarkConsumed(new string('3', 32), 30);
        Assert.Equal(2, m.ConsumedCount);
        Assert.False(m.IsConsumed(Req)); // oldest trimmed
        m.PruneConsumed(25);
        Assert.Equal(1, m.ConsumedCount);
        Assert.True(m.IsConsumed(new string('3', 32)));
    }
}
