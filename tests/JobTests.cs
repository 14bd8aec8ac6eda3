/*
 * Each test plays one job through the shared example host and checks two things: the text the host
 * prints, and the world state read directly from ZDOMan, ZNetScene and ObjectDB. The tests rely on
 * WorldTest's reset for a clean start and build on its Open and Claim helpers. Settings they
 * change are either in Fresh's reset list or put back by the test itself. J19 alone runs a
 * separate process, because what it checks happens only at start.
 */
using System.IO;
using System.Linq;
using System.Threading;
using TownPortal.Runic;
using UnityEngine;
using Xunit;

namespace TownPortal.Tests
{
    // One test a job of JOBS.md, played through the example host.
    public class JobTests : WorldTest
    {
        public JobTests(HostFixture world) : base(world)
        {
        }

        /// <summary>
        /// Description, icons and other item-wide data live on the prefab's shared data, so reading
        /// it here shows what the plug-in set at load or after a setting changed.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Shared(string item) =>
            ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// The status effect is looked up by the stable hash of its name, and its m_ttl shows the
        /// duration that the settings pushed into it.
        /// </summary>
        private static float Ttl(string effect) => ObjectDB.instance.GetStatusEffect(effect.GetStableHashCode()).m_ttl;

        /// <summary>
        /// Passing true includes inactive children, which lets J8 still find the gate label after
        /// it is hidden.
        /// </summary>
        private static T Loaded<T>(string prefab) where T : Component =>
            ZNetScene.instance.m_instances[Only(prefab)].GetComponentInChildren<T>(true);

        [Fact]
        public void J1_LoadBindsEverySettingMovesRetiredValuesAndBuildsContent()
        {
            // Checks the file as saved after boot: every section is present, the prepared old
            // values are rewritten, and the marker that records the price move is present.
            string file = File.ReadAllText(World.ConfigFile);
            foreach (string section in new[] { "[Client]", "[Server]", "[Debug]", "[Internal]", "[Runic Spawn Point]" })
                Assert.Contains(section, file);
            Assert.Contains("Open = H + LeftAlt", file);
            Assert.Contains("HaldorPrice = 500", file);
            Assert.Contains("HaldorPriceMovedTo500 = true", file);
            Assert.Contains(HarmonyLib.Harmony.GetAllPatchedMethods(), m => m.Name == "SetControls");
            Assert.NotNull(ZNetScene.instance.GetPrefab(Content.DoorName));
            Assert.NotNull(ZNetScene.instance.GetPrefab(Content.GateName));
        }

        [Fact]
        public void J2_ChangedAndSyncedSettingsTakeEffect()
        {
            Play("config Server.DurationSeconds = 30", "config Client.Open = G + LeftShift");
            Assert.Equal(30f, Ttl(Content.SeHome));
            // The description follows the new binding at once, with the modifier named first: "G +
            // LeftShift" reads as "Left Shift + G".
            Assert.StartsWith("Restored to its former glory. While it is in your inventory, Left Shift + G or L2", Shared(Content.TomeName).m_description);
            // "sync" applies a value as if the server sent it, and the host reports that the
            // server changed settings.
            Assert.Contains("The server changed Town Portal settings.", Play("sync Server.CooldownSeconds = 20"));
            Assert.Equal(20f, Ttl(Content.SeRest));
            Play("console townportal_spawnstone");
            // Status mentions a player base only after RunicSpawnPointIsBase is turned on for the
            // stone just placed.
            Assert.DoesNotContain("in a player base", Play("status"));
            Play("config Server.RunicSpawnPointIsBase = true");
            Assert.Contains("in a player base", Play("status"));
        }

        [Fact]
        public void J3_TheTomeIsMadeAtAWorkbenchFromTheFoundTome()
        {
            Play("spawn piece_workbench", "give SurtlingCore 10", "give GreydwarfEye 25", "give LeatherScraps 15", "give DeerHide 5");
            // The real tome cannot be crafted until the mysterious tome is in the inventory.
            Assert.DoesNotContain("Crafted", Play("craft TownPortal_Tome"));
            Play("give TownPortal_MysteriousTome");
            // The found tome itself has no recipe; it can only be found or bought.
            Assert.Contains("There is no recipe", Play("craft TownPortal_MysteriousTome"));
            Assert.Contains("Crafted Tome of Town Portal.", Play("craft TownPortal_Tome"));
            // The inventory ends as that single item, so the found tome and all the given
            // materials were used up.
            Assert.EndsWith("inventory: Tome of Town Portal x1", Play("status").Trim());
            Assert.NotNull(Shared(Content.TomeName).m_icons[0]);
            Assert.NotNull(Shared(Content.MysteriousName).m_icons[0]);
            // The book model sits on the prefab's "attach" child; its mesh and material names show
            // that the plug-in's own assets were applied.
            MeshFilter book = ObjectDB.instance.GetItemPrefab(Content.TomeName).transform.Find("attach").GetComponent<MeshFilter>();
            Assert.Equal("TownPortal_Tome", book.sharedMesh.name);
            Assert.Equal("TownPortal_Tome_Mat", book.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.Contains("Left Alt + H or L2 + right stick", Shared(Content.TomeName).m_description);
            // The boot log must carry none of the warnings for missing assets.
            Assert.DoesNotContain("stand-in", World.BootOutput);
            Assert.DoesNotContain("missing from the plugin", World.BootOutput);
        }

        [Fact]
        public void J4_OnlyMeadowsAndBlackForestChestsRollTheTome()
        {
            // A chance of 1 makes every eligible chest roll the tome, so one count of zero shows
            // the chest type is excluded.
            Play("config Server.MysteriousTomeDropChance = 1", "spawn TreasureChest_meadows", "wait 0.2");
            Inventory meadows = Loaded<Container>("TreasureChest_meadows").GetInventory();
            Assert.Equal(1, meadows.CountItems("Mysterious Tome"));
            // The tome is added to the chest's loot and does not replace it.
            Assert.True(meadows.GetAllItems().Count > 1);
            // Walking away and back reloads the chest; the count stays at 1, so loading again does
            // not add a second tome.
            Play("goto 150 0", "goto 0 0", "wait 0.2");
            Assert.Equal(1, Loaded<Container>("TreasureChest_meadows").GetInventory().CountItems("Mysterious Tome"));
            Play("face 180", "spawn TreasureChest_mountains", "spawn piece_chest_wood", "wait 0.2");
            Assert.Equal(0, Loaded<Container>("TreasureChest_mountains").GetInventory().CountItems("Mysterious Tome"));
            Assert.Equal(0, Loaded<Container>("piece_chest_wood").GetInventory().CountItems("Mysterious Tome"));
        }

        [Fact]
        public void J5_HaldorSellsTheTomeAfterTheElder()
        {
            Assert.DoesNotContain("Mysterious Tome", Play("trade"));
            // After defeated_gdking is set, the tome appears at 500, the price rewritten at boot.
            Assert.Contains("Mysterious Tome: 500", Play("console setkey defeated_gdking", "trade"));
            Play("console removekey defeated_gdking", "config Server.HaldorRequiresElder = false", "config Server.HaldorPrice = 120");
            Assert.Contains("Mysterious Tome: 120", Play("trade"));
            // HaldorPrice is not in Fresh's reset list, so the test puts it back itself.
            Play("config Server.HaldorPrice = 500");
        }

        [Fact]
        public void J6_TheOpenKeyOpensADoorBesideThePlayer()
        {
            string output = Open();
            // With no bed and no claimed stone, the door leads to the starting stones.
            Assert.Contains("MESSAGE: A door opens toward the starting stones.", output);
            Assert.Contains("status: Nowhere Like Home", Play("status"));
            Assert.Contains("status: The Tome Rests", Play("status"));
            // The pin is named after the local player, Ragnar.
            Assert.Contains("PIN: Ragnar's town portal", Play("map"));
            ZDO door = Only(Content.DoorName);
            Assert.True(Vector3.Distance(door.GetPosition(), Me.transform.position) < 7f);
            // The opening faces the player.
            Vector3 facing = door.GetRotation() * Vector3.forward;
            // A dot product above 0.9 keeps the door's forward within about 26 degrees of the
            // direction to the player.
            Assert.True(Vector3.Dot(facing, (Me.transform.position - door.GetPosition()).normalized) > 0.9f);
        }

        [Fact]
        public void J7_WalkingIntoTheDoorLeadsToTheBedAndRaisesTheGate()
        {
            // Sets a bed at (20, 0), then returns to the origin facing heading 0, so the door now
            // leads to the bed.
            Play("goto 20 0", "bed", "goto 0 0", "face 0");
            Assert.Contains("MESSAGE: A door opens.", Open());
            Play("walk 3", "wait 3");
            // The player arrives within 2 m of the bed, where the ground lies at height 32.
            Assert.True(Vector3.Distance(Me.transform.position, new Vector3(20f, 32f, 0f)) < 2f);
            // The gate raised at the far end records its owner's name in owner_name.
            Assert.Equal("Ragnar", Only(Content.GateName).GetString("owner_name", ""));
        }

        [Fact]
        public void J8_TheReturnGateTakesTheOwnerBackAndClosesBoth()
        {
            Open();
            Play("walk 3", "wait 3");
            // The horizontal point stored on the door as stand_x and stand_z, which the return
            // trip is measured against.
            Vector3 stand = new Vector3(Only(Content.DoorName).GetFloat("stand_x", 0f), 0f, Only(Content.DoorName).GetFloat("stand_z", 0f));
            // Turning to the gate makes it the target of the later look and use commands.
            FaceTo(Only(Content.GateName).GetPosition());
            TMPro.TMP_Text label = Loaded<TMPro.TMP_Text>(Content.GateName);
            Assert.Equal("Ragnar", label.text);
            Assert.True(label.gameObject.activeSelf);
            // Turning ShowGateNames off hides the label within 0.1 s of host time.
            Play("config Client.ShowGateNames = false", "wait 0.1");
            Assert.False(label.gameObject.activeSelf);
            Assert.Contains("Ragnar's return gate (14:5", Play("look"));
            // Using the gate sends the owner back and announces that the door closes.
            Assert.Contains("MESSAGE: The door closes behind you.", Play("use", "wait 3"));
            // Only x and z are compared: the player lands within 1 m of the stored stand point,
            // whatever the height.
            Assert.True(new Vector2(Me.transform.position.x - stand.x, Me.transform.position.z - stand.z).magnitude < 1f);
            Assert.Equal(0, Count(Content.DoorName));
            Assert.Equal(0, Count(Content.GateName));
        }

        [Fact]
        public void J9_DoorsExpireAndShowTheirTimeLeft()
        {
            Open();
            // The door's hover text gives the name, then the time left on the next line.
            Assert.Contains("Ragnar's town portal\n14:5", Play("look"));
            Play("walk 3", "wait 3");
            // Later doors last 1 s; the clear removes the door and gate from the first trip.
            Play("config Server.DurationSeconds = 1", "console townportal_clear", "wait 0.2");
            Open();
            // A frame passes first, so the door has started, as it would in a running game.
            Play("wait 0.1");
            // Both 1.1 s of real time and 1.2 s of host time then pass, each more than the 1 s
            // duration.
            Thread.Sleep(1100);
            // The door expires without any "leftover" message, and its pin is gone with it.
            Assert.DoesNotContain("leftover", Play("wait 1.2"));
            Assert.Equal(0, Count(Content.DoorName));
            Assert.DoesNotContain("town portal", Play("map"));
        }

        [Fact]
        public void J10_EveryPlayerSeesAPinWhileTheDoorLives()
        {
            Play("peer Bjorn");
            // Clearing the log first means the assertions see only RPCs sent from Open onward;
            // each entry reads "peer name:RPC name".
            ZRoutedRpc.instance.Sent.Clear();
            Open();
            Assert.Contains("Bjorn:TownPortal_Pin", ZRoutedRpc.instance.Sent);
            Assert.Contains("PIN: Ragnar's town portal", Play("map"));
            Play("console townportal_clear");
            Assert.Contains("Bjorn:TownPortal_PinClear", ZRoutedRpc.instance.Sent);
            Assert.DoesNotContain("town portal", Play("map"));
        }

        [Fact]
        public void J11_ClearRemovesEveryPortalForTheHostAndRefusesOthers()
        {
            Open();
            Play("walk 3", "wait 3");
            // Two objects are cleared: the door and the gate raised when the player walked
            // through.
            Assert.Contains("CONSOLE: Cleared 2 town portal objects", Play("console townportal_clear"));
            Assert.Equal(0, Count(Content.DoorName) + Count(Content.GateName));
            Assert.DoesNotContain("status:", Play("status"));
            ZNetPeer bjorn = ZNet.instance.AddPeer("Bjorn", false);
            Open();
            // The clear request is delivered as if it came from Bjorn's uid. The door survives,
            // and a deny is sent back to him.
            ZRoutedRpc.instance.Deliver(bjorn.m_uid, "TownPortal_Clear", new ZPackage());
            Assert.Equal(1, Count(Content.DoorName));
            Assert.Contains("Bjorn:TownPortal_Deny", ZRoutedRpc.instance.Sent);
        }

        [Fact]
        public void J12_TheStoneIsBuiltOnceTheTomeIsKnownAndClaimed()
        {
            Play("give Hammer", "give Stone 10", "give Wood 5");
            // Without the tome the stone is missing from the build list.
            Assert.DoesNotContain("TelriLio_BoatSpawnTotem", Play("build"));
            Play("build", "give TownPortal_Tome");
            // Once the tome is in the inventory, the stone appears among the pieces the hammer can
            // build.
            Assert.Contains("TelriLio_BoatSpawnTotem", Play("build"));
            Assert.Contains("Built Runic Spawn Point.", Play("build TelriLio_BoatSpawnTotem", "build"));
            Assert.Contains("Runic Spawn Point ( unclaimed )", Play("look"));
            Assert.Contains("MESSAGE: You will respawn at this Runic Spawn Point.", Play("use"));
            Assert.Contains("( your spawn point )", Play("look"));
            // "use alt" releases the player's own claim.
            Assert.Contains("MESSAGE: You released your Runic Spawn Point.", Play("use alt"));
            // Writing another owner id and name straight into the stone's ZDO makes the stone look
            // claimed by another player.
            Only(TotemPrefab.PrefabName).Set(ZDOVars.s_owner, 77L);
            Only(TotemPrefab.PrefabName).Set(ZDOVars.s_ownerName, "Bjorn");
            Assert.Contains("Claimed by: Bjorn", Play("look"));
            Assert.Contains("MESSAGE: Another player has claimed this Runic Spawn Point.", Play("use"));
        }

        [Fact]
        public void J13_DeathBringsThePlayerBackAtTheClaimedStone()
        {
            Play("goto 40 0");
            Claim();
            Vector3 spot = Only(TotemPrefab.PrefabName).GetPosition();
            // Dying 20 m away brings the player back within 2.5 m of the claimed stone.
            string died = Play("goto 60 0", "die");
            Assert.Contains("Respawning at Runic Spawn Point", died);
            Assert.True(Vector3.Distance(Me.transform.position, spot) < 2.5f);
            ZDO stone = Only(TotemPrefab.PrefabName);
            ZNetScene.instance.Destroy(ZNetScene.instance.m_instances[stone].gameObject);
            Play("goto 30 30", "bed", "goto 40 0");
            // Once the stone is destroyed and a bed is set elsewhere, no spawn record is left.
            Assert.False(SpawnRecord.Has);
            Claim();
            Play("console townportal_clear");
            ZNetScene.instance.Destroy(ZNetScene.instance.m_instances[Only(TotemPrefab.PrefabName)].gameObject);
            // Here the claimed stone is destroyed without a visit first. The death reports it gone
            // and falls back to the bed at (30, 32, 30).
            Assert.Contains("MESSAGE: Your Runic Spawn Point is gone", Play("die"));
            Assert.True(Vector3.Distance(Me.transform.position, new Vector3(30f, 32f, 30f)) < 2f);
        }

        [Fact]
        public void J14_TheDoorLeadsToTheStoneAndFollowsIt()
        {
            Claim();
            Play("goto 40 0", "face 0");
            // With a claimed stone, the door leads to the spawn point instead of the starting
            // stones.
            Assert.Contains("A door opens toward your spawn point.", Play("press LeftAlt+H"));
            Play("walk 3", "wait 3");
            ZDO stone = Only(TotemPrefab.PrefabName);
            Assert.True(Vector3.Distance(Me.transform.position, stone.GetPosition()) < 3f);
            Vector3 moved = new Vector3(30f, 32f, 30f);
            ZNetScene.instance.m_instances[stone].transform.position = moved;
            Play("wait 2.5");
            // After 2.5 s the door's destination has followed the moved stone, and the gate has
            // moved with it, each within 1.5 m.
            Assert.True(Vector3.Distance(PortalService.DestOf(Only(Content.DoorName)), moved) < 1.5f);
            Assert.True(Vector3.Distance(Only(Content.GateName).GetPosition(), moved) < 1.5f);
            ZNetScene.instance.Destroy(ZNetScene.instance.m_instances[stone].gameObject);
            Assert.Contains("MESSAGE: Your Runic Spawn Point is gone. Your door now leads to the starting stones.", Play("wait 2.5"));
            // Losing the stone empties the door's totem_key, so the door no longer refers to it.
            Assert.Equal("", Only(Content.DoorName).GetString("totem_key", ""));
            // The gate is raised again at the door's new destination.
            Play("wait 1.1");
            // More than 10 m from where the stone stood, so the gate has left the old destination.
            Assert.True(Vector3.Distance(Only(Content.GateName).GetPosition(), moved) > 10f);
        }

        [Fact]
        public void J15_TheMapShowsYourSpawnPointWhileTheSettingIsOn()
        {
            Claim();
            Assert.Contains("PIN: Your spawn point", Play("wait 2.5", "map"));
            // Turning the setting off removes the pin within 2.5 s.
            Assert.DoesNotContain("Your spawn point", Play("config Client.ShowSpawnPointPin = false", "wait 2.5", "map"));
        }

        [Fact]
        public void J16_TheSpawnPointCommandShowsAndClearsAClaim()
        {
            Claim();
            // The exact console line: position, loaded state and whether the stone stands on land.
            Assert.Contains("CONSOLE: Your spawn point: (0, 32, 1), loaded (a player is near it), on land", Play("console townportal_spawnpoint"));
            Play("console townportal_spawnpoint clear");
            Assert.False(SpawnRecord.Has);
            // Clearing the claim also resets the stone's owner in its ZDO to 0.
            Assert.Equal(0L, Only(TotemPrefab.PrefabName).GetLong(ZDOVars.s_owner, 0L));
            ZNetPeer sigrid = ZNet.instance.AddPeer("Sigrid", false);
            // A peer's player id is read from the ZDO of their character, then written as the
            // stone's owner.
            long sigridId = ZDOMan.instance.GetZDO(sigrid.m_characterID).GetLong(ZDOVars.s_playerID, 0L);
            Only(TotemPrefab.PrefabName).Set(ZDOVars.s_owner, sigridId);
            Assert.Contains("CONSOLE: Sigrid owns 1 stone(s).", Play("console townportal_spawnpoint Sigrid"));
        }

        [Fact]
        public void J17_TheSpawnStoneCommandPlacesAStone()
        {
            Assert.Contains("CONSOLE: Placed a Runic Spawn Point in front of you.", Play("console townportal_spawnstone"));
            // The stone lands within 0.5 m of a point 2 m along world forward, since every test
            // starts facing heading 0.
            Assert.True(Vector3.Distance(Only(TotemPrefab.PrefabName).GetPosition(), Me.transform.position + Vector3.forward * 2f) < 0.5f);
        }

        [Fact]
        public void J18_TheArrivalGuardUndoesAnUpwardLaunch()
        {
            Open();
            Play("walk 3", "wait 3");
            Vector3 arrived = Me.transform.position;
            // Lifts the player 20 m straight up after arriving; 0.1 s later they are back within 1
            // m of the arrival point.
            Me.transform.position = arrived + Vector3.up * 20f;
            Play("wait 0.1");
            Assert.True(Vector3.Distance(Me.transform.position, arrived) < 1f);
        }

        [Fact]
        public void J19_TheOldStandaloneModTurnsTheSpawnPointOff()
        {
            // The separate process starts from a new folder with an empty config and loads this
            // test assembly, whose OldRunicSpawnPoint carries the old mod's plugin id.
            string output = Start(HostFixture.TempFolder(), "give TownPortal_Tome\nconsole townportal_spawnstone\npress LeftAlt+H", typeof(OldRunicSpawnPoint).Assembly.Location);
            Assert.Contains("The old Runic Spawn Point mod (telrilio.boatspawn", output);
            Assert.Contains("MESSAGE: Remove the old Runic Spawn Point mod. Town Portal now includes it.", output);
            // With the old mod present, the stone is not registered, but the door still opens to
            // the starting stones.
            Assert.Contains("CONSOLE: The Runic Spawn Point is not registered.", output);
            Assert.Contains("MESSAGE: A door opens toward the starting stones.", output);
        }

        [Fact]
        public void J20_HoldingLTWithCrouchDoesNotCrouch()
        {
            Play("give TownPortal_Tome");
            // Holding the left trigger with crouch opens a door without the crouch taking effect.
            Assert.Contains("MESSAGE: A door opens", Play("pad JoyLTrigger+JoyCrouch"));
            Assert.DoesNotContain("crouching", Play("status"));
            // Crouch pressed alone still makes the player crouch.
            Assert.Contains("crouching", Play("pad JoyCrouch", "status"));
            Play("pad JoyCrouch");
        }

        [Fact]
        public void J21_TickTimingIsLoggedAtMostEveryTenSeconds()
        {
            // The first timing line appears within 1.1 s of turning the setting on.
            string output = Play("config Debug.LogTickTiming = true", "wait 1.1");
            Assert.Contains("Town portal host tick:", output);
            // Nothing is logged over the next 8 s, at most 9.1 s after the first line. A line
            // follows within the 3 s after that, by 12.1 s.
            Assert.DoesNotContain("Town portal host tick:", Play("wait 8"));
            Assert.Contains("Town portal host tick:", Play("wait 3"));
        }

        [Fact]
        public void J22_TheDoorGlowsBlueAndShowsTheTargetFoundEffectNearby()
        {
            Open();
            PortalLook look = Loaded<PortalLook>(Content.DoorName);
            // Waiting 1.1 s lets the door's look settle before its colours are read.
            Play("wait 1.1");
            Color glow = look.Model.material.GetColor("_EmissionColor");
            // The emission is strongly blue: blue above 1.7 and red below 1.1.
            Assert.True(glow.b > 1.7f && glow.r < 1.1f);
            Assert.True(look.TargetFound.m_active);
            Assert.Equal(new Color(0.30f, 0.62f, 1f), Loaded<Light>(Content.DoorName).color);
            Play("goto 0 -20");
            // Moving 20 m away turns the target-found effect off.
            Assert.False(look.TargetFound.m_active);
        }
    }

    // Stands in for the old standalone mod being installed, for J19.
    [BepInEx.BepInPlugin("telrilio.boatspawn", "Runic Spawn Point", "1.0.0")]
    public class OldRunicSpawnPoint : BepInEx.BaseUnityPlugin
    {
    }
}
