// One test per job of JOBS.md, each driving the plug-in through the example host.
using System.IO;
using System.Linq;
using StarlightCabaret;
using UnityEngine;
using Xunit;
using static H;

/// <summary>
/// Each fact builds a fresh H in a using statement, so it is disposed when the test ends. It drives
/// the game through command strings passed to Do, then checks the text Do returns together with
/// room properties and scene objects found by name.
/// </summary>
public class Jobs
{
    [Fact]
    public void Job01_LoadBindsKeysRegistersTheVenueAndLogsReady()
    {
        using var h = new H();
        // The ready line is matched with its full log prefix and padding, so any change to the log
        // source name or level breaks this check.
        Assert.Contains("[Info   :Starlight Cabaret] Starlight Cabaret ready. Visit with F5 from the lobby as host.", h.Do("wait 0.1"));
        var cfg = File.ReadAllText(h.Config);
        // The config must hold the three bindings and record that both the F5 and the E defaults
        // were applied.
        foreach (var s in new[] { "Visit or return = F5", "Interact = E", "Dispatch journal = J", "F5 default applied = True", "E interaction default applied = True" })
            Assert.Contains(s, cfg);
        var levels = h.Host.Game.levels;
        // Assert.Single also proves that the venue was not added twice.
        Assert.Single(levels, l => l.name == Venue); // registered when the RunManager awoke
        // A plug-in loaded after the RunManager registers the venue at once.
        Object.Destroy(Object.FindObjectOfType<CabaretPlugin>().gameObject);
        // The venue entry is removed before the new component is added, so the Single check below
        // passes only if that component registers it again, and fails if it adds two.
        levels.RemoveAll(l => l.name == Venue);
        new GameObject("BepInEx_Manager").AddComponent<CabaretPlugin>();
        Assert.Single(levels, l => l.name == Venue);
    }

    [Fact]
    public void Job02_LevelListHoldsOneCloneThatRandomSelectionNeverPicks()
    {
        using var h = new H();
        var levels = h.Host.Game.levels;
        var venue = levels.Single(l => l.name == Venue);
        // Assert.Same needs the venue's start room to use the very same prefab object as the
        // ordinary level, not an equal one.
        Assert.Same(h.Host.Ordinary.StartRooms[0].Prefab, venue.StartRooms[0].Prefab);
        Assert.False(venue.HasEnemies);
        Assert.True(h.Host.Ordinary.HasEnemies);
        Assert.Equal("Mill yard", h.Host.Ordinary.NarrativeName);
        // Every round of two level commands must report the Mill level at least once, across
        // twenty rounds.
        for (int i = 0; i < 20; i++) Assert.Contains("level: Level - Mill", h.Do("level;level"));
        // A client told the venue's name registers it first, and only once.
        levels.Remove(venue);
        // The venue is absent from the list when it is named, so the first request has to register
        // it; the second request and the Single check below show that repeating the name adds no
        // duplicate.
        var o = h.Do("level " + Venue + ";wait 0.5;level " + Venue + ";wait 0.5");
        Assert.Contains("level: " + Venue, o);
        Assert.Contains("moved to (-1.50, 1.00, -77.50)", o);
        Assert.Single(levels, l => l.name == Venue);
    }

    [Fact]
    public void Job03_VisitClearsTheRoomAndBuildsTheVenue()
    {
        using var h = new H();
        Assert.Contains("hint: F5   Take the group to Starlight Cabaret", h.Do("wait 0.1"));
        // After free, F5 must clear the hint and load no level.
        var o = h.Do("free;wait 0.1;key F5;wait 0.1");
        Assert.Contains("hint: (none)", o);
        Assert.DoesNotContain("level:", o);
        // Both festival and light are given non-default values before the visit, and the asserts
        // after it show that the visit resets them to 0 and true.
        o = h.Do("lock;room 2;prop StarlightCabaret.v1.festival 4;prop StarlightCabaret.v1.light false;key F5;wait 0.5");
        Assert.Equal(0, P("v1.festival"));
        Assert.Equal(true, P("v1.light"));
        Assert.Contains("level: " + Venue, o);
        Assert.Equal(new Vector3(0, 0, -68), Find<Transform>("Starlight Cabaret").position);
        Assert.Equal(new[] { "moved to (-1.50, 1.00, -77.50)" }, Lines(o, "moved to")); // the first arrival, not a spawn point of the start room
        var points = Object.FindObjectsOfType<SpawnPoint>(); // the venue's four arrivals only
        Assert.Equal(4, points.Length);
        // All four points lie past z -77, behind the venue root at z -68.
        Assert.All(points, p => Assert.True(p.transform.position.z < -77));
        Assert.Contains("hint: Stage ahead   •   J for the Midnight Post investigation", o);
        // No hint change may appear during nine seconds, and the clear must come within the next
        // half second, so the stage hint lasts between 9 and 9.5 s.
        Assert.DoesNotContain("hint:", h.Do("wait 9"));
        Assert.Contains("hint: (none)", h.Do("wait 0.5"));
    }

    [Fact]
    public void Job04_ReturnByTheHostTearsDownAndPutsCarriedGiftsBack()
    {
        using var h = new H();
        var o = h.Do(Visit + "key F5;wait 0.5");
        // The second F5 returns to the lobby, and the lobby sky and sun come back with it.
        Assert.Contains("level: Level - Lobby", o);
        Assert.Contains("sky: Level sky, sun: Sun", o);
        Assert.Null(Find<Transform>("Starlight Cabaret"));
        // The group goes back to the venue and the gift is taken from the tree; -1 stands for a
        // carried gift.
        h.Do("key F5;wait 0.5;" + E("10.75 1 -68.3"));
        Assert.Equal(-1, P("v1.gift0"));
        // Once master is set to 2, neither E nor F5 at the exit may load a level, and only the
        // host-return hint is shown.
        o = h.Do("go -10.8 1 -68;master 2;wait 0.1;key E;wait 0.5;key F5;wait 0.5");
        Assert.Contains("hint: The host can return the group to the lobby", o);
        Assert.DoesNotContain("level:", o);
        // Back as master 1, the same E press returns the group, and the carried gift goes from -1
        // back to 0, its place at the tree.
        o = h.Do("master 1;wait 0.1;key E;wait 0.5");
        Assert.Contains("hint: E   Return the group to the lobby", o);
        Assert.Contains("level: Level - Lobby", o);
        Assert.Equal(0, P("v1.gift0"));
    }

    [Fact]
    public void Job05_LostPlayerDropsTheGiftAndReturnsToTheArrival()
    {
        using var h = new H();
        h.Do(Visit + E("10.75 1 -68.3"));
        Assert.Equal(-1, P("v1.gift0"));
        // The three positions lie below the room, above it and far to its side. Each must send the
        // player back to the first arrival, and the gift must drop from -1 to 0.
        foreach (var p in new[] { "0 -4.5 -68", "0 11.5 -68", "47.5 1 -68" })
            Assert.Contains("moved to (-1.50, 1.00, -77.50)", h.Do("go " + p + ";wait 0.1"));
        Assert.Equal(0, P("v1.gift0"));
    }

    [Fact]
    public void Job06_StageLightIsSharedThroughTheRoom()
    {
        using var h = new H();
        var o = h.Do(Visit + E("0 1 -59.5"));
        // The hint before the press offers dimming and the hint after it offers lighting, so a
        // single E has switched the light off.
        Assert.Contains("hint: E   Dim the stage", o);
        Assert.Contains("hint: E   Light the stage", o);
        Assert.Equal(false, P("v1.light"));
        Assert.False(Find<Light>("Show |").enabled);
        // Writing the room property directly, as another player would, must relight the Show light
        // and switch the hint back.
        Assert.Contains("hint: E   Dim the stage", h.Do("prop StarlightCabaret.v1.light true;wait 0.1"));
        Assert.True(Find<Light>("Show |").enabled);
    }

    [Fact]
    public void Job07_GiftsGoFromTheTreeToATableAndBack()
    {
        using var h = new H();
        var o = h.Do(Visit + E("10.75 1 -68.3"));
        Assert.Contains("hint: E   Carry gift", o);
        Assert.Equal(-1, P("v1.gift0"));
        Assert.True(Vector3.Distance(Find<Transform>("Parcel 0").position, h.Host.Player.rb.position) < 1);
        o = h.Do(E("-5.1 1 -68"));
        Assert.Contains("hint: E   Leave gift at this table", o);
        // The gift at the table named Table 4 is stored as 5, while 0 stands for the tree and -1
        // for a carried gift.
        Assert.Equal(5, P("v1.gift0"));
        Assert.True(Vector3.Distance(Find<Transform>("Parcel 0").position, Find<Transform>("Table 4").position) < 1);
        // The first E takes the gift off the table again before the player walks to the tree.
        o = h.Do("key E;wait 0.5;" + E("0 1 -75"));
        Assert.Contains("hint: E   Return gift to the tree", o);
        Assert.Equal(0, P("v1.gift0"));
    }

    [Fact]
    public void Job08_MarshmallowToastsByHoldTimeAndCancels()
    {
        using var h = new H();
        // Holds of 1, 2.5 and 3.6 s must give the soft, golden and charred results in that order,
        // and only the golden one also rings bell 1.
        var o = h.Do("key F5;wait 0.5;go -5 1 -88;wait 0.1;hold E 1;wait 1.2;hold E 2.5;wait 2.6;hold E 3.6;wait 3.7");
        Assert.Contains("hint: Hold E   Toast a marshmallow", o);
        Assert.Equal(new[] { "hint: A soft, snowy marshmallow", "sound: Winter bell 1", "hint: A golden toasted marshmallow", "hint: A smoky, charred marshmallow" },
            Lines(o, "hint: A ", "sound:"));
        // Walking away during a 2.5 s hold, or freeing and locking again within it, must cancel
        // the toast with no result hint and no sound.
        o = h.Do("hold E 2.5;wait 1;go -5 1 -80;wait 0.1;go -5 1 -88;wait 1.6");
        o += h.Do("hold E 2.5;wait 1;free;wait 0.1;lock;wait 1.6");
        Assert.Empty(Lines(o, "hint: A ", "sound:"));
    }

    [Fact]
    public void Job09_LanternFestivalRunsItsCeremonyAndStartsAgain()
    {
        using var h = new H();
        h.Do(Visit + E("16 1 -60"));
        // E at the post starts the ceremony at step 1, and only the first festival light turns on.
        Assert.Equal(1, P("v1.festival"));
        Assert.True(Find<MeshRenderer>("Festival light 0").enabled);
        Assert.False(Find<MeshRenderer>("Festival light 1").enabled);
        // The four lanterns ring bells 0, 2, 1 and 3 as they are lit, taking festival from 1 to 5
        // and turning on the third light and the beacon glow.
        var o = h.Do(E("15.08 1 -76") + E("16.92 1 -76") + E("16 1 -76") + E("5 1 -88"));
        Assert.Equal(5, P("v1.festival"));
        Assert.Equal(new[] { "sound: Winter bell 0", "sound: Winter bell 2", "sound: Winter bell 1", "sound: Winter bell 3" }, Lines(o, "sound:"));
        Assert.True(Find<MeshRenderer>("Festival light 2").enabled && Find<Light>("Festival beacon glow").enabled);
        // At step 5 the same post offers a new ceremony; taking it resets festival to 0 and turns
        // the lights off.
        Assert.Contains("hint: E   Begin a new lantern ceremony", h.Do(E("16 1 -60")));
        Assert.Equal(0, P("v1.festival"));
        Assert.False(Find<MeshRenderer>("Festival light 0").enabled || Find<Light>("Festival beacon glow").enabled);
    }

    [Fact]
    public void Job10_ChairsAreClaimedSatInAndLeft()
    {
        using var h = new H();
        // Aim places the player beside chair 1 and turns them toward it, and its short wait lets
        // the target register before E is pressed.
        const string Aim = "go -6.9 1 -64.4;look -5.9 0.45 -64.4;wait 0.1;";
        var o = h.Do(Visit + Aim + "key E;wait 0.5");
        Assert.Contains("hint: E   Sit in chair 1", o);
        Assert.Contains("moved to (-5.79, 1.51, -64.40)", o);
        Assert.Equal(1, P("seat.1"));
        Assert.Contains("hint: E   Stand up", o);
        // Each way of standing must return the player to where they stood and reset seat.1 to 0,
        // and the loop then reseats them for the next way.
        foreach (var stand in new[] { "key E", "jump", "move" })
        {
            Assert.Contains("moved to (-6.90, 1.0", h.Do(stand + ";wait 0.5")); // back where the player stood
            Assert.Equal(0, P("seat.1"));
            h.Do(Aim + "key E;wait 0.5");
        }
        // A block across the aisle makes the claim fail with a retry hint and no move; clearing it
        // and pressing E again moves the player.
        o = h.Do("block -5.9 1 -64.4 4.4;key E;wait 0.5");
        Assert.Contains("hint: The aisle is occupied   •   E to try again", o);
        Assert.DoesNotContain("moved to", o);
        Assert.Contains("moved to", h.Do("block;key E;wait 0.5"));
        // With seat.1 already set to 2, the claim must be refused and the value must stay 2.
        o = h.Do("prop StarlightCabaret.seat.1 2;" + Aim + "key E;wait 0.5");
        Assert.Contains("hint: Chair occupied", o);
        Assert.DoesNotContain("moved to", o);
        Assert.Equal(2, P("seat.1"));
    }

    [Fact]
    public void Job11_NoelExpressRunsTheCircuitBrakesComesWhenCalledAndIsFollowed()
    {
        using var h = new H();
        var o = h.Do(Visit + E("-39.5 1 -44.7"));
        Assert.Contains("hint: E   Board the carriage", o);
        Assert.Contains("hint: Hold E   Depart on the circuit via Frost Halt   •   Tap E   Step off", o);
        Assert.Equal(1, P("loop.seat0"));
        var wheel = Find<Transform>("Express wheel -1 0");
        var turn = wheel.localRotation;
        // A 0.6 s hold departs: the whistle and exhaust sound, particles appear, and the wheel's
        // local rotation changes.
        o = h.Do("hold E 0.6;wait 2");
        Assert.Contains("hint: Frostline circuit via Frost Halt", o);
        Assert.Contains("sound: Noël departure whistle", o);
        Assert.Contains("sound: Cylinder exhaust", o);
        Assert.True(Find<ParticleSystem>("Chimney exhaust").particleCount > 0);
        Assert.NotEqual(turn, wheel.localRotation);
        h.Do("wait 33.5"); // stopped at Frost Halt with the rider aboard
        // loop.motion is read as an int array. At the halt its second entry must lie between
        // 138650 and 138800 and its third within 50 of zero, while loop.direction reads -2.
        var m = (int[])P("loop.motion");
        Assert.InRange(m[1], 138650, 138800);
        Assert.InRange(m[2], -50, 50);
        Assert.Equal(-2, P("loop.direction"));
        Assert.True(Vector3.Distance(h.Host.Player.rb.position, Find<Transform>("Guided passenger carriage").position) < 3);
        h.Do("wait 3");
        Assert.Equal(1, P("loop.direction")); // on again after the 4 s stop
        Assert.Contains("sound: Solstice crossing bell", h.Do("wait 24"));
        // A second 0.6 s hold while riding brakes the train, setting direction to 0 with the third
        // motion entry near zero.
        o = h.Do("hold E 0.6;wait 3");
        Assert.Contains("hint: Brake applied", o);
        Assert.Equal(0, P("loop.direction"));
        Assert.InRange(((int[])P("loop.motion"))[2], -50, 50);
        Assert.Contains("moved to", h.Do("key E;wait 0.5"));
        Assert.Equal(0, P("loop.seat0"));
        // The call button brings the train back, and within 12 s the second motion entry must fall
        // between 0 and 100.
        o = h.Do(E("-38.4 1.1 -50") + "wait 12");
        Assert.Contains("hint: E   Press NOEL EXPRESS   •   Call the train", o);
        Assert.Contains("hint: Departing for Cabaret", o);
        Assert.InRange(((int[])P("loop.motion"))[1], 0, 100);
        // Another host publishes the motion: this client follows it.
        h.Do("master 2;prop StarlightCabaret.loop.motion 1,138730,0,1;wait 0.2");
        // For a published second entry of 138730, the carriage must sit within 0.5 of (41, 0,
        // -91.3), and the rigidbody must stay within 6 of it.
        var carriage = Find<Transform>("Guided passenger carriage").position;
        Assert.True(Vector3.Distance(carriage, new Vector3(41, 0, -91.3f)) < 0.5);
        Assert.True(Vector3.Distance(carriage, Find<Transform>("Noel Express rigidbody").position) < 6);
    }

    [Fact]
    public void Job12_MidnightPostCluesJournalTelescopeAndMusicBox()
    {
        using var h = new H();
        // The three seal buttons stand 0.45 apart along x.
        const string Bell = "-29.85 1 -80.8", Pine = "-29.4 1 -80.8", Moon = "-30.3 1 -80.8";
        Assert.Contains("hint: Three missing dispatches   •   Search the archive, sleigh and star atlas", h.Do(Visit + E(Bell)));
        Assert.Equal(0, P("post.lock"));
        var o = h.Do(E("-24.44 1 -80.8") + E("-19.5 1 -80.8") + E("-24.44 1 -85.8") + "key J;wait 0.1"); // ledger, tag, atlas
        Assert.Contains("note: Noon manifest • The clerk copied a pine seal beside the archivist’s signature.", o);
        Assert.Equal(new[] { "journal: The archivist’s letter says the noon mailbag carried a pine seal.",
            "journal: The sleigh tag records a bell seal on the first delivery at dawn.",
            "journal: The astronomer signed the midnight dispatch with a moon seal." }, Lines(o, "journal: The "));
        // A second J closes the journal.
        Assert.Contains("journal: (closed)", h.Do("key J;wait 0.1"));
        // The first E aims the telescope and the next one looks through it, showing the comet note
        // and turning on the first meteor.
        o = h.Do(E("-18.8 1 -75") + "key E;wait 0.5");
        Assert.Contains("note: Comet transit! A shower is crossing the northern sky.", o);
        Assert.True(Find<MeshRenderer>("Meteor 0").enabled);
        // Bell then Moon skips the noon seal, so the lock resets to 0. Bell, Pine and Moon in that
        // order match the dawn, noon and midnight entries of the journal.
        Assert.Contains("note: The latch slipped. Begin again with the dawn dispatch.", h.Do(E(Bell) + E(Moon)));
        Assert.Equal(0, P("post.lock"));
        // The right order opens the last latch and plays a twelve-note tune within six seconds.
        o = h.Do(E(Bell) + E(Pine) + E(Moon) + "wait 6");
        Assert.Contains("note: The last latch opens.", o);
        var tune = new[] { 0, 1, 2, 1, 0, 2, 3, 2, 1, 2, 0, 3 }.Select(n => "sound: Winter bell " + n).ToArray();
        Assert.Equal(tune, Lines(o, "sound:"));
        var music = P("post.music");
        Assert.Empty(Lines(h.Do("key E;wait 0.3"), "sound:")); // too soon to wind again
        // The refused wind must leave post.music unchanged.
        Assert.Equal(music, P("post.music"));
        Assert.Contains("hint: E   Wind the music box again", h.Do("wait 0.4"));
        // Winding again after the pause replays exactly the same twelve notes.
        Assert.Equal(tune, Lines(h.Do("key E;wait 6.5"), "sound:"));
    }

    [Fact]
    public void Job13_CandlelightEncoreNeedsAllRowsWithin25Seconds()
    {
        using var h = new H();
        const string Front = "-5.1 1 -64.4", Middle = "-5.1 1 -68", Back = "-1.7 1 -71.6";
        // Raising the front row moves the count from 0/3 to 1/3.
        var o = h.Do(Visit + E(Front));
        float glow = Find<Light>("Table glow 0").intensity;
        Assert.Contains("hint: E   Raise this row’s lanterns   •   0/3 rows", o);
        Assert.Contains("hint: This row is ready   •   1/3 rows", o);
        // After 25 s the front row has lapsed, so the middle and back rows only reach 2/3 and no
        // encore starts.
        o = h.Do("wait 25;" + E(Middle) + E(Back));
        Assert.Contains("hint: This row is ready   •   2/3 rows", o);
        Assert.Equal(0, P("encore.show"));
        // Raising the front row again puts all three inside the window, so the encore starts.
        o = h.Do(E(Front) + "wait 4.4");
        Assert.NotEqual(0, P("encore.show"));
        Assert.Contains("hint: Candlelight encore", o);
        var star = Find<MeshRenderer>("Audience star 0").transform;
        // The star must rise more than 2 units above table 0, and the glow must more than double.
        Assert.True(star.GetComponent<MeshRenderer>().enabled && star.localPosition.y > Find<Transform>("Table 0").localPosition.y + 2);
        Assert.True(Find<Light>("Table glow 0").intensity > 2 * glow);
        var middle = P("encore.middle");
        Assert.DoesNotContain("hint: E", h.Do(E(Middle))); // still "Candlelight encore"
        Assert.Equal(middle, P("encore.middle"));
        // Four more seconds end the encore, and every row is back at 0/3.
        Assert.Contains("hint: E   Raise this row’s lanterns   •   0/3 rows", h.Do("wait 4"));
    }

    [Fact]
    public void Job14_WinterglassChimesInRailOrderOpenTheGate()
    {
        using var h = new H();
        // C(i) presses E at chime i, x 24 and z -65 - 2i, so C(0) is at z -65 and C(3) at z -71.
        static string C(int i) => E("24 1 " + (-65 - 2 * i));
        // Skipping from chime 0 to chime 2 rings only bell 0, leaves progress at 0 and keeps the
        // gate closed.
        var o = h.Do(Visit + C(0) + C(2));
        Assert.Equal(new[] { "sound: Winter bell 0" }, Lines(o, "sound:"));
        Assert.Equal(0, P("line.progress"));
        Assert.True(Find<Collider>("Winterglass gate collision").enabled);
        // Chimes 0 to 3 in rail order ring bells 0 to 3, take progress to 4 and switch off the
        // gate's collider and renderer.
        o = h.Do(C(0) + C(1) + C(2) + C(3) + "wait 0.1");
        Assert.Equal(new[] { 0, 1, 2, 3 }.Select(n => "sound: Winter bell " + n), Lines(o, "sound:"));
        Assert.Contains("hint: The winterglass gate is open", o);
        Assert.Equal(4, P("line.progress"));
        Assert.False(Find<Collider>("Winterglass gate collision").enabled || Find<Renderer>("Winterglass gate").enabled);
    }

    [Fact]
    public void Job15_SceneryMovesAndTheVenueSkyComesAndGoes()
    {
        using var h = new H();
        // Entering the venue leaves no sky and sets the sun to Moonlight; the last assert shows
        // that leaving restores both.
        Assert.Contains("sky: none, sun: Moonlight", h.Do("key F5;wait 0.5"));
        var snow = Find<MeshFilter>("Courtyard snowfall").sharedMesh;
        Light lamp = Find<Light>("Practical lamp"), glow = Find<Light>("Table glow 0");
        // The first snowfall vertex and both intensities are saved, and each must change within
        // 0.1 s.
        var before = (snow.vertices[0], lamp.intensity, glow.intensity);
        h.Do("wait 0.1");
        Assert.NotEqual(before.Item1, snow.vertices[0]);
        Assert.NotEqual(before.Item2, lamp.intensity);
        Assert.NotEqual(before.Item3, glow.intensity);
        Assert.Contains("sky: Level sky, sun: Sun", h.Do("key F5;wait 0.5"));
    }

    [Fact]
    public void Job16_HostFillsMissingKeysOnceASecondAndFreesDepartedPlayers()
    {
        using var h = new H();
        // Progress set to 2 before the visit must read 0 after it.
        h.Do("room 2 3;prop StarlightCabaret.line.progress 2;key F5;wait 0.5");
        Assert.Equal(0, P("line.progress"));
        var props = Example.Host.Room.CustomProperties;
        const string Key = "StarlightCabaret.post.lock";
        props.Remove(Key);
        // The host must put the missing key back within 51 polls of 0.02 s, about a second.
        for (int n = 0; !props.ContainsKey(Key); n++) { Assert.True(n < 51); h.Do("wait 0.02"); }
        props.Remove(Key);
        // A key removed right after a refill is still missing 0.9 s later but present by 1.1 s,
        // which pins the refill to once a second.
        h.Do("wait 0.9");
        Assert.False(props.ContainsKey(Key));
        h.Do("wait 0.2");
        Assert.Equal(0, P("post.lock"));
        // Each of the three values names player 3. After leave 3 and 1.1 s, all of them must read
        // 0.
        h.Do("prop StarlightCabaret.v1.gift2 -3;prop StarlightCabaret.seat.4 3;prop StarlightCabaret.loop.seat1 3;leave 3;wait 1.1");
        Assert.Equal(new object[] { 0, 0, 0 }, new[] { P("v1.gift2"), P("seat.4"), P("loop.seat1") });
        props.Remove(Key);
        // After master 2 the removed key must still be missing 1.1 s later.
        h.Do("master 2;wait 1.1");
        Assert.False(props.ContainsKey(Key)); // only the host fills in
    }
}
