using System.IO;
using System.Linq;
using BraneVia.SDK;
using UnityEngine;
using Xunit;

namespace BraneVia.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, each through the start's scene against the server
    /// stand-in, then the error paths those jobs rest on.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Takes the first player controller in the scene; each test here has one local player.
        /// </summary>
        private static Vector3 PlayerPosition() => Object.FindAnyObjectByType<NORBELORPlayerController>().transform.position;

        [Fact]
        public void Login_SanitizesTheHandleAndEnters()
        {
            using var s = new Session();
            string screen = s.Screen();
            Assert.Contains("TextField \"127.0.0.1\"", screen);
            Assert.Contains($"Label \":{s.Server.Port}\"", screen);
            Assert.Contains("Toggle \" Local Admin Login (ADM_)\"", screen);

            s.Click(s.Find("Label", "Player Handle:"), 300f);
            // "!" is dropped by the handle sanitizer, so "Bob!42" reads "Bob42".
            s.Do("type Bob!42");
            Assert.Contains("TextField \"Bob42\"", s.Screen());
            // Appending 13 more characters stops at 14 characters in total: "Bob42_abcdefgh".
            s.Do("type _abcdefghijkl");
            Assert.Contains("TextField \"Bob42_abcdefgh\"", s.Screen());
            s.Click("Button", "CONNECT TO WORLD");
            s.Until(() => s.Manager.currentState == EngineConnectionState.ActiveGameplay, what: "play");
            // The server receives the handle with a "P_" prefix.
            Assert.Contains("LOGIN P_Bob42_abcdefgh\n", s.ServerLog.ToString());
        }

        [Fact]
        public void Login_ShowsWhyItFailed()
        {
            using var s = new Session();
            // An empty handle is refused on the client, and no socket is opened.
            s.Connect("");
            s.UntilScreen("Label \"Enter a player handle before connecting.\"");

            int port = s.Server.Port;
            // Nothing listens on port 1, so the connect is refused and the button goes into its
            // disabled STANDBY cooldown.
            s.Manager.EngineConfig.serverPort = 1;
            s.Connect("Bob");
            s.UntilScreen("Label \"Connection failed: Connection refused\"");
            s.AssertMatch("Button \"STANDBY \\([0-9.]+s\\)\" .* disabled");

            // The real port is restored before the peer takes the name Bob, so the third attempt
            // reaches the server and gets the duplicate error.
            s.Manager.EngineConfig.serverPort = port;
            using var peer = new WirePeer(port, "Bob").Enter();
            s.Connect("Bob");
            s.UntilScreen("Label \"ERR_DUPLICATE_AUTH\"");
            Assert.Equal(EngineConnectionState.Disconnected, s.Manager.currentState);
        }

        [Fact]
        public void Login_AdminOnLoopbackOnly()
        {
            using var s = new Session(adminToken: "sesame");
            s.Click(s.Find("Label", "Target IP:"), 300f);
            s.Do("key Backspace 9");
            s.Do("type game-host");
            // The admin toggle is offered only for a loopback host and comes back for "localhost".
            Assert.DoesNotContain("Local Admin Login", s.Screen());
            s.Do("key Backspace 9");
            s.Do("type localhost");

            s.Click("Toggle", " Local Admin Login");
            s.Click(s.Find("Label", "Admin Token:"), 300f);
            s.Do("type sesame");
            // The six-character token is masked as six asterisks.
            Assert.Contains("PasswordField \"******\"", s.Screen());
            s.Login("Root");
            // An admin login enters with the "A_" prefix instead of "P_".
            Assert.True(s.Entity("A_Root").IsLocalPlayer);
        }

        [Fact]
        public void Queue_WaitsWhileFullThenPlays()
        {
            using var s = new Session(maxPlayers: 1);
            // Not wrapped in using, because its Dispose is what frees the only slot.
            var peer = new WirePeer(s.Server.Port, "Eve").Enter();
            s.Connect("Bob");
            s.UntilScreen("Label \"Server Full. Estimated Position in Queue: 1\"");
            Assert.Contains("Box \"NORBELOR CORE Engine - Waiting Room\"", s.Screen());

            // Closing the peer's socket frees the slot, and the queued client is admitted without
            // clicking again.
            peer.Dispose();
            s.Until(() => s.Manager.currentState == EngineConnectionState.ActiveGameplay, what: "admission");
            Assert.True(s.Entity("P_Bob").IsLocalPlayer);
        }

        [Fact]
        public void EnterWorld_AppliesConfigAndSpawnsTheWorldAroundTheCamera()
        {
            using var s = new Session();
            // Set to a value the server will overwrite, so the 64 asserted below proves the
            // server's CFG was applied.
            s.Manager.EngineConfig.zoneSize = 1f;
            s.Login("Bob");

            Assert.Equal(64f, s.Manager.EngineConfig.zoneSize);
            Assert.True(s.Entity("P_Bob").IsLocalPlayer);
            Assert.False(s.Entity("B_1").IsLocalPlayer);
            Assert.NotNull(s.Entity("VEH_1"));
            // The camera sits behind and above the player, 6 m from its anchor.
            Vector3 camera = Camera.main.transform.position;
            // The anchor is 1.5 above the player's position.
            Assert.InRange(Vector3.Distance(camera, PlayerPosition() + Vector3.up * 1.5f), 5.9f, 6.1f);
            Assert.True(camera.z < PlayerPosition().z && camera.y > PlayerPosition().y);
            s.UntilScreen("Label \"SERVER UPTIME:\"");
            string screen = s.Screen();
            Assert.Contains("Box \"NORBELOR CORE - DEMO CONTROLS\"", screen);
            Assert.Contains("Box \"NORBELOR Telemetry\"", screen);
            // A clean boot into the world logs no Error or Exception lines.
            Assert.DoesNotContain(s.Logs, l => l.StartsWith("Error") || l.StartsWith("Exception"));
        }

        [Fact]
        public void Move_WalksRunsJumpsAndTellsTheServer()
        {
            using var s = new Session();
            s.Login("Bob");
            using var peer = new WirePeer(s.Server.Port, "Eve").Enter();
            // The server's SET_POS placed the player, 0.1 above its spawn at server (258, 250).
            Assert.Equal(258f, PlayerPosition().x, 2);
            // Client z is 1000 minus server y.
            Assert.Equal(1000f - 250f, PlayerPosition().z, 2);

            float z0 = PlayerPosition().z;
            s.Do("hold W 30");
            float walked = PlayerPosition().z - z0;
            s.Do("hold W+LeftShift 30");
            // Walked distance is subtracted, so this measures only the running hold.
            float ran = PlayerPosition().z - z0 - walked;
            // 30 frames at 60 fps: half a second at 6 m/s walking, 12 m/s running.
            Assert.InRange(walked, 2f, 4f);
            Assert.InRange(ran, 4.5f, 7.5f);

            float ground = PlayerPosition().y;
            s.Do("key Space");
            s.Do("wait 10");
            Assert.True(PlayerPosition().y > ground + 0.5f);
            // Checks for exact equality, so the landing must snap back to the starting height.
            s.Until(() => PlayerPosition().y == ground, what: "landing");

            ushort bob = s.Manager.eidToNetIdLookup["P_Bob"];
            // The peer sees Bob in server coordinates, so its y is mapped back with 1000 − y
            // before it is compared with the client's z.
            s.Until(() => peer.Positions.TryGetValue(bob, out Vector3 p) && System.Math.Abs(1000f - p.y - PlayerPosition().z) < 0.1f, what: "the peer to see Bob");
        }

        [Fact]
        public void RemoteEntities_InterpolateLeaveAndRide()
        {
            using var s = new Session();
            s.Login("Bob");
            NORBELORNetworkIdentity eve;
            using (var peer = new WirePeer(s.Server.Port, "Eve").Enter())
            {
                s.Until(() => s.Entity("P_Eve") != null, what: "Eve's proxy");
                eve = s.Entity("P_Eve");
                // Server (270, 260, 500) should show at client (270, 0, 740): 1000 − 260 = 740,
                // and the proxy stays at height 0.
                peer.SendTelemetry(270f, 260f, 500f);
                s.Until(() => Vector3.Distance(eve.transform.position, new Vector3(270f, 0f, 740f)) < 0.05f, what: "Eve to arrive");
            }
            // Leaving the using block closes the peer. The proxy's GameObject must be destroyed
            // (Unity's == null) and its ID dropped from the lookup.
            s.Until(() => eve == null && !s.Manager.eidToNetIdLookup.ContainsKey("P_Eve"), what: "Eve's removal");

            Transform bot = s.Entity("B_1").transform;
            // The bot rides as a child of the vehicle's "Passenger Socket".
            Assert.Equal("Passenger Socket", bot.parent.name);
            Assert.Equal(s.Entity("VEH_1").transform, bot.parent.parent);
            Vector3 before = bot.position;
            s.Do("wait 30");
            Assert.True(Vector3.Distance(before, bot.position) > 2f);
            // The bot stays exactly 1 above the vehicle while the vehicle moves.
            Assert.Equal(1f, bot.position.y - s.Entity("VEH_1").transform.position.y, 3);
        }

        [Fact]
        public void Zones_FollowZoneEventsOntoNameplates()
        {
            using var s = new Session();
            s.Login("Bob");
            using var peer = new WirePeer(s.Server.Port, "Eve").Enter();
            // Server (262, 240) lies in zone 28.
            peer.SendTelemetry(262f, 240f, 500f);
            s.UntilScreen("Nameplate \"Eve\\nHP: 100 | [Zone: 28]");
            NORBELORNetworkIdentity eve = s.Entity("P_Eve");
            byte epoch = eve.CurrentZoneEpoch;

            // Across the line x = 256 lies zone 27, one column to the west.
            peer.SendTelemetry(250f, 240f, 500f);
            s.UntilScreen("Nameplate \"Eve\\nHP: 100 | [Zone: 27]");
            // With 64-unit zones, x 250 and y 240 both fall in the block from 192 to 256, which
            // gives the origin (192, 192). The epoch advances by one, wrapping at 4.
            Assert.Equal((27, (epoch + 1) & 3, 192f, 192f), (eve.CurrentZoneID, (int)eve.CurrentZoneEpoch, eve.ZoneOriginX, eve.ZoneOriginY));
            // A passenger reports the same zone as its vehicle.
            Assert.Equal(s.Entity("VEH_1").CurrentZoneID, s.Entity("B_1").CurrentZoneID);
        }

        [Fact]
        public void Nameplates_ScaleWithDistanceAndCullPast45()
        {
            using var s = new Session();
            s.Login("Bob");
            using var peer = new WirePeer(s.Server.Port, "Eve").Enter();
            peer.SendTelemetry(262f, 240f, 500f);
            // Eve at client (262, 0, 760) is about 10.8 from Bob at (258, 0, 750).
            s.Until(() => s.Entity("P_Eve") != null && Vector3.Distance(s.Entity("P_Eve").transform.position, new Vector3(262f, 0f, 760f)) < 0.05f, what: "Eve to arrive");
            // Bob's own label is drawn at full scale at a fixed screen point; Eve's, farther from
            // the camera, at about half.
            s.UntilScreen("Nameplate \"Bob\\nHP: 100 | [Zone: 28]\\nRes1: 100 | Res2: 50\" at (960, 681) scale 1.00");
            s.AssertMatch("Nameplate \"Eve\\\\nHP: 100 .* scale 0\\.5[0-9]");

            // Hidden and shown again, Eve's proxy gets its label back.
            s.Entity("P_Eve").gameObject.SetActive(false);
            s.Until(() => !s.Screen().Contains("Nameplate \"Eve"), what: "Eve's label to hide");
            s.Entity("P_Eve").gameObject.SetActive(true);
            s.UntilScreen("Nameplate \"Eve\\nHP: 100");

            // 70 m away, Eve's label goes back to the pool.
            peer.SendTelemetry(262f, 180f, 500f);
            s.Until(() => !s.Screen().Contains("Nameplate \"Eve"), what: "Eve's label to be culled");
            // Culling hides only the label; the entity stays.
            Assert.NotNull(s.Entity("P_Eve"));
            // The pool holds 525 labels in total, as the diagnostics test shows at start.
            Assert.Contains("Label \"Nameplate Pool    : 2 Active / 523 Free\"", s.Screen());
        }

        [Fact]
        public void TelemetryPanels_ShowServerAndClientFigures()
        {
            using var s = new Session();
            s.Login("Bob");
            // The server's figures cover its last whole second.
            s.UntilMatch("Label \"(29|30|31) Hz / 33.3 ms Budget\"");
            // The ping label is compared with CurrentPingMs, so a ping must arrive first.
            s.Until(() => NORBELOREngineAPI.CurrentPingMs > 0f, what: "a ping");
            s.Do("wait 20");
            string screen = s.Screen();
            Assert.Matches("Label \"00:00:0[0-9]\"", screen);
            // The count label directly follows its caption at a fixed position. The three entities
            // are Bob, B_1 and VEH_1.
            Assert.Contains("Label \"Active Entities Total:\" [38,837 270x30]\nLabel \"3\"", screen);
            Assert.Matches("Label \"[0-9.]+ MB\"", screen);
            Assert.Matches("Label \"[0-9.]+% \\(Sys: [0-9.]+%\\)\"", screen);
            Assert.Matches($"Label \"PING: {Mathf.RoundToInt(NORBELOREngineAPI.CurrentPingMs)} ms   \\|   JITTER: [0-9.]+ ms\"", screen);
            // The first row shows client X and Z (258, 750); the second shows server Y and Z (250,
            // 500).
            Assert.Contains("Label \"X:258.0\" [210,93", screen);
            Assert.Contains("Label \"Z:750.0\" [450,93", screen);
            Assert.Contains("Label \"Y:250.0\" [330,126", screen);
            Assert.Contains("Label \"Z:500.0\" [450,126", screen);
            Assert.Contains("Label \"Yaw: 0.0°\"", screen);
        }

        [Fact]
        public void Chat_SendsGlobalWhisperAndSystemLinesAndShowsErrors()
        {
            using var s = new Session();
            s.Login("Bob");
            using var peer = new WirePeer(s.Server.Port, "Eve").Enter();
            s.Until(() => s.Entity("P_Eve") != null, what: "Eve");

            // Enter opens the input, and a second Enter sends and closes it, giving controls back.
            s.Do("key Enter");
            s.Do("type hello all");
            s.Do("key Enter");
            s.UntilScreen("Label \"Bob: hello all\"");
            Assert.False(NORBELOREngineAPI.IsInputSuspended);
            // 0x01 is the global channel the client just used, so Eve's line shows plainly.
            peer.SendChat(0x01, "hi Bob");
            s.UntilScreen("Label \"Eve: hi Bob\"");

            s.Click("Button", "Whisper (0x03)");
            s.Do("key Enter");
            s.Do("type psst");
            s.Do("key Enter");
            s.UntilScreen("Label \"[CHAT] Enter a player name in the 'To:' field.\"");
            // Clicking 60 right of the "To:" label focuses the recipient field. Clicking 150 left
            // of SEND, used below, focuses the message field.
            s.Click(s.Find("Label", "To:"), 60f);
            s.Do("type zed");
            s.Click(s.Find("Button", "SEND"), -150f);
            s.Do("type psst");
            s.Do("key Enter");
            // The name typed gets the "P_" prefix before the server looks it up.
            s.UntilScreen("Label \"[CHAT ERR] P_zed is not online.\"");
            s.Click(s.Find("Label", "To:"), 60f);
            s.Do("key Backspace 3");
            // "eve" resolves to Eve, so the lookup ignores case.
            s.Do("type eve");
            s.Click(s.Find("Button", "SEND"), -150f);
            s.Do("type psst");
            s.Click("Button", "SEND");
            s.UntilScreen("Label \"[Bob -> Eve] psst\"");
            // The peer receives the whisper as a game event whose byte 7 is 0.
            Assert.Contains("0:[Bob -> Eve] psst", peer.Events);

            s.Click("Button", "System (0x04)");
            s.Do("key Enter");
            s.Do("type maintenance soon");
            s.Do("key Enter");
            s.UntilScreen("Label \"[SYSTEM] Bob: maintenance soon\"");
        }

        [Fact]
        public void BugReport_RefusesShortTextThenSubmitsWithContext()
        {
            using var s = new Session();
            s.Login("Bob");
            s.Do("wait 10");
            s.Do("key F8");
            // Three characters are below the five-character minimum, so nothing is sent.
            s.Do("type bad");
            s.Click("Button", "SUBMIT REPORT");
            Assert.Contains("Label \"Please enter at least 5 characters.\"", s.Screen());

            s.Click("Button", "Network");
            // The command text starts with a space, so the field reads "bad lag spike".
            s.Do("type  lag spike");
            s.Click("Button", "SUBMIT REPORT");
            s.UntilScreen("Label \"Bug report #1 logged. Thank you!\"");
            // 60 s, or 61 where float time rounds the difference up.
            s.AssertMatch("Button \"WAIT \\(6[01]s\\)\" .* disabled");
            // The server logs the report with the category, the text and the client's zone, epoch
            // and client-space position.
            Assert.Contains("BUG #1 from P_Bob [Network] \"bad lag spike\" zone 28 epoch 0 pos 258.0,0.0,750.0", s.ServerLog.ToString());

            // Escape closes the report window, and the HUD button reopens it.
            s.Do("key Escape");
            Assert.DoesNotContain("REPORT BUG  (SIDECAR 0x08)", s.Screen());
            s.Click("Button", "REPORT BUG [F8]");
            Assert.Contains("Box \"REPORT BUG  (SIDECAR 0x08)\"", s.Screen());
        }

        [Fact]
        public void Logout_AsksFirstThenReturnsToLogin()
        {
            using var s = new Session();
            s.Login("Bob");
            s.Do("key Escape");
            Assert.Contains("Box \"SYSTEM DISCONNECT\"", s.Screen());
            // N dismisses the dialog and stays connected.
            s.Do("key N");
            Assert.DoesNotContain("SYSTEM DISCONNECT", s.Screen());

            // A close request while connected asks first; a second one would close.
            Assert.True(EngineLoop.Execute("quit", TextWriter.Null));
            s.Do("wait 1");
            Assert.Contains("Box \"SYSTEM DISCONNECT\"", s.Screen());
            s.Do("key Y");
            s.UntilScreen("Button \"CONNECT TO WORLD\"");
            // Back at login, no world textures are drawn.
            Assert.DoesNotContain("Texture", s.Screen());
            Assert.Null(s.Entity("P_Bob"));
            Assert.False(NORBELOREngineAPI.IsInputSuspended);
            s.Until(() => s.ServerLog.ToString().Contains("LEAVE P_Bob"), what: "the server to see Bob leave");
            // Logging in again after logout proves the engine's state was reset.
            s.Login("Bob");
        }

        [Fact]
        public void SpectatorCamera_OrbitsZoomsAndFliesInsideTheWorld()
        {
            using var s = new Session();
            s.Login("Bob");
            Transform camera = Camera.main.transform;
            Transform player = Object.FindAnyObjectByType<NORBELORPlayerController>().transform;
            SpectatorCamera spectator = camera.GetComponent<SpectatorCamera>();
            // The spectator's bounds match the world around the spawn.
            Assert.Equal((0f, 512f, 488f, 1000f, 400f), (spectator.mapMinX, spectator.mapMaxX, spectator.mapMinZ, spectator.mapMaxZ, spectator.maxAltitude));

            s.Do("drag left 50 0 10");
            // A left drag turns only the camera; a right drag turns the player as well.
            Assert.Equal(100f, camera.eulerAngles.y, 1);
            Assert.Equal(0f, player.eulerAngles.y, 1);
            s.Do("drag right 50 0 10");
            Assert.Equal(200f, player.eulerAngles.y, 1);

            float distance = Vector3.Distance(camera.position, player.position + Vector3.up * 1.5f);
            s.Do("scroll -10");
            s.Do("wait 1");
            // Scrolling down by 10 moves the camera 3 farther from its anchor.
            Assert.Equal(distance + 3f, Vector3.Distance(camera.position, player.position + Vector3.up * 1.5f), 1);

            s.Do("key C");
            // Fly mode suspends gameplay input, so the player cannot move while flying.
            Assert.True(spectator.IsFlyingMode && NORBELOREngineAPI.IsInputSuspended);
            Vector3 before = player.position;
            s.Do("hold Q+A 60");
            // Q held for 60 frames brings the camera down to exactly 1 and stops it there.
            Assert.Equal(1f, camera.position.y, 3);
            Assert.Equal(before, player.position);
            s.Do("key C");
            Assert.False(spectator.IsFlyingMode || NORBELOREngineAPI.IsInputSuspended);

            // A new target while flying ends the flight and gives the controls back.
            s.Do("key C");
            spectator.SetTargetPlayer(player);
            Assert.False(spectator.IsFlyingMode || NORBELOREngineAPI.IsInputSuspended);
        }

        [Fact]
        public void DiagnosticsOverlay_TogglesWithF3()
        {
            using var s = new Session();
            // The overlay is on at start, even before login.
            Assert.Contains("Label \"Nameplate Pool    : 0 Active / 525 Free\"", s.Screen());
            Assert.Contains("Label \"Screen Resolution : 1920 x 1080\"", s.Screen());
            s.Do("key F3");
            Assert.DoesNotContain("HARDWARE DIAGNOSTICS", s.Screen());
            s.Do("key F3");
            // The text appears only after some frames have run.
            s.Do("wait 20");
            Assert.Contains("[NORBELOR CORE - HARDWARE DIAGNOSTICS]", s.Screen());
        }

        [Fact]
        public void ProfilerReport_SamplesAfterWarmupWithTheHudSuppressed()
        {
            using var s = new Session();
            var profiler = Object.FindAnyObjectByType<NORBELORClientProfilerReport>();
            // Shortened so recording starts soon after login and takes 60 frames.
            profiler.warmupDelaySeconds = 0.5f;
            profiler.sampleFrameCount = 60;
            string report = Path.Combine(Session.WorkDir, "ClientMetabolicReport.txt");
            // Deleted first so that File.Exists below waits for this run's report.
            File.Delete(report);
            s.Login("Bob");
            // While recording, the HUD is hidden.
            s.Until(() => NORBELOREngineAPI.IsGuiSuppressed, what: "recording");
            Assert.DoesNotContain("DEMO CONTROLS", s.Screen());
            s.Until(() => File.Exists(report), what: "the report");
            Assert.False(NORBELOREngineAPI.IsGuiSuppressed);
            string text = File.ReadAllText(report);
            Assert.Contains("Sample Window          : 60 Frames", text);
            // Three entities in total: one human, one bot, and the vehicle.
            Assert.Contains("Server World Population: 3 Total (1 Humans / 1 Bots)", text);
            Assert.Contains(s.Logs, l => l.StartsWith("Log: ====") && l.Contains("METABOLIC REPORT"));

            File.Delete(report);
            // F4 starts a new recording.
            s.Do("key F4");
            Assert.True(NORBELOREngineAPI.IsGuiSuppressed);
            s.Until(() => File.Exists(report), what: "the rerun's report");
        }

        [Fact]
        public void GcMonitor_RefreshesEveryFiveSeconds()
        {
            using var s = new Session();
            var monitor = Object.FindAnyObjectByType<GarbageCollectionMonitor>();
            // 240 frames at 60 fps is 4 s, before the first 5-second refresh, so no figures yet.
            s.Do("wait 240");
            Assert.Equal(0f, monitor.ManagedHeapMB);
            s.Until(() => monitor.ManagedHeapMB > 0f, 3f, "the first audit");
            Assert.True(monitor.AllocatedOSMB > 0f && monitor.ReservedOSMB > 0f);
        }

        [Fact]
        public void PhysicsDebugger_LogsAnErrorWithNoFloorUnderThePlayer()
        {
            using var s = new Session();
            // Destroys the only floor collider, so the raycast under the player finds nothing.
            Object.Destroy(Object.FindAnyObjectByType<BoxCollider>().gameObject);
            s.Login("Bob");
            s.Do("wait 20");
            // Counts exactly 15 such errors over the 20 frames, each naming the player's x 258 and
            // z 750.
            Assert.Equal(15, s.Logs.Count(l => l.StartsWith("Error: [NORBELORPhysicsDebugger] No environment collider detected within 100m vertical span at (258.00, ") && l.EndsWith(", 750.00) [Layer: Ignore Raycast].")));
        }
    }
}
