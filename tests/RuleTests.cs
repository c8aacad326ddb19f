/*
 * Tests that drive the mod through the test harness, the same way a player would: they tap menu
 * buttons, join and move fake players, advance time, and check log text, config text and menu
 * labels. Most tests call Boot with config lines first, then act through Host. Mark and Since(m)
 * limit an assertion to messages logged after a point, so earlier runs cannot satisfy it. Timing
 * tests wait just under and then just over a threshold, so that both sides of the boundary are
 * pinned.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using LabFusion.Player;
using UnityEngine;
using Xunit;

namespace MonsterParasite.Tests
{
    /// <summary>
    /// The rules, branches and refusals that the jobs rest on.
    /// </summary>
    public class RuleTests : ModTest
    {
        /// <summary>
        /// The status line: the root element just above "Burst / Infect Now".
        /// </summary>
        private string Status
        {
            get
            {
                // Single() throws unless the root page holds exactly one link. If the button is
                // missing, FindIndex gives -1 and the index becomes -2, which throws instead of
                // returning a wrong label.
                var elements = ((PageLinkElement)Page.Root.Elements.Single()).LinkedPage.Elements;
                return elements[elements.FindIndex(e => e.ElementName == "Burst / Infect Now") - 1].ElementName;
            }
        }

        /// <summary>
        /// The percentage in a status line of the form prefix N% suffix; the line is refreshed
        /// twice a second, so it may be that much behind.
        /// </summary>
        private int Percent(string prefix, string suffix)
        {
            // The pattern is anchored at both ends, so for example prefix "Bloom Pressure: " and
            // suffix " (4 near)" only match "Bloom Pressure: 25% (4 near)", which returns 25. A
            // wrong suffix fails the assertion, and the message shows the actual line.
            Match m = Regex.Match(Status, "^" + Regex.Escape(prefix) + @"(\d+)%" + Regex.Escape(suffix) + "$");
            Assert.True(m.Success, Status);
            return int.Parse(m.Groups[1].Value);
        }

        /// <summary>
        /// Every infect attempt uses this button unless the caller names another one.
        /// </summary>
        private void Infect(string button = "Burst / Infect Now") => Host.Tap(button);

        [Fact]
        public void TargetSelection_PicksByItsRule()
        {
            Host.OpenLobby();
            Host.Join("Bob", new Vector3(3f, 0f, 0f));
            Host.Join("Ann", new Vector3(-8f, 0f, 0f));
            Host.SetHealth("Ann", 30f);
            // Bob is 3 units away at full health, and Ann is 8 away at 30 health. Each pass taps
            // Target Selection to move to the next rule, and expects Bob, then Ann, then Ann.
            string[] expected = { "Bob", "Ann", "Ann" };
            foreach (string name in expected)
            {
                Host.Tap("Infection & Vessels > Target Selection");
                // Curing everyone before each attempt stops the previous vessel from blocking the
                // next infection.
                Host.Tap("Cure All / Reset Timer");
                int m = Mark;
                Infect();
                Assert.Contains("Infected: " + name, Since(m));
            }
            Host.Tap("Infection & Vessels > Target Selection");
            // In the look-based rule, facing along -x points at Ann at -8. Facing along +z points
            // at nobody, so the attempt is refused with a hint.
            Host.Look(new Vector3(-1f, 0f, 0f));
            Host.Tap("Cure All / Reset Timer");
            int at = Mark;
            Infect();
            Assert.Contains("Infected: Ann", Since(at));
            Host.Look(new Vector3(0f, 0f, 1f));
            Infect();
            Assert.Contains("Look directly at a player to infect them.", Since(at));
        }

        [Fact]
        public void Infecting_RefusesWithoutLobbyLivingOrNewPlayersAndWhileRecharging()
        {
            // The cap of 2 matters later. With Bob already a vessel, "Infect Everyone" can add
            // only one of Ann and Cid.
            Boot("MaxSimultaneousVessels = 2");
            Infect();
            Assert.Contains("Join a Fusion lobby (or switch Mode to SelfInfection!)", Log);
            Host.OpenLobby();
            Host.Join("Bob", new Vector3(3f, 0f, 0f));
            Host.SetHealth("Bob", 0f);
            Infect();
            Assert.Contains("No living other players found in lobby!", Log);
            Host.SetHealth("Bob", 100f);
            Infect();
            // The second attempt finds Bob, the only living player, already infected.
            Infect();
            Assert.Contains("Everyone alive is already infected!", Log);
            Host.Join("Ann", new Vector3(-3f, 0f, 0f));
            Host.Join("Cid", new Vector3(0f, 0f, 3f));
            Host.Tap("Infect Everyone (up to Max)");
            Assert.Contains("Outbreak! | Infected 1 player(s).", Log);
            Host.Tap("Active Vessels (tap to cure) > Cure Bob");
            // Curing Bob frees one slot, so the first tap fills it. The second tap has no free
            // slot and reports the limit.
            Host.Tap("Infect Everyone (up to Max)");
            Host.Tap("Infect Everyone (up to Max)");
            Assert.Contains("Vessel limit reached (2). Raise Max Simultaneous Vessels.", Log);
        }

        [Fact]
        public void Infecting_OneVesselAtATimeReinfectsAndRechargesAfterAForm()
        {
            // After a full form, the next infect attempt is refused with a 10-second recharge.
            // After 10.5 seconds, both attempts are expected to log "Infected: Bob".
            BloomFromBob();
            Triple();
            Host.SetHealth("Bob", 100f);
            int m = Mark;
            Infect();
            Assert.Contains("Parasite recharging... 10s", Since(m));
            Host.Wait(10.5f);
            Infect();
            Infect();
            Assert.Equal(2, Regex.Matches(Since(m), "Infected: Bob").Count);
        }

        [Fact]
        public void VesselCap_EvictsTheOldestAndLoweringTrims()
        {
            // Each player is held for 0.6 seconds, just over the 0.5-second hold, so every grab
            // infects.
            Boot("MaxSimultaneousVessels = 2", "GrabInfectHoldSeconds = 0.5");
            Host.OpenLobby();
            foreach (string name in new[] { "Bob", "Ann", "Cid" })
            {
                Host.Join(name, new Vector3(1f, 0f, 0f));
                Host.Grab("right", name);
                Host.Wait(0.6f);
                Host.Release("right", Vector3.zero);
            }
            // Bob, the first infected, was evicted when Cid made three. Stepping the cap down to 1
            // drops Ann, the older of the two, and writes the new value to the config.
            Assert.Equal(new[] { "Cure Ann", "Cure Cid" }, VesselButtons());
            Host.Step("Infection & Vessels > Max Simultaneous Vessels", -1);
            Assert.Equal(new[] { "Cure Cid" }, VesselButtons());
            Assert.Contains("MaxSimultaneousVessels = 1", Cfg);
        }

        private string[] VesselButtons() => ((PageLinkElement)Host.Find("Active Vessels")).LinkedPage.Elements.Select(e => e.ElementName).ToArray();

        [Fact]
        public void VesselTracking_LifespanStagesForceTurnAndLowHealthBeat()
        {
            Boot("InfectionLifespanSeconds = 30", "Thing_InfectionStages = true", "Thing_Stage2Seconds = 10", "Thing_Stage3Seconds = 20", "ProximityHeartbeat = false");
            InfectBob();
            // Stage 2 starts at 10 seconds. At 5 seconds there is no stage-2 burst yet. At 10.1
            // seconds the symptoms message and a 16-particle burst at Bob's position appear.
            Host.Wait(5f);
            Assert.DoesNotContain("MonsterParasite_SporeBurst at (3.00, 1.90", Log);
            Host.Wait(5.1f);
            Assert.Contains("Infection Progressing | Bob is showing symptoms...", Log);
            Assert.Contains("[Particles] MonsterParasite_SporeBurst at (3.00, 1.90, 0.00): 16 particles", Log);
            // Bob's health is lowered before stage 3 so the heartbeat at volume 0.45 can be
            // checked. Proximity heartbeat is turned off, so it cannot produce that sound.
            Host.SetHealth("Bob", 30f);
            int m = Mark;
            Host.Wait(10f);
            Assert.Contains("Infection Critical | Bob is about to turn!", Since(m));
            Assert.Contains("[Sound] builtin_heartbeat vol 0.45", Since(m));
            // The total reaches 30.1 seconds, just past the 30-second lifespan, so Bob is cured
            // rather than turned.
            Host.Wait(10f);
            Assert.Contains("Bob was cured.", Log);
            Boot("Thing_ForceTurnSeconds = 15");
            InfectBob();
            // The forced turn at 15 seconds is checked on both sides: nothing at 14.5 seconds,
            // then the awakening at 15.5 seconds.
            Host.Wait(14.5f);
            Assert.DoesNotContain("THE PARASITE AWAKENS!", Log);
            Host.Wait(1f);
            Assert.Contains("THE PARASITE AWAKENS! | Bob is turning! Blooming...", Log);
        }

        [Fact]
        public void IncubationModes_SetTheTimer()
        {
            Boot("ParasiteMode = \"SelfInfection\"");
            // Before any tap, the timer must read one of the three fixed lengths.
            Assert.Matches("^Self Burst In: (3|5|10):00$", Status);
            string[] expected = { null, "Self Burst In: 3:00", "Self Burst In: 5:00", "Self Burst In: 10:00", "Self Mode: Manual (3x Tap to Burst)" };
            foreach (string label in expected)
            {
                Host.Tap("Self Incubation Timer");
                // The first tap's label is not fixed, so only its length is checked. For example
                // "5:00" gives 5*60+0 = 300, which lies inside 180–600, the range from 3:00 to
                // 10:00.
                if (label == null)
                {
                    Match t = Regex.Match(Status, @"(\d+):(\d\d)$");
                    int s = int.Parse(t.Groups[1].Value) * 60 + int.Parse(t.Groups[2].Value);
                    Assert.InRange(s, 180, 600);
                }
                else Assert.Equal(label, Status);
            }
        }

        [Fact]
        public void DurationModes_SetTheFormLength()
        {
            // A cooldown of 0 lets one form follow another at once. ManualOnly leaves the triple
            // tap as the only way to start a form.
            Boot("ParasiteMode = \"SelfInfection\"", "SelfIncubationMode = \"ManualOnly\"", "CooldownSeconds = 0");
            // The Parasite Duration button cycles through these modes in order: any of three
            // lengths, a 30–120 range, then fixed 30, 60 and 120 seconds.
            foreach (string allowed in new[] { "30|60|120", "range", "30", "60", "120" })
            {
                int m = Mark;
                Triple();
                Host.Wait(1.5f);
                int secs = int.Parse(Regex.Match(Since(m), @"PARASITE FORM \((\d+)s\)").Groups[1].Value);
                if (allowed == "range") Assert.InRange(secs, 30, 120);
                else Assert.Matches("^(" + allowed + ")$", secs.ToString());
                // The second triple tap ends the form before the duration mode is changed.
                Triple();
                Host.Tap("Parasite Duration");
            }
        }

        [Fact]
        public void Nicknames_StyleTextFallbackAndSwitchOff()
        {
            Boot("ParasiteNameMode = \"Suffix\"", "ParasiteNameText = \"HORROR\"");
            BloomFromBob();
            // Suffix mode appends the text in brackets. Text made only of spaces falls back to
            // "PARASITE" as the whole nickname.
            Assert.Equal("Player [HORROR]", LocalPlayer.Nickname);
            Boot("ParasiteNameText = \"  \"");
            BloomFromBob();
            Assert.Equal("PARASITE", LocalPlayer.Nickname);
            Boot();
            // This turns renaming off, so the nickname is left empty.
            Host.Tap("LabFusion Settings > Rename Me While Parasite");
            BloomFromBob();
            Assert.Equal("", LocalPlayer.Nickname);
        }

        [Fact]
        public void CrowdPressure_CrowdFillsWarnsAndDecaysAlone()
        {
            // The passive build is zeroed and coughing is off, so crowd size alone drives pressure
            // and the nickname checks come only from pressure steps.
            Boot("ParasiteMode = \"SelfInfection\"", "Style = \"CadaverBloom\"", "Cadaver_PassiveBuildMinutes = 0", "Cadaver_PressureDecayPerMinute = 0.5", "Cadaver_Coughing = false");
            SetForm("CADAVER BLOOM > HOST FORM", "Example.Avatar.BloatedHost");
            Host.OpenLobby();
            foreach (string name in new[] { "Bob", "Ann", "Cid", "Dan" }) Host.Join(name, new Vector3(2f, 0f, 0f));
            Host.Wait(10.5f);
            Assert.Contains("TOO CROWDED | 4 people nearby... the bloom is stirring. Back away!", Log);
            // After 10.5 seconds with four players nearby, pressure should be about 25%. The wide
            // range allows for the status line lagging half a second.
            Assert.InRange(Percent("Bloom Pressure: ", " (4 near)"), 24, 27);
            Assert.Contains("Your chest feels tight...", Log);
            Host.Leave("Dan");
            Host.Wait(12f);
            // With three players near for 12 more seconds, pressure is expected to have fallen to
            // 14–18%.
            Assert.InRange(Percent("Bloom Pressure: ", " (3 near)"), 14, 18);
            // Two 25% additions reach the coughing stage, and a third reaches the swollen stage. A
            // frame runs after each step so the nickname can update.
            Host.Tap("Cadaver Crowd Pressure > Add 25% Pressure");
            Host.Tap("Cadaver Crowd Pressure > Add 25% Pressure");
            Host.Frame();
            Assert.Equal("Player [Coughing]", LocalPlayer.Nickname);
            Host.Tap("Cadaver Crowd Pressure > Add 25% Pressure");
            Host.Frame();
            Assert.Equal("Player [Swollen]", LocalPlayer.Nickname);
            Assert.Equal("Example.Avatar.BloatedHost", Avatar);
            // Reset restores both the plain nickname and the normal avatar.
            Host.Tap("Cadaver Crowd Pressure > Reset Pressure");
            Assert.Equal("Player", FusionBridge.GetNickname());
            Assert.Equal("Example.Avatar.Human", Avatar);
        }

        [Fact]
        public void ManeaterBaby_AloneUpsetsCompanySoothesMaxTimeGrowsUp()
        {
            Boot("ParasiteMode = \"SelfInfection\"", "Style = \"Maneater\"", "Maneater_AdultChancePerMinute = 0", "Maneater_MaxBabySeconds = 30", "Maneater_Cry = false");
            Host.OpenLobby();
            // Alone for 10 seconds with no adult chance, upset should be about 20%. After 5
            // seconds with Bob beside it, upset should fall to about 10%.
            Host.Wait(10f);
            Assert.InRange(Percent("Baby: upset ", ""), 19, 21);
            Host.Join("Bob", new Vector3(1f, 0f, 0f));
            Host.Wait(5f);
            Assert.InRange(Percent("Baby: upset ", ""), 8, 12);
            Assert.DoesNotContain("THE PARASITE AWAKENS!", Log);
            // The total is 30.1 seconds, just past the 30-second baby limit, so the baby grows up
            // regardless of how upset it is.
            Host.Wait(15.1f);
            Assert.Contains("THE PARASITE AWAKENS! | The baby isn't a baby anymore...", Log);
        }

        [Fact]
        public void AvatarSlots_RefuseWhatTheyCannotDo()
        {
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > PARASITE FORM > WEAR");
            Assert.Contains("Nothing set | Parasite Form (Regular) has no avatar yet. Wear one, then press SET.", Log);
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > PARASITE FORM > Switch back");
            Assert.Contains("Normal Avatar | None saved yet.", Log);
            // An empty avatar id makes SET unable to read the current avatar.
            Host.SetAvatar("me", "");
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > PARASITE FORM > SET");
            Assert.Contains("Avatar | Couldn't read your current avatar.", Log);
            // Wearing the form avatar while the normal one is unknown: it is not taken as normal.
            SetForm();
            Host.SetAvatar("me", "Example.Avatar.Monster");
            // The normal avatar is still unknown, so WEAR asks for it instead of treating the worn
            // monster avatar as normal.
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > THING FORM > SET");
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > THING FORM > WEAR");
            Assert.Contains("Set your NORMAL AVATAR | Avatars > NORMAL AVATAR > SET", Log);
            Host.SetAvatar("me", "Example.Avatar.Human");
            Host.Tap("Avatars (Per Preset) > NORMAL AVATAR > SET");
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > THING FORM > WEAR");
            // SET straight after WEAR is refused while the swap is still in progress.
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > THING FORM > SET");
            Assert.Contains("Wait a moment | Your avatar is still swapping.", Log);
        }

        [Fact]
        public void FxMessages_RoundTripAndBadOnesDropped()
        {
            BloomFromBob();
            Host.Wait(3f);
            int m = Mark;
            Host.Press("LS");
            // The text the mod sends when LS is pressed is captured and fed back as if Bob had
            // sent it. The effects then appear at Bob's position.
            string sent = Regex.Match(Since(m), @"\[Net\] send MonsterParasite.FX: (.*)").Groups[1].Value.Trim();
            Assert.Equal("B|3|0.08|0|1|", sent);
            m = Mark;
            Host.Receive("Bob", sent);
            Assert.Contains("[Particles] MonsterParasite_SporeBurst at (3.00, 0.98, 0.00): 36 particles", Since(m));
            Assert.Contains("[Sound] builtin_bloom vol 1.00 pitch 1.00 3D at (3.00, 0.08, 0.00)", Since(m));
            Host.Receive("Bob", "S|2|1|0|1|1|crablet_attack");
            Assert.Contains("[Sound] Crablet_Attack vol 1.00 pitch 1.00 3D at (1.00, 0.00, 1.00)", Since(m));
            // An unknown sound name falls back to builtin_bloom instead of being dropped.
            Host.Receive("Bob", "S|1|1|0|1|1|nosuchroar");
            Assert.Contains("[Sound] builtin_bloom vol 1.00 pitch 1.00 3D at (1.00, 0.00, 1.00)", Since(m));
            // Each of these malformed messages must log a drop warning and play no sound.
            foreach (string bad in new[] { "B|x|0|0|1|", "S|9|0|0|0|1|", "Q|1", "S|4|0|0" })
            {
                int b = Mark;
                Host.Receive("Bob", bad);
                Assert.Contains("[Warning] [MonsterParasite] Dropped an FX message", Since(b));
                Assert.DoesNotContain("[Sound]", Since(b));
            }
            // Turning Extra Sounds off suppresses the message type 4 sound sent afterwards.
            Host.Tap("Visible To Everyone vs Extras > Extra Sounds");
            m = Mark;
            Host.Receive("Bob", "S|4|1|0|1|1|builtin_cry");
            Assert.DoesNotContain("[Sound]", Since(m));
        }

        [Fact]
        public void Settings_SideEffectsOfModeEnabledAndTriggerButton()
        {
            InfectBob();
            // Switching Mode away from lobby infection clears every vessel and starts the self
            // timer. The two taps that follow bring it back round.
            Host.Tap("Mode");
            Assert.Equal("No active vessels", VesselButtons().Single());
            Assert.Matches("^Self Burst In: (3|5|10):00$", Status);
            Host.Tap("Mode");
            Host.Tap("Mode");
            // The trigger becomes B, so a triple tap on A does nothing and a triple tap on B
            // infects Bob.
            Host.Tap("Trigger Button (3x Tap)");
            Triple("A");
            Assert.Equal("No active vessels", VesselButtons().Single());
            Triple("B");
            Assert.Equal("Cure Bob", VesselButtons().Single());
            // Bob's death starts the form, and turning the mod off ends it.
            Host.SetHealth("Bob", 0f);
            Host.Wait(2f);
            Assert.StartsWith("PARASITE:", Status);
            int m = Mark;
            Host.Tap("Mod Enabled");
            Assert.Contains("Returned to normal body!", Since(m));
        }

        [Fact]
        public void FormEnd_HoldAReturnsWhenAllowedAndAutoInfectsNext()
        {
            // With this setting toggled, neither holding A nor a triple tap ends the form early.
            Host.Tap("Return Normal Whenever (Hold/3x A)");
            BloomFromBob();
            Host.Press("A", 1f);
            Triple();
            Assert.DoesNotContain("Returned to normal body!", Log);
            Boot("AutoInfectAfterReturn = true");
            BloomFromBob();
            Host.Join("Ann", new Vector3(-3f, 0f, 0f));
            int m = Mark;
            // A 0.7-second hold is enough to return. With auto infect on, Ann, the only other
            // player, becomes the next vessel.
            Host.Press("A", 0.7f);
            Assert.Contains("Returned to normal body!", Since(m));
            Assert.Contains("Parasite Planted | Infected: Ann", Since(m));
        }

        [Fact]
        public void TheThing_StealthHidesHintsAutoRevealAndGrabReveal()
        {
            Boot("Thing_StartDisguised = true", "Thing_StealthMode = true", "Thing_AutoRevealSeconds = 10");
            InfectBob();
            // In stealth mode the planting notice is hidden.
            Assert.DoesNotContain("Parasite Planted", Log);
            Host.SetHealth("Bob", 0f);
            // After Bob's death the reveal is expected to come after 11 seconds but by 12.
            Host.Wait(11f);
            Assert.DoesNotContain("IT'S NOT THEM.", Log);
            Host.Wait(1f);
            Assert.Contains("IT'S NOT THEM.", Log);
            Boot("Thing_StartDisguised = true");
            BloomFromBob();
            Host.Join("Ann", new Vector3(-3f, 0f, 0f));
            // While disguised, RS must not play the pitch-1.25 sound. Grabbing Ann reveals the
            // form within one frame.
            Host.Press("RS");
            Assert.DoesNotContain("pitch 1.25", Log);
            Host.Grab("left", "Ann");
            Host.Frame();
            Assert.Contains("IT'S NOT THEM.", Log);
        }

        [Fact]
        public void Assimilation_QueuesPlayersWhoStayClose()
        {
            Boot("Thing_AssimilateByProximity = true");
            BloomFromBob();
            Host.Join("Ann", new Vector3(4f, 0f, 0f));
            // Ann stays 2.4 seconds, leaves, then returns. Time spent near her before leaving does
            // not count, so 2.4 seconds after returning is not enough, but 3.4 seconds is.
            Host.Wait(2.4f);
            Host.Move("Ann", new Vector3(-20f, 0f, 0f));
            Host.Wait(1f);
            Host.Move("Ann", new Vector3(4f, 0f, 0f));
            Host.Wait(2.4f);
            Assert.DoesNotContain("Assimilated", Log);
            Host.Wait(1f);
            Assert.Contains("Assimilated | Ann breathed the spores...", Log);
            // Ending the form leaves Ann as the only vessel.
            Triple();
            Assert.Equal("Cure Ann", VesselButtons().Single());
        }

        [Fact]
        public void BloomZones_InfectOnlyInParasiteNetExpireAndCapAtEight()
        {
            Boot("Cadaver_ZoneSeconds = 10");
            Host.OpenLobby();
            Host.Join("Bob", new Vector3(1f, 0f, 0f));
            Host.Tap("Cadaver Bloom > Plant Test Zone Here");
            // Bob stands inside the zone for 8 seconds in the starting mode and is not infected.
            // After two Mode taps he is still not infected, because the 10-second zone has expired
            // by the 12-second mark.
            Host.Wait(8f);
            Assert.DoesNotContain("Parasite Planted", Log);
            Host.Tap("Mode");
            Host.Tap("Mode");
            Host.Wait(4f);
            Assert.DoesNotContain("Parasite Planted", Log);
            // Nine plants leave at most eight zones.
            for (int i = 0; i < 9; i++) Host.Tap("Cadaver Bloom > Plant Test Zone Here");
            Assert.Equal(8, Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name == "MonsterParasite_BloomZone"));
        }

        [Fact]
        public void Abilities_ThrowsAirPouncesAndRegen()
        {
            Boot("PounceAirCharges = 1", "ParasiteRegenPerSecond = 2");
            BloomFromBob();
            Host.Join("Ann", new Vector3(-1f, 0f, 0f));
            Host.PlaceProp("Can", new Vector3(3.5f, 0.5f, 0.5f));
            Host.Grab("right", "Can");
            Host.Release("right", new Vector3(3f, 0f, 0f));
            // A release velocity of 3 on x comes out as 6.6, which is 2.2 times as fast.
            Assert.Equal(6.6f, Host.PropBody("Can").velocity.x, 3);
            Host.Grab("left", "Ann");
            Host.Release("left", Vector3.zero);
            Vector3 punt = Host.Remote("Ann").RigRefs.RigManager.physicsRig.m_pelvis.GetComponent<Rigidbody>().velocity;
            Assert.Equal(new Vector3(0f, 10.4f, 20.8f).ToString(), punt.ToString());
            Host.SetHealth("me", 50f);
            // Starting 5 units up, the first RS uses the one air charge and sends one S|3|
            // message. The second RS is refused for lack of ground.
            Host.MoveTo(new Vector3(3f, 5f, 0f));
            Host.Press("RS");
            Host.Wait(4f);
            Host.Press("RS");
            Assert.Contains("You need ground under you to pounce.", Log);
            Assert.Single(Regex.Matches(Log, @"S\|3\|"));
            // Health at 50, plus 2 per second over 4 seconds, ends near 58.
            Assert.InRange(Host.Rig.health.curr_Health, 58f, 59f);
        }

        [Fact]
        public void WavLoader_ReadsEveryPcmWidthAndFloatAndRefusesBadFiles()
        {
            float[] samples = { 0.5f, -0.5f, 0.25f, -0.25f };
            // Format 1 is integer PCM and format 3 is IEEE float. Four stereo samples make two
            // frames, so clip.samples is 2.
            foreach ((int format, int bits) in new[] { (1, 8), (1, 16), (1, 24), (1, 32), (3, 32) })
            {
                string path = Path.Combine(GameDir, "w" + bits + "_" + format + ".wav");
                WriteWav(path, format, bits, 2, 11025, samples);
                AudioClip clip = WavLoader.LoadWavFromFile(path);
                Assert.Equal("w" + bits + "_" + format, clip.name);
                Assert.Equal((2, 2, 11025), (clip.samples, clip.channels, clip.frequency));
                float[] read = new float[4];
                clip.GetData(read, 0);
                // A tolerance of 0.01 covers 8-bit quantisation.
                for (int i = 0; i < 4; i++) Assert.InRange(read[i], samples[i] - 0.01f, samples[i] + 0.01f);
            }
            string bad = Path.Combine(GameDir, "bad.wav");
            // A 12-bit width, a text file and a missing path must each return null and log one
            // warning.
            WriteWav(bad, 1, 12, 1, 8000, samples);
            File.WriteAllText(Path.Combine(GameDir, "text.wav"), "not a wave file");
            int m = Mark;
            Assert.Null(WavLoader.LoadWavFromFile(bad));
            Assert.Null(WavLoader.LoadWavFromFile(Path.Combine(GameDir, "text.wav")));
            Assert.Null(WavLoader.LoadWavFromFile(Path.Combine(GameDir, "missing.wav")));
            Assert.Equal(3, Regex.Matches(Since(m), @"\[Warning\] \[MonsterParasite\] Could not load").Count);
        }
    }
}
