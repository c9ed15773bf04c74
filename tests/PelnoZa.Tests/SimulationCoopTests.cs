/*
 * Checks the shared workshop, where up to two connected peers act by sending numbered commands.
 * Execute returns a French answer string, with OK on success. The tests move actors with
 * SetServerPose to put them in or out of reach, and watch Revision, which stays put on refusals.
 * Answers are kept per peer and sequence number, so a repeated command gets the first answer back.
 * A checkpoint carries state, rights and stored answers through Restore.
 */
using System;
using System.Linq;
using PelnoZa.Simulation;
using Xunit;
using static PelnoZa.Tests.SimulationFixtures;
using static PelnoZa.Simulation.CoopAction;

namespace PelnoZa.Tests;

public class SimulationCoopWorkshopTests
{
    /// <summary>
    /// The other answers are matched as literal French strings, so changing any message text breaks
    /// these tests.
    /// </summary>
    private const string Ok = "OK", OutOfReach = "Chantier inaccessible";

    private static CoopWorkshop NewWorkshop() => new(Planks, Catalog);

    private static CoopCommand Cmd(int sequence, CoopAction action, string? target = null, double x = 0, double z = 0) =>
        new() { sequence = sequence, action = action, target = target, x = x, z = z };

    /// <summary>
    /// Passes true as the last argument. TakeDepositAndDrop shows that false makes the same take
    /// fail as an obstacle.
    /// </summary>
    private static string Run(CoopWorkshop w, ulong peer, CoopCommand command) => w.Execute(peer, command, true);

    // Owner 1 takes stock.a from the spawn point and puts it in the chest, ending at (12, -27.5).
    private static CoopWorkshop WithThreePlanksInChest()
    {
        var w = NewWorkshop();
        w.Connect(1);
        Assert.Equal(Ok, Run(w, 1, Cmd(1, Take, "stock.a")));
        // The deposit needs the chest in reach, and (12, -27.5) is in reach.
        w.SetServerPose(1, 12, 0, -27.5, 0);
        Assert.Equal(Ok, Run(w, 1, Cmd(2, Deposit)));
        Assert.Equal(3, w.Storage.Quantity);
        return w;
    }

    [Fact]
    public void Connect_AdmitsTwoPeersAndKeepsTheFirstAsOwner()
    {
        var w = NewWorkshop();
        // The first peer starts at (10, -28) with build rights, and the second at (14, -28)
        // without them. A duplicate peer or a third peer throws.
        var owner = w.Connect(1);
        Assert.Throws<InvalidOperationException>(() => w.Connect(1));
        var visitor = w.Connect(2);
        Assert.Throws<InvalidOperationException>(() => w.Connect(3));
        Assert.Equal((10.0, -28.0, true), (owner.X, owner.Z, owner.CanBuild));
        Assert.Equal((14.0, -28.0, false), (visitor.X, visitor.Z, visitor.CanBuild));

        w.Disconnect(1);
        // Peer 3 gets the freed first spot but not ownership, which stays with peer 1 while it is
        // away.
        var third = w.Connect(3);
        Assert.Equal((10.0, -28.0, false), (third.X, third.Z, third.CanBuild));
        w.Disconnect(3);
        // Reconnecting peer 1 returns the same actor object, with its rights.
        Assert.Same(owner, w.Connect(1));
        Assert.Equal((1ul, true), (w.Owner, owner.CanBuild));
    }

    [Fact]
    public void Visitor_NeedsGrantFromTheOwner()
    {
        var w = NewWorkshop();
        w.Connect(1);
        var visitor = w.Connect(2);

        // A visitor can neither take stock nor grant rights. The grant target is a peer id written
        // as text.
        Assert.Equal("Visiteur : autorisation du propriétaire requise", Run(w, 2, Cmd(1, Take, "stock.b")));
        Assert.Equal("Seul le propriétaire peut inviter", Run(w, 2, Cmd(2, GrantBuild, "2")));
        // Sequence numbers are per peer: peer 1 uses 1 even though peer 2 already did.
        Assert.Equal("Visiteur absent", Run(w, 1, Cmd(1, GrantBuild, "9")));
        Assert.Equal((false, false), (visitor.CanBuild, visitor.Hands.IsCarrying));

        Assert.Equal(Ok, Run(w, 1, Cmd(2, GrantBuild, "2")));
        Assert.True(visitor.CanBuild);
        Assert.Equal(Ok, Run(w, 2, Cmd(3, Take, "stock.b")));
        Assert.Equal(3, visitor.Hands.CarriedStack!.Quantity);
    }

    [Fact]
    public void TakeDepositAndDrop_FollowReachAndHandsRules()
    {
        var w = NewWorkshop();
        var actor = w.Connect(1);
        // Refused commands leave Revision unchanged, and the first successful take raises it by
        // one.
        int revision = w.Revision;

        Assert.Equal("Obstacle ou emplacement invalide", w.Execute(1, Cmd(1, Take, "stock.a"), false));
        Assert.Equal("Lot hors de portée", Run(w, 1, Cmd(2, Take, "stock.b")));
        Assert.Equal("Mains libres", Run(w, 1, Cmd(3, Drop)));
        Assert.Equal(revision, w.Revision);
        Assert.Equal(Ok, Run(w, 1, Cmd(4, Take, "stock.a")));
        Assert.Equal(revision + 1, w.Revision);
        Assert.Equal("Coffre hors de portée", Run(w, 1, Cmd(5, Deposit)));

        w.SetServerPose(1, 12, 0, -27.5, 0);
        Assert.Equal("Mains occupées", Run(w, 1, Cmd(6, Take, "stock.b")));
        Assert.Equal(Ok, Run(w, 1, Cmd(7, Deposit)));
        Assert.Equal(3, w.Storage.Quantity);
        Assert.Equal("Dépôt impossible", Run(w, 1, Cmd(8, Deposit)));
        // Each stock lot can be taken only once.
        Assert.Equal("Lot déjà pris", Run(w, 1, Cmd(9, Take, "stock.a")));

        Assert.Equal(Ok, Run(w, 1, Cmd(10, Take, "stock.b")));
        Assert.Equal(Ok, Run(w, 1, Cmd(11, Drop)));
        Assert.False(actor.Hands.IsCarrying);
        // The dropped pile takes the next drop number and lands one unit along z from the actor at
        // (12, -27.5).
        var pile = Assert.Single(w.Capture().piles!);
        Assert.Equal(("drop.3", 12.0, -26.5, 3), (pile.id, pile.x, pile.z, pile.quantity));

        Assert.Equal(Ok, Run(w, 1, Cmd(12, Take, "drop.3")));
        // Disconnecting while carrying leaves the stack as a new pile at the actor's own position.
        // The 6,000 g are the 3 planks in the chest plus the 3 on the ground.
        w.Disconnect(1);
        pile = Assert.Single(w.Capture().piles!);
        Assert.Equal(("drop.4", 12.0, -27.5, 3), (pile.id, pile.x, pile.z, pile.quantity));
        Assert.Equal(6_000, w.Capture().mass);

        // Emptied piles do not count towards the 64-pile limit, so take and drop go on working.
        w.Connect(1);
        // 66 rounds, each taking the newest pile and dropping it again, create drop.5 to drop.70.
        // The sequence numbers 2i + 5 and 2i + 6 continue after 12.
        for (int i = 4; i < 70; i++)
        {
            Assert.Equal(Ok, Run(w, 1, Cmd(2 * i + 5, Take, "drop." + i)));
            Assert.Equal(Ok, Run(w, 1, Cmd(2 * i + 6, Drop)));
        }
    }

    [Theory]
    [InlineData(12, -23, 0, 0, false, Ok)] // exactly 6 from the chest
    [InlineData(12, -22.9, 0, 0, false, OutOfReach)] // 6.1 from the chest
    [InlineData(7, -29, 0, 0, false, OutOfReach)] // target 6.4 away
    [InlineData(12, -23, 0, 3, false, Ok)] // target exactly 7 from the chest
    [InlineData(12, -23, 0, 3.5, false, OutOfReach)] // target 7.5 from the chest
    [InlineData(12, -27.5, 0, 0, true, OutOfReach)] // hands must be empty
    [InlineData(12, -25, 4, 0, false, "Construction refusée : OutsidePlot")]
    public void Place_RequiresReachOfTargetAndChest(double x, double z, double offsetX, double offsetZ, bool carrying, string expected)
    {
        // The three planks wait in the chest. A placement spends them, so a refused row leaves 3
        // there and no record.
        var w = WithThreePlanksInChest();
        if (carrying) Assert.Equal(Ok, Run(w, 1, Cmd(3, Take, "stock.b")));
        w.SetServerPose(1, x, 0, z, 0);

        Assert.Equal(expected, Run(w, 1, Cmd(4, Place, "wall.planks", offsetX, offsetZ)));
        bool placed = expected == Ok;
        // The placed wall's record id joins peer and sequence with a colon, here 1:4.
        Assert.Equal((placed ? 0 : 3, placed ? "1:4" : null), (w.Storage.Quantity, w.Site.Records.SingleOrDefault()?.Id));
    }

    [Fact]
    public void RepeatedSequence_ReturnsStoredAnswerWithoutRunningAgain()
    {
        var w = NewWorkshop();
        var actor = w.Connect(1);
        var farTake = Cmd(1, Take, "stock.b");
        // The refusal is stored too. After moving into reach, the same sequence still answers out
        // of reach and takes nothing.
        Assert.Equal("Lot hors de portée", Run(w, 1, farTake));
        w.SetServerPose(1, 14, 0, -28, 0);
        Assert.Equal("Lot hors de portée", Run(w, 1, farTake.Copy()));
        Assert.False(actor.Hands.IsCarrying);
        // Reusing sequence 1 with different content is refused.
        Assert.Equal("Identifiant de commande réutilisé", Run(w, 1, Cmd(1, Take, "stock.a")));

        // A malformed command is refused without storing its sequence, so sequence 2 can still be
        // used.
        Assert.Equal("Commande invalide", Run(w, 1, Cmd(2, Take, "stock.b", double.NaN)));
        Assert.Equal(Ok, Run(w, 1, Cmd(2, Take, "stock.b")));
        int revision = w.Revision;
        // Replaying the successful take returns OK with no new revision and no second take.
        Assert.Equal(Ok, Run(w, 1, Cmd(2, Take, "stock.b")));
        Assert.Equal((revision, 3), (w.Revision, actor.Hands.CarriedStack!.Quantity));
    }

    [Fact]
    public void Checkpoint_RestoresStateRightsAndAnswers()
    {
        var w = WithThreePlanksInChest();
        w.Connect(2);
        Assert.Equal(Ok, Run(w, 1, Cmd(3, Place, "wall.planks")));
        Assert.Equal(Ok, Run(w, 1, Cmd(4, GrantBuild, "2")));
        w.SetServerPose(2, 14, 0, -28, 0);
        Assert.Equal(Ok, Run(w, 2, Cmd(1, Take, "stock.b")));
        w.SetServerPose(2, 13, 0, -27, 0);
        var before = w.Capture();
        var checkpoint = w.CaptureCheckpoint();

        // The restored workshop starts with no actors connected. Its capture matches the original
        // in revision, stock, mass, owner and pieces.
        var restored = CoopWorkshop.Restore(checkpoint, Planks, Catalog);
        var after = restored.Capture();
        Assert.Equal((before.revision, before.stored, before.mass, before.owner), (after.revision, after.stored, after.mass, after.owner));
        Assert.Equal(before.pieces!.Select(p => p.id), after.pieces!.Select(p => p.id));
        Assert.Empty(after.actors!);

        // Reconnecting peer 2 brings back its build right, its carried planks and its last pose.
        var visitor = restored.Connect(2);
        Assert.Equal((true, 3, 13.0, -27.0), (visitor.CanBuild, visitor.Hands.CarriedStack!.Quantity, visitor.X, visitor.Z));
        Assert.True(restored.Connect(1).CanBuild);
        // Both replays hit stored answers, so the placement adds no second record. Peer 2 reusing
        // sequence 1 for a drop is refused.
        Assert.Equal(Ok, Run(restored, 1, Cmd(3, Place, "wall.planks")));
        Assert.Equal(Ok, Run(restored, 2, Cmd(1, Take, "stock.b")));
        Assert.Equal("Identifiant de commande réutilisé", Run(restored, 2, Cmd(1, Drop)));
        Assert.Single(restored.Site.Records);
        Assert.Equal(before.revision, restored.Revision - 2); // only the two reconnections changed it

        // A catalog cut to five pieces makes Restore throw, and so does a chest count edited to 1.
        var mismatch = Assert.Throws<ArgumentException>(() => CoopWorkshop.Restore(checkpoint, Planks, Catalog.Take(5).ToArray()));
        Assert.Contains("catalog mismatch", mismatch.Message);
        checkpoint.world!.stored = 1;
        var tampered = Assert.Throws<ArgumentException>(() => CoopWorkshop.Restore(checkpoint, Planks, Catalog));
        Assert.Contains("conserve stock", tampered.Message);
    }
}
