// Stand-in for the Hearthstone client's Battle.net ids and connection (BnetEntityId in
// Blizzard.GameService.SDK.Client.Integration, BnetGameAccountId, BattleNet), written for this
// project.
using System;

namespace Blizzard.GameService.SDK.Client.Integration
{
    /// <summary>A Battle.net entity id: two 64-bit halves.</summary>
    public class BnetEntityId
    {
        public ulong High { get; set; }
        public ulong Low { get; set; }

        public BnetEntityId(ulong high, ulong low)
        {
            High = high;
            Low = low;
        }

        public override string ToString() => $"[hi={High} lo={Low}]";
    }
}

/// <summary>A game account's id; two ids are equal when both halves are.</summary>
public class BnetGameAccountId : Blizzard.GameService.SDK.Client.Integration.BnetEntityId
{
    public BnetGameAccountId(ulong high, ulong low) : base(high, low) { }

    public static bool operator ==(BnetGameAccountId a, BnetGameAccountId b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
        return a.High == b.High && a.Low == b.Low;
    }

    public static bool operator !=(BnetGameAccountId a, BnetGameAccountId b) => !(a == b);

    public override bool Equals(object obj) => obj is BnetGameAccountId other && this == other;

    public override int GetHashCode() => High.GetHashCode() ^ Low.GetHashCode();
}

/// <summary>The client's Battle.net session.</summary>
public static class BattleNet
{
    /// <summary>The account the stand-in client is logged in as; the host may set it so that
    /// a game it plays (not spectates) has a friendly side.</summary>
    public static BnetGameAccountId MyGameAccountId { get; set; }

    /// <summary>The session is up once the client has passed its login.</summary>
    public static bool IsConnected()
    {
        var mode = SceneMgr.Get()?.GetMode() ?? SceneMgr.Mode.INVALID;
        return mode != SceneMgr.Mode.INVALID && mode != SceneMgr.Mode.STARTUP && mode != SceneMgr.Mode.LOGIN
            && mode != SceneMgr.Mode.FATAL_ERROR;
    }

    public static BnetGameAccountId GetMyGameAccountId() => MyGameAccountId;
}
