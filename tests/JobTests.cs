/*
 * Runs each job of the mod end to end through a scripted host: a test boots with optional config
 * lines, then drives menu taps, waits, stick and button presses, joins, grabs and received network
 * messages. It then checks the printed log lines, the saved config text, the worn avatar and
 * nickname, and the menu labels. The "[Sound]" and "[Particles]" lines matched here have the exact
 * number formats printed by the stub AudioSource and ParticleSystem, so those formats must not
 * drift. A Mark taken before an action, read back through Since, keeps a check to output produced
 * after that point; Log is used where the whole output may match.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using LabFusion.Player;
using UnityEngine;
using Xunit;

namespace MonsterParasite.Tests
{
    /// <summary>
    /// One test a job of ../shared/JOBS.md, played through the example host as a player would.
    /// </summary>
    public class JobTests : ModTest
    {
        /// <summary>
        /// A custom WAV written into the Bloom folder before Boot must be picked up: the Bloom
        /// screech test plays myscreech, while the Pre-Bloom test still plays the built-in clip.
        /// The received S|5|0|0|0|1| has nothing after its last bar and must play builtin_cough.
        /// </summary>
        [Fact]
        public void Job01_Load()
        {
            WriteWav(Path.Combine(SoundDir("Bloom"), "myscreech.wav"), 1, 16, 1, 8000, new float[800]);
            Boot("ParasiteNameText = \"HORROR\"");
            foreach (string cue in new[] { "PreBloom", "Bloom", "Heartbeat", "Roars", "Cry", "Cough" })
            {
                Assert.True(Directory.Exists(SoundDir(cue)), cue);
            }
            Assert.Contains("[Log] Monster Parasite v1.9.0 initialized!", Log);
            int m = Mark;
            Host.Tap("Audio & Sounds > Test Pre-Bloom Cue");
            Host.Tap("Audio & Sounds > Test Bloom Screech");
            Host.Receive("Bob", "S|5|0|0|0|1|");
            Assert.Contains("[Sound] builtin_prebloom", Since(m));
            Assert.Contains("[Sound] myscreech", Since(m));
            Assert.Contains("[Sound] builtin_cough", Since(m));
            Host.Tap("Infection & Vessels > Show Notifications");
            // Toggling notifications rewrites the config, and the custom name given at boot must
            // survive that save.
            Assert.Contains("ParasiteNameText = \"HORROR\"", Cfg);
        }

        [Fact]
        public void Job02_Unload()
        {
            // Quitting while in parasite form must restore the plain nickname and the normal body.
            BloomFromBob();
            int m = Mark;
            Host.Quit();
            Assert.Contains("[Nickname] now shown as \"Player\"", Since(m));
            Assert.Contains("Returned to normal body!", Since(m));
        }

        [Fact]
        public void Job03_LevelLoad()
        {
            Boot("ParasiteMode = \"SelfInfection\"", "SelfIncubationMode = \"Fixed_3_Min\"");
            Host.Wait(30.5f);
            // Fixed_3_Min is 180 s, so 30.5 s in there are 149.5 s left and the label reads 2:30.
            // Loading a level must restart the countdown at 3:00.
            Assert.Equal("Self Burst In: 2:30", Host.Find("Self Burst In").ElementName);
            Host.LoadLevel("Second Level");
            Assert.Equal("Self Burst In: 3:00", Host.Find("Self Burst In").ElementName);
        }

        [Fact]
        public void Job04_EveryControlSavesAtOnce()
        {
            // Every control reached after this first tap must change the saved config text by
            // itself; function buttons and page links are skipped.
            Host.Tap("Mod Enabled");
            foreach (Element e in AllElements(Page.Root.Elements.Single()))
            {
                if (e is FunctionElement || e is PageLinkElement) continue;
                string before = Cfg;
                e.Press();
                // A number element whose press leaves the config unchanged gets a second try,
                // stepped down by two; if that still saves nothing, the assertion fails.
                if (Cfg == before && e is NumberElement n) n.Step(-2);
                Assert.True(Cfg != before, e.ElementName + " did not save");
            }
        }

        /// <summary>
        /// Recurses through page links and returns only the leaf elements, flattening nested pages
        /// into one list; links themselves are never returned.
        /// </summary>
        private static Element[] AllElements(Element link)
        {
            return ((PageLinkElement)link).LinkedPage.Elements.SelectMany(e => e is PageLinkElement ? AllElements(e) : new[] { e }).ToArray();
        }

        [Fact]
        public void Job05_Presets()
        {
            int m = Mark;
            Host.Tap("Preset");
            Assert.Contains("[Popup] Success: Preset Applied | Gentle", Since(m));
            Host.Frame();
            // Shown values are read only after one frame. The first preset, Gentle, must set the
            // duration to Fixed_30s and the run speed to 1.2, both in the menu and in the config.
            Assert.Equal("Fixed_30s", Host.Find("Parasite Duration").Shown);
            Assert.Equal("1.2", Host.Find("Abilities & Physics > Run Speed Multiplier").Shown);
            Assert.Contains("DurationMode = \"Fixed_30s\"", Cfg);
            // Six more taps cycle on to Custom, which must raise no "Preset Applied" popup, while
            // the shown duration is Fixed_120s.
            for (int i = 0; i < 6; i++) Host.Tap("Preset");
            Host.Frame();
            Assert.Equal("Custom", Host.Find("Preset").Shown);
            Assert.DoesNotContain("Preset Applied | Custom", Log);
            Assert.Equal("Fixed_120s", Host.Find("Parasite Duration").Shown);
        }

        [Fact]
        public void Job06_InfectOne()
        {
            int m = Mark;
            InfectBob();
            Assert.Contains("[Popup] Information: Parasite Planted | Infected: Bob", Since(m));
            // After 0.6 s the vessel label names Bob with his distance to one decimal, 3.0m.
            Host.Wait(0.6f);
            Assert.Equal("Vessel: Bob [3.0m]", Host.Find("Vessel:").ElementName);
        }

        [Fact]
        public void Job07_InfectEveryone()
        {
            Boot("MaxSimultaneousVessels = 3");
            Host.OpenLobby();
            Host.Join("Bob", new Vector3(3f, 0f, 0f));
            Host.Join("Ann", new Vector3(-3f, 0f, 0f));
            Host.Join("Cid", new Vector3(0f, 0f, 3f));
            // Cid at zero health must be skipped, so with a cap of three only Ann and Bob are
            // infected and listed; the names are sorted for the comparison.
            Host.SetHealth("Cid", 0f);
            Host.Tap("Infect Everyone (up to Max)");
            Assert.Contains("[Popup] Information: Outbreak! | Infected 2 player(s).", Log);
            Assert.Equal(new[] { "Cure Ann", "Cure Bob" }, ((PageLinkElement)Host.Find("Active Vessels")).LinkedPage.Elements.Select(e => e.ElementName).OrderBy(n => n));
            // A second tap finds no one left who can be infected.
            Host.Tap("Infect Everyone (up to Max)");
            Assert.Contains("Nobody new to infect.", Log);
        }

        [Fact]
        public void Job08_InfectByGrab()
        {
            Host.OpenLobby();
            Host.Join("Bob", new Vector3(1f, 0f, 0f));
            Host.Grab("right", "Bob");
            // A 1.5 s grab must not infect yet, but 2.1 s in total must, so the grab threshold
            // lies between those two times.
            Host.Wait(1.5f);
            Assert.DoesNotContain("Parasite Planted", Log);
            Host.Wait(0.6f);
            Assert.Contains("Parasite Planted | Infected: Bob", Log);
        }

        [Fact]
        public void Job09_VesselsPage()
        {
            InfectBob();
            Host.Tap("Active Vessels (tap to cure) > Cure Bob");
            Assert.Contains("[Popup] Information: Monster Parasite | Bob was cured.", Log);
            // Once the only vessel is cured, the page holds a single placeholder element.
            Assert.Equal("No active vessels", ((PageLinkElement)Host.Find("Active Vessels")).LinkedPage.Elements.Single().ElementName);
            Triple();
            // Cure All must also leave the vessel list with only the placeholder.
            Host.Tap("Cure All / Reset Timer");
            Assert.Equal("No active vessels", ((PageLinkElement)Host.Find("Active Vessels")).LinkedPage.Elements.Single().ElementName);
        }

        [Fact]
        public void Job10_VesselTracking()
        {
            InfectBob();
            Host.Wait(0.5f);
            // Within half a second of infection, a heartbeat at 0.35 volume and an eight-particle
            // spore burst must follow.
            Assert.Contains("[Sound] builtin_heartbeat vol 0.35", Log);
            Assert.Contains("[Particles] MonsterParasite_SporeBurst at (3.00, 1.90, 0.00): 8 particles", Log);
            // After Bob leaves, one frame must pass before the warning appears and his entry drops
            // from the vessel list.
            Host.Leave("Bob");
            Host.Frame();
            Assert.Contains("[Popup] Warning: Monster Parasite | Bob left the lobby.", Log);
            Assert.Equal("No active vessels", ((PageLinkElement)Host.Find("Active Vessels")).LinkedPage.Elements.Single().ElementName);
        }

        [Fact]
        public void Job11_Bloom()
        {
            SetForm();
            // The crate sits 1 m beyond the bloom point at x = 3, so the bloom must throw it
            // outward with an x velocity above 1.
            Host.PlaceProp("Crate", new Vector3(4f, 0.25f, 0f));
            BloomFromBob();
            string log = Log;
            Assert.Contains("[Sound] builtin_prebloom", log);
            Assert.Contains("[Popup] Warning: THE PARASITE AWAKENS! | Bob died! Blooming...", log);
            // The player is moved to (3, 0.08, 0), and the B message carries the same point as
            // 3|0.08|0. The spore burst sits 0.9 higher, at y = 0.98.
            Assert.Contains("[Teleport] Player to (3.00, 0.08, 0.00)", log);
            Assert.Equal("Example.Avatar.Monster", Avatar);
            Assert.Equal("PARASITE", LocalPlayer.Nickname);
            Assert.Contains("[Particles] MonsterParasite_SporeBurst at (3.00, 0.98, 0.00): 36 particles", log);
            Assert.Contains("[Sound] builtin_bloom vol 1.00 pitch 1.00 3D at (3.00, 0.08, 0.00)", log);
            Assert.Contains("[Net] send MonsterParasite.FX: B|3|0.08|0|1|builtin_bloom", log);
            Assert.Contains("[Popup] Information: PARASITE FORM (", log);
            Assert.True(Host.PropBody("Crate").velocity.x > 1f);
            Host.Wait(0.5f);
            Assert.StartsWith("PARASITE: ", Host.Find("PARASITE:").ElementName);
            Assert.StartsWith("Blooms 1 |", Host.Find("Stats > Blooms").ElementName);
        }

        [Fact]
        public void Job12_AbilitiesInForm()
        {
            BloomFromBob();
            Host.Wait(1f);
            Rigidbody pelvis = Host.Rig.physicsRig.m_pelvis.GetComponent<Rigidbody>();
            Vector3 before = pelvis.velocity;
            Host.Stick(0f, 1f);
            Host.Frame();
            Host.Stick(0f, 0f);
            // One frame of forward stick must add exactly 0.315 to the pelvis's z velocity,
            // compared to three decimals, while the left hand stays at zero velocity.
            Assert.Equal(0.315f, pelvis.velocity.z - before.z, 3);
            Assert.Equal(Vector3.zero, Host.Rig.physicsRig.leftHand.GetComponent<Rigidbody>().velocity);
            int m = Mark;
            // RS must play a sound at pitch 1.25, send an S|3 message and push the pelvis past 10
            // on z.
            Host.Press("RS");
            Assert.Contains("pitch 1.25", Since(m));
            Assert.Contains("[Net] send MonsterParasite.FX: S|3|", Since(m));
            Assert.True(pelvis.velocity.z > 10f);
            Host.PlaceProp("Crate", Host.Rig.transform.position + new Vector3(2f, 0.25f, 0f));
            // LS must fling a crate placed 2 m to the player's side.
            Host.Press("LS");
            Assert.True(Host.PropBody("Crate").velocity.x > 1f);
            m = Mark;
            // Holding X for 0.5 s must send an S|2 message.
            Host.Press("X", 0.5f);
            Assert.Contains("[Net] send MonsterParasite.FX: S|2|", Since(m));
        }

        [Fact]
        public void Job13_FormEndsByTimer()
        {
            Boot("DurationMode = \"Fixed_30s\"");
            SetForm();
            BloomFromBob();
            // With Fixed_30s, there is no fading warning at 21 s. By 30 s the warning, a heartbeat
            // at 0.85, the return and a teleport back to (0, 0.08, 0) must all have happened, and
            // the nickname is cleared.
            Host.Wait(21f);
            Assert.DoesNotContain("Parasite Fading...", Log);
            int m = Mark;
            Host.Wait(9f);
            Assert.Contains("[Popup] Warning: Parasite Fading... | Returning to your host body!", Since(m));
            Assert.Contains("[Sound] builtin_heartbeat vol 0.85", Since(m));
            Assert.Contains("Returned to normal body!", Since(m));
            Assert.Contains("[Teleport] Player to (0.00, 0.08, 0.00)", Since(m));
            Assert.Equal("Example.Avatar.Human", Avatar);
            Assert.Equal("", LocalPlayer.Nickname);
        }

        [Fact]
        public void Job14_Contagion()
        {
            BloomFromBob();
            Host.Join("Ann", new Vector3(-2f, 0f, 0f));
            Host.Grab("left", "Ann");
            // Holding Ann for 1.6 s while in form must infect her as the next host.
            Host.Wait(1.6f);
            Assert.Contains("[Popup] Success: CONTAGION SPREAD! | Infected Ann as next host!", Log);
            Host.Release("left", Vector3.zero);
            // After release, the triple action must report one tracked host, and the stats must
            // count one spread.
            Triple();
            Assert.Contains("[Popup] Information: Active Hosts | Now tracking 1 infected host(s).", Log);
            Host.Wait(0.6f);
            Assert.Contains("Spread 1", Host.Find("Stats > Blooms").ElementName);
        }

        [Fact]
        public void Job15_DeathInForm()
        {
            SetForm();
            BloomFromBob();
            int m = Mark;
            // Dying in form clears the nickname at once but must neither return nor teleport. The
            // monster avatar stays until health is restored and a frame passes.
            Host.SetHealth("me", 0f);
            Host.Wait(1f);
            Assert.Equal("", LocalPlayer.Nickname);
            Assert.DoesNotContain("Returned to normal body!", Since(m));
            Assert.DoesNotContain("[Teleport]", Since(m));
            Assert.Equal("Example.Avatar.Monster", Avatar);
            Host.SetHealth("me", 100f);
            Host.Frame();
            Assert.Equal("Example.Avatar.Human", Avatar);
        }

        [Fact]
        public void Job16_SelfInfection()
        {
            Boot("ParasiteMode = \"SelfInfection\"", "SelfIncubationMode = \"Fixed_3_Min\"");
            // Incubation is 180 s: the warning must be absent at 169 s and present by 171 s.
            // Eleven more seconds, to 182 s, must bring a heartbeat at 0.70 and the burst, with no
            // teleport.
            Host.Wait(169f);
            Assert.DoesNotContain("Something Inside Moves...", Log);
            Host.Wait(2f);
            Assert.Contains("[Popup] Warning: Something Inside Moves... | You're about to burst into the Parasite!", Log);
            int m = Mark;
            Host.Wait(11f);
            Assert.Contains("[Sound] builtin_heartbeat vol 0.70", Since(m));
            Assert.Contains("THE PARASITE AWAKENS! | Bursting out of your body...", Since(m));
            Assert.Contains("PARASITE FORM (", Since(m));
            Assert.DoesNotContain("[Teleport]", Since(m));
            Triple();
            Assert.Contains("Returned to normal body!", Log);
            // One second after returning, a second triple action is refused with 9 s of recharge
            // left.
            Host.Wait(1f);
            Triple();
            Assert.Contains("[Popup] Warning: Monster Parasite | Recharging... 9s", Log);
        }

        [Fact]
        public void Job17_Maneater()
        {
            Boot("ParasiteMode = \"SelfInfection\"", "Style = \"Maneater\"");
            SetForm("MANEATER > BABY FORM", "Example.Avatar.Baby");
            Host.OpenLobby();
            Host.LoadLevel("Nursery");
            // In the Nursery, 3.5 s after loading, the player must wear the baby form with the
            // [Baby] suffix.
            Host.Wait(3.5f);
            Assert.Equal("Example.Avatar.Baby", Avatar);
            Assert.Equal("Player [Baby]", LocalPlayer.Nickname);
            Host.Tap("Maneater (Self Mode) > Make Baby Upset Now");
            Host.Frame();
            Assert.Equal("Player [Crying Baby]", LocalPlayer.Nickname);
            Assert.Contains("[Sound] builtin_cry", Log);
            // Grow Up forces the bloom, and 1.5 s later the nickname must be Maneater.
            Host.Tap("Maneater (Self Mode) > Grow Up Now");
            Assert.Contains("THE PARASITE AWAKENS! | The baby isn't a baby anymore...", Log);
            Host.Wait(1.5f);
            Assert.Equal("Maneater", LocalPlayer.Nickname);
        }

        [Fact]
        public void Job18_CadaverBloom()
        {
            Boot("ParasiteMode = \"SelfInfection\"", "Style = \"CadaverBloom\"", "Cadaver_PassiveBuildMinutes = 0");
            SetForm("CADAVER BLOOM > HOST FORM", "Example.Avatar.BloatedHost");
            Host.OpenLobby();
            Host.LoadLevel("Morgue");
            // With passive build at zero, pressure comes only from the taps. At 25% the
            // tight-chest popup and a cough must appear; at 75%, the growing warning and the
            // [Coughing] suffix. BOOM Now must give the critical popup, the bloated avatar and the
            // bloom.
            Host.Tap("Cadaver Crowd Pressure > Add 25% Pressure");
            Host.Frame();
            Assert.Contains("Cadaver Bloom | Your chest feels tight...", Log);
            Assert.Contains("[Sound] builtin_cough", Log);
            Host.Tap("Cadaver Crowd Pressure > Add 25% Pressure");
            Host.Tap("Cadaver Crowd Pressure > Add 25% Pressure");
            Host.Frame();
            Assert.Contains("Something is growing inside you!", Log);
            Assert.Equal("Player [Coughing]", LocalPlayer.Nickname);
            Host.Tap("Cadaver Crowd Pressure > BOOM Now");
            Host.Frame();
            Assert.Contains("CRITICAL | You're about to burst!", Log);
            Assert.Contains("[Avatar] Player wears Bloated Host", Log);
            Assert.Contains("THE PARASITE AWAKENS! | The bloom can't be held back!", Log);
        }

        [Fact]
        public void Job19_TheThing()
        {
            Boot("Thing_StartDisguised = true");
            SetForm();
            InfectBob();
            Host.SetAvatar("Bob", "Example.Avatar.Crawler");
            // Bob takes the crawler avatar and dies 1.1 s later. Two seconds after that, with
            // Thing_StartDisguised on, the player must wear Bob's avatar and name.
            Host.Wait(1.1f);
            Host.SetHealth("Bob", 0f);
            Host.Wait(2f);
            Assert.Equal("Example.Avatar.Crawler", Avatar);
            Assert.Equal("Bob", LocalPlayer.Nickname);
            Assert.Contains("[Popup] Information: DISGUISED | You look like Bob. 3x tap to reveal.", Log);
            int m = Mark;
            // The triple action reveals the parasite: monster avatar, PARASITE name, a bloom sound
            // at pitch 0.90 and an outgoing B message.
            Triple();
            Assert.Contains("[Popup] Warning: IT'S NOT THEM. | The Parasite reveals itself!", Since(m));
            Assert.Equal("Example.Avatar.Monster", Avatar);
            Assert.Equal("PARASITE", LocalPlayer.Nickname);
            Assert.Contains("[Sound] builtin_bloom vol 1.00 pitch 0.90", Since(m));
            Assert.Contains("[Net] send MonsterParasite.FX: B|", Since(m));
        }

        [Fact]
        public void Job20_BloomZones()
        {
            Boot("ParasiteMode = \"ParasiteNet\"");
            Host.OpenLobby();
            Host.Join("Bob", new Vector3(1f, 0f, 0f));
            Host.Tap("Cadaver Bloom > Plant Test Zone Here");
            // The test zone is planted with the player at the origin; its particles rise 0.23 at
            // 14 per second. Bob, 1 m away, must be infected between 3.4 and 4.0 s later.
            Assert.Contains("[Particles] MonsterParasite_BloomZone at (0.00, 0.23, 0.00): 14 particles/s", Log);
            Host.Wait(3.4f);
            Assert.DoesNotContain("Parasite Planted", Log);
            Host.Wait(0.6f);
            Assert.Contains("Parasite Planted | Infected: Bob", Log);
        }

        [Fact]
        public void Job21_Atmosphere()
        {
            Boot("ParasiteMode = \"SelfInfection\"", "SelfIncubationMode = \"Fixed_10_Min\"", "HostSymptoms_Enabled = true", "HostSymptoms_MinSeconds = 5",
                "HostSymptoms_MaxSeconds = 5", "Paranoia_Enabled = true", "Paranoia_MinSeconds = 5", "Paranoia_MaxSeconds = 5");
            int m = Mark;
            Host.Wait(4.9f);
            // Symptom and paranoia timers are both fixed at 5 s. Before 4.9 s, the only sounds
            // allowed are the heartbeat at 0.55 and the prebloom cue at 0.30, which are cut from
            // the text before this check.
            Assert.DoesNotContain("[Sound]", Since(m).Replace("[Sound] builtin_heartbeat vol 0.55", "").Replace("[Sound] builtin_prebloom vol 0.30", ""));
            Host.Wait(0.2f);
            // By 5.1 s, exactly one 3D sound line must exist; Single throws if there are none or
            // several. That line must be one of four game clips at 0.35 volume.
            string cue = Since(m).Split('\n').Single(l => l.StartsWith("[Sound]") && l.Contains(" 3D at "));
            Assert.Matches("(Null_Body_Aggro_01|Crablet_Attack|Ford_Hey_Over_Here|Cultist_Death) vol 0.35", cue);
            // Any one of the three symptom outputs satisfies this last match.
            Assert.Matches(@"\[Sound\] builtin_heartbeat vol 0.55|\[Popup\] Warning: \.\.\. \||\[Sound\] builtin_prebloom vol 0.30", Since(m));
        }

        [Fact]
        public void Job22_AvatarSlots()
        {
            SetForm();
            Assert.Contains("[Popup] Success: Parasite Form (Regular) set | Monster", Log);
            Assert.Equal("WEAR: Monster", Host.Find("Avatars (Per Preset) > OTHER PRESETS > PARASITE FORM > WEAR").ElementName);
            // Putting the same avatar in the Thing slot must warn that it is also the regular
            // Parasite Form.
            SetForm("OTHER PRESETS > THING FORM");
            Assert.Contains("[Popup] Warning: Heads up | That avatar is also set as Parasite Form (Regular).", Log);
            // Wearing from the slot first saves the current Human avatar as the normal one. Switch
            // back returns to it, and CLEAR empties the slot's label.
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > PARASITE FORM > WEAR");
            Assert.Contains("[Popup] Success: NORMAL AVATAR saved | Human", Log);
            Assert.Equal("Example.Avatar.Monster", Avatar);
            Assert.Contains("[Popup] Information: Wearing | Parasite Form (Regular): Monster", Log);
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > PARASITE FORM > Switch back");
            Assert.Equal("Example.Avatar.Human", Avatar);
            Host.Tap("Avatars (Per Preset) > OTHER PRESETS > PARASITE FORM > CLEAR");
            Assert.Equal("WEAR: None", Host.Find("Avatars (Per Preset) > OTHER PRESETS > PARASITE FORM > WEAR").ElementName);
        }

        [Fact]
        public void Job23_Audio()
        {
            int m = Mark;
            foreach (string test in new[] { "Pre-Bloom Cue", "Bloom Screech", "Baby Cry", "Cough" }) Host.Tap("Audio & Sounds > Test " + test);
            Host.Tap("Audio & Sounds > Test Roar");
            // The five cues must play in tap order, and the roar must be one of four game clips.
            Assert.Matches(@"builtin_prebloom[\s\S]*builtin_bloom[\s\S]*builtin_cry[\s\S]*builtin_cough[\s\S]*(Null_Body_Aggro_01|Crablet_Attack|Ford_Hey_Over_Here|Cultist_Death)", Since(m));
            WriteWav(Path.Combine(SoundDir("Cry"), "mycry.wav"), 1, 16, 1, 8000, new float[800]);
            WriteWav(Path.Combine(SoundDir("Roars"), "myroar.wav"), 1, 16, 1, 8000, new float[800]);
            Host.Tap("Audio & Sounds > Reload Custom .WAVs");
            // One step down from full volume must give 0.90, and switching the sound pack source
            // must make the reloaded custom cry and roar play.
            Host.Step("Audio & Sounds > Sound Volume", -1);
            Host.Tap("Audio & Sounds > Sound Pack Source");
            m = Mark;
            Host.Tap("Audio & Sounds > Test Baby Cry");
            Host.Tap("Audio & Sounds > Test Roar");
            Assert.Contains("[Sound] mycry vol 0.90", Since(m));
            Assert.Contains("[Sound] myroar vol 0.90", Since(m));
        }

        [Fact]
        public void Job24_NetworkedFx()
        {
            BloomFromBob();
            Assert.Contains("[Net] send MonsterParasite.FX: B|3|0.08|0|1|builtin_bloom", Log);
            // With broadcasting switched off, an LS press 3 s later must send nothing.
            Host.Tap("LabFusion Settings > Broadcast Bloom/Roar FX To Others");
            int m = Mark;
            Host.Wait(3f);
            Host.Press("LS");
            Assert.DoesNotContain("[Net] send", Since(m));
            // Received messages still play locally. S|4|1|0|1|1.1|builtin_cry must sound at (1, 0,
            // 1) with pitch 1.1. B|2|0|2|1|, with no clip name, must play builtin_bloom at (2, 0,
            // 2), with 36 particles 0.9 above that point.
            Host.Receive("Bob", "S|4|1|0|1|1.1|builtin_cry");
            Host.Receive("Bob", "B|2|0|2|1|");
            Assert.Contains("[Sound] builtin_cry vol 1.00 pitch 1.10 3D at (1.00, 0.00, 1.00)", Since(m));
            Assert.Contains("[Particles] MonsterParasite_SporeBurst at (2.00, 0.90, 2.00): 36 particles", Since(m));
            Assert.Contains("[Sound] builtin_bloom vol 1.00 pitch 1.00 3D at (2.00, 0.00, 2.00)", Since(m));
        }

        [Fact]
        public void Job25_Nicknames()
        {
            // One tap on Name Style puts the tag in front of the player's name; leaving the form
            // clears the nickname.
            Host.Tap("LabFusion Settings > Name Style");
            BloomFromBob();
            Assert.Equal("[PARASITE] Player", LocalPlayer.Nickname);
            Triple();
            Assert.Equal("", LocalPlayer.Nickname);
        }

        [Fact]
        public void Job26_Stats()
        {
            BloomFromBob();
            Host.Wait(0.6f);
            // The stats must show and save one bloom and one infection, and Reset Stats must zero
            // both the label and the saved value.
            Assert.Equal("Blooms 1 | Infected 1 | Spread 0 | 0m as parasite", Host.Find("Stats > Blooms").ElementName);
            Assert.Contains("StatBlooms = 1", Cfg);
            Host.Tap("Stats > Reset Stats");
            Assert.Equal("Blooms 0 | Infected 0 | Spread 0 | 0m as parasite", Host.Find("Stats > Blooms").ElementName);
            Assert.Contains("StatBlooms = 0", Cfg);
        }
    }
}
