// The rules and branches the jobs rest on, grouped by theme.
using System;
using System.IO;
using System.Linq;
using StarlightCabaret;
using UnityEngine;
using Xunit;
using static H;

public class Rules
{
    [Fact]
    public void SealsOpenOnlyInTheOrderBellPineMoonAndTheClockSurvivesItsWrap()
    {
        Assert.Equal(new[] { 1, 2, 3 }, new[] { PostRules.Stamp(0, 1), PostRules.Stamp(1, 0), PostRules.Stamp(2, 2) });
        Assert.Equal(0, PostRules.Stamp(1, 2)); // a wrong seal starts over
        Assert.Equal(new[] { 3, 1 }, new[] { PostRules.Stamp(3, 1), PostRules.Stamp(1, 3) }); // done, or no such seal
        Assert.Equal(float.PositiveInfinity, PostRules.Age(5, 0)); // never stamped
        Assert.Equal(1, PostRules.Age(int.MinValue + 499, int.MaxValue - 500), 3);
        Assert.Equal(0, PostRules.Age(500, 1500), 3); // a stamp from ahead counts as now
    }

    [Fact]
    public void ScenicTrackWrapsMeasuresAndProjectsAcrossTheSeam()
    {
        // A 10 m square loop with a knot every metre: 40 m long, the seam at (0, 0, 0).
        var knots = Enumerable.Range(0, 40).Select(i => i < 10 ? new Vector3(i, 0, 0) : i < 20 ? new Vector3(10, 0, i - 10)
            : i < 30 ? new Vector3(30 - i, 0, 10) : new Vector3(0, 0, 40 - i)).ToArray();
        var t = new ScenicTrack(knots, 20);
        Assert.Equal(39.5, t.Wrap(-0.5f), 3);
        Assert.Equal(1, t.Wrap(41), 3);
        Assert.Equal(2, t.Delta(39, 1), 3);
        Assert.Equal(-2, t.Delta(1, 39), 3);
        Assert.Equal(2, t.Ahead(39, 1), 3);
        Assert.True(Vector3.Distance(new Vector3(0, 0, 0.5f), t.At(39.5f)) < 1e-3);
        Assert.Equal(39.5, t.Project(new Vector3(0, 0, 0.5f), 0.5f), 3);
        Assert.Equal(0.5, t.Project(new Vector3(0.5f, 0, 0), 39.5f), 3);
    }

    [Fact]
    public void FestivalMelodyStartsOverOnAWrongBell()
    {
        using var h = new H();
        const string Low = "15.08 1 -76", Middle = "16 1 -76", High = "16.92 1 -76";
        var o = h.Do("room 2;prop StarlightCabaret.v1.festival 5;level " + Venue + ";wait 0.5");
        Assert.Empty(Lines(o, "sound:")); // arriving at a lit star plays no chime
        Assert.True(Find<Light>("Festival beacon glow").enabled);
        o = h.Do(E("16 1 -60") + E(High)); // a new ceremony; a bell rung outside the melody just plays
        Assert.Contains("hint: E   Play high bell   •   Start at the wrapping bench", o);
        Assert.Equal(new[] { "sound: Winter bell 2" }, Lines(o, "sound:"));
        Assert.Equal(0, P("v1.festival"));
        h.Do(E("16 1 -60") + E(Middle));
        Assert.Equal(1, P("v1.festival"));
        o = h.Do(E(Low) + E(Middle)); // the first note's chime, then the wrong bell's own note
        Assert.Equal(new[] { "sound: Winter bell 0", "sound: Winter bell 1" }, Lines(o, "sound:"));
        Assert.Equal(1, P("v1.festival"));
        h.Do(E(Low) + E(High) + E(Low));
        Assert.Equal(1, P("v1.festival"));
        Assert.Contains("hint: An unlit star  •  Finish the bell melody", h.Do(E("5 1 -88")));
        Assert.Equal(1, P("v1.festival"));
    }

    [Fact]
    public void RacesLeaveEachChairBerthAndGiftToItsWinner()
    {
        using var h = new H();
        // Another player's claim lands first: this one neither sits nor clears the winner's claim.
        h.Do(Visit);
        var o = h.Do("go -6.9 1 -64.4;look -5.9 0.45 -64.4;wait 0.1;hold E 0.02;wait 0.02;prop StarlightCabaret.seat.1 2;wait 0.5");
        Assert.DoesNotContain("moved to", o);
        Assert.EndsWith("hint: Chair occupied", o);
        Assert.Equal(2, P("seat.1"));
        o = h.Do("go -39.5 1 -44.7;wait 0.1;hold E 0.02;wait 0.02;prop StarlightCabaret.loop.seat0 2;wait 0.5");
        Assert.EndsWith("hint: E   Board the carriage", o); // the stand-in applies the claim at once: boarded, then let go
        Assert.Equal(2, P("loop.seat0"));
        h.Do("prop StarlightCabaret.v1.gift0 -2;" + E("10.75 1 -68.3")); // a gift another carries is not taken
        Assert.Equal(new object[] { -2, -1 }, new[] { P("v1.gift0"), P("v1.gift1") });
    }

    [Fact]
    public void HostFreesWhatLeftOrInactivePlayersHeldButNotWhatPresentOnesHold()
    {
        using var h = new H();
        h.Do("room 2 3;key F5;wait 0.5;prop StarlightCabaret.v1.gift1 -2;prop StarlightCabaret.seat.2 2;prop StarlightCabaret.loop.seat2 2;" +
            "prop StarlightCabaret.seat.3 3;prop StarlightCabaret.loop.seat3 3");
        Example.Host.Room.Players[3].IsInactive = true;
        h.Do("wait 1.1");
        Assert.Equal(new object[] { -2, 2, 2, 0, 0 }, new[] { P("v1.gift1"), P("seat.2"), P("loop.seat2"), P("seat.3"), P("loop.seat3") });
    }

    [Fact]
    public void KeyMigrationsMoveTheOldDefaultsOnlyOnce()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sc-tests", Guid.NewGuid().ToString("N"));
        using (var h = new H("[Controls]\nVisit or return = F8\nInteract = G\n", dir))
        {
            Assert.Contains("Visit with F5", h.Do("wait 0.1"));
            var cfg = File.ReadAllText(h.Config);
            Assert.Contains("Visit or return = F5", cfg);
            Assert.Contains("Interact = E", cfg);
            // The player picks the old keys on purpose.
            File.WriteAllText(h.Config, cfg.Replace("= F5", "= F8").Replace("Interact = E", "Interact = G"));
        }
        using (var h = new H(dir: dir))
        {
            Assert.Contains("hint: F8   Take the group to Starlight Cabaret", h.Do("wait 0.1"));
            Assert.Contains("Interact = G", File.ReadAllText(h.Config));
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RandomSelectionRestoresTheLevelListEvenWhenItThrows()
    {
        using var h = new H();
        var g = h.Host.Game;
        var list = g.levels;
        list.Remove(h.Host.Ordinary); // only the venue is left, and random selection may not see it
        Assert.ThrowsAny<Exception>(() => g.SetRunLevel());
        Assert.Same(list, g.levels);
        Assert.Contains(list, l => l.name == Venue);
    }
}
