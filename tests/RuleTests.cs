/*
 * Checks the mod's rules, branches and failure paths through a shared test world, driving it
 * mostly with `Play` script commands and then asserting on captured output, on the ZDOs the world
 * holds, or on direct calls into the rule classes. Routed calls are delivered by hand with
 * hand-built packages to act as the server or another peer. `Unanswered` temporarily swaps a
 * registered handler for one that does nothing, so the code under test waits for an answer that
 * never comes. Several tests move the player, add blocks or change world keys, and put back only
 * some of what they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using TownPortal.Runic;
using UnityEngine;
using Xunit;

namespace TownPortal.Tests
{
    // The rules, branches and error paths the jobs rest on.
    public class RuleTests : WorldTest
    {
        public RuleTests(HostFixture world) : base(world)
        {
        }

        /// <summary>
        /// Reads the private routed-call table of the live `ZRoutedRpc` instance by reflection,
        /// keyed by method name, so tests can swap single handlers.
        /// </summary>
        private static Dictionary<string, Delegate> Handlers =>
            (Dictionary<string, Delegate>)typeof(ZRoutedRpc).GetField("m_functions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ZRoutedRpc.instance);

        // Runs the action while the named routed call is swallowed, as if its answer were still on the way.
        private static void Unanswered(string method, Action action)
        {
            // The real handler is kept before the swap. The finally block puts it back even when
            // an assertion inside the action throws, so later tests get real answers again.
            Delegate handler = Handlers[method];
            Handlers[method] = new Action<long, ZPackage>((sender, pkg) => { });
            try
            {
                action();
            }
            finally
            {
                Handlers[method] = handler;
            }
        }

        /// <summary>
        /// Builds a box collider on the "piece" layer. Size is the full extent, so the wall below
        /// (20 × 4 × 0.5 at z = 2) spans z 1.75 to 2.25.
        /// </summary>
        private static GameObject Block(Vector3 center, Vector3 size)
        {
            GameObject block = new GameObject("block");
            block.layer = LayerMask.NameToLayer("piece");
            block.AddComponent<BoxCollider>().size = size;
            block.transform.position = center;
            return block;
        }

        [Fact]
        public void SavedSettings_AKeyWithCtrlAndAPriceSetAfterTheMoveStay()
        {
            string folder = HostFixture.TempFolder();
            string file = Path.Combine(folder, "com.townportal.mod.cfg");
            // The internal flag already says the price was moved, so loading must keep the stored
            // 250. The open key with a modifier must also survive the load and the rewrite of the
            // file.
            File.WriteAllText(file, "[Client]\nOpen = T + LeftControl\n\n[Server]\nHaldorPrice = 250\n\n[Internal]\nHaldorPriceMovedTo500 = true\n");
            Start(folder, "");
            string saved = File.ReadAllText(file);
            Assert.Contains("Open = T + LeftControl", saved);
            Assert.Contains("HaldorPrice = 250", saved);
        }

        [Fact]
        public void Loot_ALostRollStillSettlesTheChestAndEachPrefabIsLoggedOnce()
        {
            // Chance 0 makes both chests lose their roll. Chance 1 is set only afterwards, and
            // going 150 away and back reloads the chests, so a second roll would show up as tomes
            // in them.
            Play("config Server.MysteriousTomeDropChance = 0", "config Debug.LogChestPrefabs = true");
            string output = Play("spawn TreasureChest_blackforest", "face 180", "spawn TreasureChest_blackforest", "wait 0.2",
                "config Server.MysteriousTomeDropChance = 1", "goto 150 0", "goto 0 0", "wait 0.2");
            // Two chests of the same prefab were rolled, yet the prefab log line must appear
            // exactly once.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "Tome roll: TreasureChest_blackforest may hold a Mysterious Tome."));
            int chest = "TreasureChest_blackforest".GetStableHashCode();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == chest))
            {
                // Every chest carries the rolled flag and holds no tome, so a lost roll still
                // counts as settled.
                Assert.True(zdo.GetBool("TownPortal_TomeRolled", false));
                Assert.Equal(0, ZNetScene.instance.m_instances[zdo].GetComponent<Container>().GetInventory().CountItems("Mysterious Tome"));
            }
        }

        [Fact]
        public void KeyText_NamesKeysAsTheTomeDescriptionShowsThem()
        {
            Assert.Equal("Left Ctrl + 5", Content.KeyText(new KeyboardShortcut(KeyCode.Alpha5, KeyCode.LeftControl)));
            Assert.Equal("Numpad 7", Content.KeyText(new KeyboardShortcut(KeyCode.Keypad7)));
            Assert.Equal("Right Alt + Mouse 3", Content.KeyText(new KeyboardShortcut(KeyCode.Mouse3, KeyCode.RightAlt)));
            Assert.Equal("`", Content.KeyText(new KeyboardShortcut(KeyCode.BackQuote)));
            // An empty shortcut gives null rather than an empty string.
            Assert.Null(Content.KeyText(KeyboardShortcut.Empty));
            Play("config Client.Open = None");
            // With the keyboard binding set to None, the description falls back to the gamepad
            // chord text.
            Assert.StartsWith("Restored to its former glory. While it is in your inventory, L2 + right stick opens", Content.TomeDescription());
        }

        [Fact]
        public void Placement_PicksTheClearSideAndRefusesWater()
        {
            GameObject wall = Block(new Vector3(0f, 34f, 2f), new Vector3(20f, 4f, 0.5f));
            // Cooldown 1 lets each later press follow a 1.2 s wait. The wall stands just ahead at
            // positive z.
            Play("give TownPortal_Tome", "config Server.CooldownSeconds = 1", "press LeftAlt+H");
            // The door must land on the open side behind the caster, below z = 1, not in the wall.
            Assert.True(Only(Content.DoorName).GetPosition().z < 1f);
            UnityEngine.Object.DestroyImmediate(wall);

            // High above the world, as in a dungeon, the door stands on the floor at the caster's height.
            GameObject floor = Block(new Vector3(0f, 4999.5f, 0f), new Vector3(40f, 1f, 40f));
            Me.transform.position = new Vector3(0f, 5000f, 0f);
            // The 1 m floor's top is at 5000, the player's height, so the door must stand within
            // 0.1 of 5000.
            Play("wait 1.2", "press LeftAlt+H");
            Assert.True(Mathf.Abs(Only(Content.DoorName).GetPosition().y - 5000f) < 0.1f);
            UnityEngine.Object.DestroyImmediate(floor);

            // This spot is expected to be water, and the press must be refused with a message.
            Me.transform.position = new Vector3(450f, 20f, 0f);
            Assert.Contains("MESSAGE: The door has nowhere to open.", Play("wait 1.2", "press LeftAlt+H"));
            // Puts the player back at the usual start for the tests that follow.
            Me.transform.position = new Vector3(0f, 32f, 0f);
        }

        [Fact]
        public void Rules_WorldKeysBossesItemsAndDungeonExits()
        {
            Play("console setkey NoPortals");
            // The world key that seals portals wins before any other check.
            Assert.False(Rules.PortalsAllowed(out string sealedWorld));
            Assert.Equal("Portals are sealed in this world.", sealedWorld);
            Play("console removekey NoPortals", "console setkey NoBossPortals");
            // The boss key alone allows portals until a boss is actually spawned nearby.
            Assert.True(Rules.PortalsAllowed(out _));
            Play("spawn Eikthyr");
            Assert.False(Rules.PortalsAllowed(out string boss));
            Assert.Equal("Portals are sealed while a boss is near.", boss);
            Play("console removekey NoBossPortals", "give CopperOre");
            // Carrying ore blocks passing, reported with the game's own localisation token. The
            // TeleportAll key lifts that.
            Assert.False(Rules.CanPass(Me, out string items));
            Assert.Equal("$msg_noteleport", items);
            Play("console setkey TeleportAll");
            Assert.True(Rules.CanPass(Me, out _));
            // A point inside a dungeon comes out onto the ground below it.
            Assert.Equal(new Vector3(5f, 32f, 5f), Rules.OutsideDungeon(new Vector3(5f, 5032f, 5f)));
            // On open ground near height 32 the floor found is 32.4, to three places. At 5010 the
            // given height comes back unchanged.
            Assert.Equal(32.4f, Rules.FloorNear(new Vector3(5f, 0f, 5f), 32f), 3);
            Assert.Equal(5010f, Rules.FloorNear(new Vector3(5f, 5010f, 5f), 5010f));
            // A zero custom spawn point makes the destination fall back to the world start.
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(Vector3.zero);
            Rules.Destination(Me, out bool worldStart);
            Assert.True(worldStart);
        }

        [Fact]
        public void Net_RefusesEachWayAnOpenCanFail()
        {
            // The refusals are checked in order: tome missing, build tool out, no connection,
            // sealed world, then cooldown after one press that succeeds.
            Assert.Contains("MESSAGE: The Tome of Town Portal has to be in your inventory.", Play("press LeftAlt+H"));
            Play("give TownPortal_Tome", "give Hammer", "build");
            Assert.Contains("MESSAGE: Put away your build tool first.", Play("press LeftAlt+H"));
            Play("build");
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Clearing the instance makes the client look disconnected. It is restored at once so
            // later commands can send again.
            ZRoutedRpc.instance = null;
            string offline = Play("press LeftAlt+H");
            ZRoutedRpc.instance = rpc;
            Assert.Contains("MESSAGE: You are not connected to a world.", offline);
            Play("console setkey NoPortals");
            Assert.Contains("MESSAGE: Portals are sealed in this world.", Play("press LeftAlt+H"));
            Play("console removekey NoPortals", "press LeftAlt+H");
            Assert.Contains("MESSAGE: The tome is not ready.", Play("press LeftAlt+H"));
        }

        [Fact]
        public void Net_ASecondPressWaitsForTheAnswerAndAStaleAnswerFreesNothing()
        {
            Play("give TownPortal_Tome");
            Unanswered("TownPortal_Request", () =>
            {
                // The request goes out but its answer is swallowed, so the client stays waiting.
                Play("press LeftAlt+H");
                Assert.Contains("MESSAGE: The door is already opening...", Play("press LeftAlt+H"));
                // A reply with request id -5, which matches no pending request. Its message is
                // still shown, but the press after it must show that the open is still pending.
                ZPackage stale = new ZPackage();
                stale.Write(-5);
                stale.Write(false);
                stale.Write("An old answer.");
                stale.Write(ZDOID.None);
                Assert.Contains("MESSAGE: An old answer.", CaptureDeliver(ZDOMan.GetSessionID(), "TownPortal_Opened", stale));
                Assert.Contains("MESSAGE: The door is already opening...", Play("press LeftAlt+H"));
                // After 12.5 s of waiting the client gives up and says so. That clears the pending
                // state, so the press after the swap back succeeds.
                Assert.Contains("MESSAGE: The server did not answer. Try again in a moment.", Play("wait 12.5"));
            });
            Assert.Contains("MESSAGE: A door opens", Play("press LeftAlt+H"));
            // Answers from anyone but the server are dropped.
            ZNetPeer ulf = ZNet.instance.AddPeer("Ulf", false);
            ZPackage forged = new ZPackage();
            forged.Write(false);
            forged.Write("Forged.");
            Assert.DoesNotContain("Forged.", CaptureDeliver(ulf.m_uid, "TownPortal_Deny", forged));
        }

        private static string CaptureDeliver(long sender, string method, ZPackage pkg)
        {
            // Delivers as if it came from `sender` and returns whatever the handling printed.
            return HostFixture.Capture(() => ZRoutedRpc.instance.Deliver(sender, method, pkg));
        }

        [Fact]
        public void Net_TheDoorRefusesClosedDoorsAndForbiddenItems()
        {
            Open();
            Play("give CopperOre");
            Assert.Contains("MESSAGE: You can't teleport with some of your items", Play("walk 3"));
            Play("face 180", "walk 3", "wait 2.1");
            ZDO door = Only(Content.DoorName);
            // Sets the door's expiry to tick 1, long past, so the door counts as closed on the
            // next approach.
            door.Set("expireTicks", 1L);
            // Strips everything but the tome, so the only refusal left to hit is the closed door.
            foreach (var item in Me.GetInventory().GetAllItems().ToArray())
                if (item.m_shared.m_name != "Tome of Town Portal") Me.GetInventory().RemoveItem(item);
            string closed = Play("face 0", "walk 3");
            Assert.Contains("MESSAGE: The door has closed.", closed);
            // The closed door must refuse without ever starting a step through.
            Assert.DoesNotContain("Town portal: stepping through door", closed);
        }

        [Fact]
        public void PortalService_SweepsLeftoversRestoresGatesAndReplacesOldDoors()
        {
            Play("give TownPortal_Tome", "config Server.CooldownSeconds = 1", "press LeftAlt+H", "walk 3", "wait 3");
            // The door's record is destroyed behind the service's back after stepping through. The
            // next sweep, after 1.1 s, must remove the leftovers and the gate with them.
            ZDOMan.instance.DestroyZDO(Only(Content.DoorName));
            Assert.Contains("Removed 1 leftover town portal records.", Play("wait 1.1"));
            Assert.Equal(0, Count(Content.GateName));
            Play("press LeftAlt+H");
            FaceTo(Only(Content.DoorName).GetPosition());
            Play("walk 3", "wait 3");
            // With the door still standing, a missing return gate is rebuilt by the sweep.
            ZDOMan.instance.DestroyZDO(Only(Content.GateName));
            Assert.Contains("Restored the return gate for Ragnar's town portal.", Play("wait 1.1"));
            Assert.Equal(1, Count(Content.GateName));
            ZDOID first = Only(Content.DoorName).m_uid;
            // A new press while a door exists replaces it with a fresh ZDO and removes the old
            // gate.
            Play("press LeftAlt+H");
            Assert.Equal(1, Count(Content.DoorName));
            Assert.NotEqual(first, Only(Content.DoorName).m_uid);
            Assert.Equal(0, Count(Content.GateName));
        }

        [Fact]
        public void MapPin_TheServersListReplacesEveryLocalPin()
        {
            Open();
            // A pin list: count, two longs, position, label. Delivering it as the server must
            // replace every local pin, including the player's own door pin.
            ZPackage list = new ZPackage();
            list.Write(1);
            list.Write(5L);
            list.Write(7L);
            list.Write(new Vector3(1f, 2f, 3f));
            list.Write("Bjorn's town portal");
            ZRoutedRpc.instance.Deliver(ZDOMan.GetSessionID(), "TownPortal_PinList", list);
            string map = Play("map");
            Assert.Contains("PIN: Bjorn's town portal at (1, 2, 3)", map);
            Assert.DoesNotContain("Ragnar", map);
            // The locally packed list is read back: one entry, whose first long is the live door's
            // owner id.
            ZPackage all = new ZPackage(MapPin.PackAll().GetArray());
            Assert.Equal(1, all.ReadInt());
            Assert.Equal(Only(Content.DoorName).m_uid.UserID, all.ReadLong());
        }

        [Fact]
        public void Shop_EmptyFieldsAreFilledBeforeTheWindowReadsThem()
        {
            Trader.TradeItem broken = new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_requiredGlobalKey = null };
            // `Fill` returns the name of the field it filled and sets it to an empty string. On an
            // already filled entry it returns null.
            Assert.Equal("m_requiredGlobalKey", TradeItemGuard.Fill(broken));
            Assert.Equal("", broken.m_requiredGlobalKey);
            Assert.Null(TradeItemGuard.Fill(broken));
            broken.m_requiredGlobalKey = null;
            global::World.Haldor.m_items.Add(broken);
            try
            {
                // The broken entry is put back into the trader and must be repaired and logged
                // when the shop window opens. The finally block removes it so the trader stays as
                // it was.
                Assert.Contains("A shop entry (Wood) had empty fields (m_requiredGlobalKey)", Play("trade"));
            }
            finally
            {
                global::World.Haldor.m_items.Remove(broken);
            }
        }

        [Fact]
        public void SpawnRecord_TheClaimIsSavedWithItsPositionAndSurvivesDeath()
        {
            Claim();
            string storage = "TelriLio_BoatSpawn_" + ZNet.instance.GetWorldUID();
            // The stored value splits on '|'. Field 0 is the 32-character key and field 3 is the
            // last known z, written with invariant culture.
            string[] saved = Me.m_customData[storage].Split('|');
            Assert.Equal(SpawnRecord.CurrentKey, saved[0]);
            Assert.Equal(32, saved[0].Length);
            Assert.Equal(SpawnRecord.LastKnownPosition.z, float.Parse(saved[3], System.Globalization.CultureInfo.InvariantCulture));
            Play("die");
            Assert.True(SpawnRecord.Has);
            // A value with no separators gives a key alone and no last known position.
            Me.m_customData[storage] = "onlykey";
            SpawnRecord.ReadFromPlayer(Me);
            Assert.Equal("onlykey", SpawnRecord.CurrentKey);
            Assert.False(SpawnRecord.HasLastKnownPosition);
        }

        [Fact]
        public void ServerLookup_FindsAStoneOnAVehicleFromTheVesselsPlace()
        {
            Quaternion turned = Quaternion.Euler(0f, 90f, 0f);
            ZDO vessel = ZDOMan.instance.CreateNewZDO(new Vector3(100f, 32f, 50f), "Karve".GetStableHashCode());
            vessel.SetRotation(turned);
            vessel.Set("PersistentID".GetStableHashCode(), 42);
            ZDO stone = ZDOMan.instance.CreateNewZDO(new Vector3(0f, 0f, 0f), TotemPrefab.PrefabHash);
            stone.Set(ZDOVars.s_owner, 4242L);
            stone.Set(SpawnTotem.KeyHash, "boat");
            stone.Set("MBParentId".GetStableHashCode(), 42);
            stone.Set("MBPosition".GetStableHashCode(), new Vector3(2f, 1f, 0f));
            stone.Set("MBRotation".GetStableHashCode(), Quaternion.identity);
            ServerLookup.Result found = ServerLookup.Find(4242L, "boat");
            Assert.True(found.Found && found.OnVehicle);
            // The vessel at (100, 32, 50) is turned 90°, so the mount offset (2, 1, 0) becomes (0,
            // 1, −2). The expected (100.85, 33.05, 48) adds 0.05 up and 0.85 along the turned
            // facing.
            Assert.True(Vector3.Distance(found.Position, new Vector3(100.85f, 33.05f, 48f)) < 0.01f);
            Assert.False(ServerLookup.Find(4243L, "boat").Found);
            ZDOMan.instance.DestroyZDO(vessel);
            // With the vessel gone, the stone is used where it lies: the origin plus the same 0.05
            // up and 0.85 forward.
            ServerLookup.Result stray = ServerLookup.Find(4242L, "boat");
            Assert.False(stray.OnVehicle);
            Assert.True(Vector3.Distance(stray.Position, new Vector3(0f, 0.05f, 0.85f)) < 0.01f);
        }

        [Fact]
        public void Respawn_AnUnansweredLookupFallsBackToTheLastKnownPlace()
        {
            Play("goto 40 0");
            Claim();
            Play("goto 60 0");
            Vector3 stone = Only(TotemPrefab.PrefabName).GetPosition();
            string output = null;
            // The server lookup on death is swallowed, so the respawn must use the last known
            // place, within 2.5 of the stone. It must also return to the idle phase.
            Unanswered("TelriLio_BoatSpawn_Find", () => output = Play("die"));
            Assert.Contains("Server did not answer the spawn point lookup", output);
            Assert.True(Vector3.Distance(Me.transform.position, stone) < 2.5f);
            Assert.Equal(RespawnController.Phase.Idle, RespawnController.State);
        }

        [Fact]
        public void SpawnPointCommand_OnlyAdminsTouchAnotherPlayersClaim()
        {
            Claim();
            // A command package: 1, true, the target player's name, empty string.
            ZPackage Ask()
            {
                ZPackage ask = new ZPackage();
                ask.Write(1);
                ask.Write(true);
                ask.Write("Ragnar");
                ask.Write("");
                return ask;
            }
            // A non-admin peer asks to clear another player's claim, and the stone's owner must
            // stay 4242.
            ZRoutedRpc.instance.Deliver(ZNet.instance.AddPeer("Ulf", false).m_uid, "TownPortal_SpawnPointCmd", Ask());
            Assert.Equal(4242L, Only(TotemPrefab.PrefabName).GetLong(ZDOVars.s_owner, 0L));
            ZNetPeer astrid = ZNet.instance.AddPeer("Astrid", true);
            // The same request from an admin clears the owner to 0, reports one stone, and drops
            // the local record.
            string output = CaptureDeliver(astrid.m_uid, "TownPortal_SpawnPointCmd", Ask());
            Assert.Contains("townportal_spawnpoint: Astrid cleared the spawn point of Ragnar (1 stones).", output);
            Assert.Equal(0L, Only(TotemPrefab.PrefabName).GetLong(ZDOVars.s_owner, 0L));
            Assert.False(SpawnRecord.Has);
        }
    }
}
