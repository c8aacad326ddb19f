/*
 * Builds the mod's BoneMenu tree by clearing the root page and recreating every toggle, enum,
 * slider and button. Each control starts from the current MelonPreferences value, and its callback
 * writes the new value back and saves right away. A few callbacks also drive runtime state: the
 * enabled, mode, preset, style and incubation controls end parasite form, stop self phases, clear
 * vessels or restart the self incubation timer, so a change applies at once. Feature subpages hang
 * off the root page, and helper methods fill the avatar slot and vessel pages. The status and
 * stats elements are kept in fields so their text can be changed after the menu is built.
 */
using System;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;

namespace MonsterParasite
{
    public partial class MonsterParasiteMod : MelonLoader.MelonMod
    {
        /// <summary>
        /// Can run more than once, because it starts by emptying the root page; the preset callback
        /// asks for a later rebuild through _menuRebuildPending rather than calling this method
        /// itself.
        /// </summary>
        private void PopulateMenu()
        {
            // Clearing first keeps a rebuild from stacking a second copy of every element under
            // the root page.
            _rootPage.RemoveAll();
            // Turning the mod on only saves the flag, while turning it off also tears down
            // whatever is running, so a disabled mod leaves no parasite form or self phase active.
            _rootPage.CreateBool("Mod Enabled", Color.green, _prefEnabled.Value, delegate(bool val)
            {
                _prefEnabled.Value = val;
                MelonPreferences.Save();
                // An active parasite form is ended first, passing _shouldReturnToOgPos through,
                // and only after that are self phases stopped with true.
                if (!val && _isParasite)
                {
                    EndParasiteForm(_shouldReturnToOgPos);
                }
                if (!val)
                {
                    StopSelfPhases(true);
                }
            });
            // The Enum from BoneMenu is cast to ParasiteMode before storing; the tap counter is
            // reset so a partly entered 3x tap sequence from the old mode cannot finish in the new
            // one.
            _rootPage.CreateEnum("Mode", new Color(1f, 0.4f, 0.4f), _prefMode.Value, delegate(Enum val)
            {
                _prefMode.Value = (ParasiteMode)val;
                MelonPreferences.Save();
                _tapCount = 0;
                // Entering self infection drops all vessels, since vessels are not used in that
                // mode, and starts an incubation timer only when no parasite form is active and no
                // bloom is already pending, so a running or queued bloom is not cut short by a
                // fresh timer.
                if (_prefMode.Value == ParasiteMode.SelfInfection)
                {
                    ClearVessels();
                    if (!_isParasite && !_pendingBloom)
                    {
                        StartSelfIncubationTimer();
                    }
                }
                else
                {
                    // Any other mode clears the incubating flag and stops self phases, so no
                    // self-infection countdown keeps running in the background.
                    _selfIncubating = false;
                    StopSelfPhases(true);
                }
                // Mode changes the meaning of the status button, so its label is refreshed here.
                UpdateStatusLabel();
            });
            // Choosing a preset writes it through ApplyPreset; choosing Custom only stores the
            // choice and leaves every other setting untouched.
            _rootPage.CreateEnum("Preset", Color.white, _prefPreset.Value, delegate(Enum val)
            {
                _prefPreset.Value = (SettingsPreset)val;
                ApplyPreset(_prefPreset.Value);
                if (_prefPreset.Value != SettingsPreset.Custom)
                {
                    // A named preset may change style or self-infection values, so the self-mode
                    // state is reapplied before saving.
                    ReapplySelfModeState();
                }
                // Saving comes after ApplyPreset so the preset choice and the values it wrote are
                // stored together.
                MelonPreferences.Save();
                if (_prefPreset.Value != SettingsPreset.Custom)
                {
                    Notify("Preset Applied", _prefPreset.Value.ToString(), NotificationType.Success, 1.8f, false);
                    // Every control was created with the old values, so a flag is set and the menu
                    // is rebuilt from the new values outside this callback.
                    _menuRebuildPending = true;
                }
            });
            // The style is reapplied at once rather than waiting for the next parasite form.
            _rootPage.CreateEnum("Style (Regular / Maneater / Cadaver)", new Color(0.9f, 0.6f, 0.3f), _prefStyle.Value, delegate(Enum val)
            {
                _prefStyle.Value = (ParasiteStyle)val;
                MelonPreferences.Save();
                ReapplySelfModeState();
            });
            // Changing the timer kind restarts incubation under the same guard as the mode switch:
            // only in self infection, only with no active form and no pending bloom.
            _rootPage.CreateEnum("Self Incubation Timer", Color.yellow, _prefSelfIncubationMode.Value, delegate(Enum val)
            {
                _prefSelfIncubationMode.Value = (SelfIncubationMode)val;
                MelonPreferences.Save();
                if (_prefMode.Value == ParasiteMode.SelfInfection && !_isParasite && !_pendingBloom)
                {
                    StartSelfIncubationTimer();
                }
                UpdateStatusLabel();
            });
            // The avatar slot page is built by its own helper at this point, so it sits between
            // the top settings and the status button.
            BuildAvatarSlotsPage();
            // The returned element is kept in _statusElement so UpdateStatusLabel can rename it;
            // tapping it does the same thing as the Burst button below.
            _statusElement = _rootPage.CreateFunction("Status: Idle", new Color(1f, 0.55f, 0.55f), delegate
            {
                // One dispatch shared with the Burst button: an active form is ended, self
                // infection blooms the player, and other modes try to infect one target.
                if (_isParasite)
                {
                    EndParasiteForm(_shouldReturnToOgPos);
                }
                else if (_prefMode.Value == ParasiteMode.SelfInfection)
                {
                    TriggerSelfBloom();
                }
                else
                {
                    TryInfectOne();
                }
            });
            // Same three-way choice as the status element, under a fixed label.
            _rootPage.CreateFunction("Burst / Infect Now", Color.red, delegate
            {
                if (_isParasite)
                {
                    EndParasiteForm(_shouldReturnToOgPos);
                }
                else if (_prefMode.Value == ParasiteMode.SelfInfection)
                {
                    TriggerSelfBloom();
                }
                else
                {
                    TryInfectOne();
                }
            });
            // Passed as a method group, so InfectEveryone runs with no extra checks here.
            _rootPage.CreateFunction("Infect Everyone (up to Max)", new Color(0.7f, 0.2f, 0.2f), InfectEveryone);
            // Clears all vessels and, in self infection with nothing active or pending, restarts
            // the incubation timer, so one button both cures and resets the countdown.
            _rootPage.CreateFunction("Cure All / Reset Timer", Color.gray, delegate
            {
                ClearVessels();
                if (_prefMode.Value == ParasiteMode.SelfInfection && !_isParasite && !_pendingBloom)
                {
                    StartSelfIncubationTimer();
                }
                UpdateStatusLabel();
            });
            Page infectionPage = _rootPage.CreatePage("Infection & Vessels", new Color(0.8f, 0.3f, 0.5f), 0, true);
            // Stored on change only; no vessels are re-picked here.
            infectionPage.CreateEnum("Target Selection", Color.cyan, _prefTargetSelection.Value, delegate(Enum val)
            {
                _prefTargetSelection.Value = (TargetSelection)val;
                MelonPreferences.Save();
            });
            // BoneLib int slider: start value, step 1, range 1 to 16; lowering it trims the
            // current vessels so the list never stays above the new limit.
            infectionPage.CreateInt("Max Simultaneous Vessels", Color.yellow, _prefMaxVessels.Value, 1, 1, 16, delegate(int val)
            {
                _prefMaxVessels.Value = val;
                MelonPreferences.Save();
                TrimVesselsToMax();
            });
            infectionPage.CreateBool("Infect By Grabbing Player", Color.green, _prefInfectByGrab.Value, delegate(bool val)
            {
                _prefInfectByGrab.Value = val;
                MelonPreferences.Save();
            });
            // Steps of 0.25 s between 0.5 and 6 s, so at most 23 stops.
            infectionPage.CreateFloat("Grab Hold Time To Infect (s)", Color.yellow, _prefGrabInfectTime.Value, 0.25f, 0.5f, 6f, delegate(float val)
            {
                _prefGrabInfectTime.Value = val;
                MelonPreferences.Save();
            });
            // Ranges from 0 to 900 s in 15 s steps, which gives 60 steps; the label marks 0 as no
            // expiry.
            infectionPage.CreateFloat("Infection Lifespan (s, 0 = forever)", Color.white, _prefInfectionLifespan.Value, 15f, 0f, 900f, delegate(float val)
            {
                _prefInfectionLifespan.Value = val;
                MelonPreferences.Save();
            });
            infectionPage.CreateBool("Keep Vessel Infected After Bloom", Color.cyan, _prefKeepVesselAfterBloom.Value, delegate(bool val)
            {
                _prefKeepVesselAfterBloom.Value = val;
                MelonPreferences.Save();
            });
            infectionPage.CreateBool("Teleport To Dead Vessel On Bloom", Color.cyan, _prefTeleportToVessel.Value, delegate(bool val)
            {
                _prefTeleportToVessel.Value = val;
                MelonPreferences.Save();
            });
            infectionPage.CreateBool("Return To Original Spot After", Color.cyan, _prefReturnToOgSpot.Value, delegate(bool val)
            {
                _prefReturnToOgSpot.Value = val;
                MelonPreferences.Save();
            });
            // Aura and its interval are separate prefs; the interval slider moves in 0.25 s steps
            // from 0.5 to 8 s.
            infectionPage.CreateBool("Vessel Spore Aura (local only)", new Color(0.5f, 0.9f, 0.3f), _prefVesselAura.Value, delegate(bool val)
            {
                _prefVesselAura.Value = val;
                MelonPreferences.Save();
            });
            infectionPage.CreateFloat("Aura Interval (s)", Color.white, _prefAuraInterval.Value, 0.25f, 0.5f, 8f, delegate(float val)
            {
                _prefAuraInterval.Value = val;
                MelonPreferences.Save();
            });
            infectionPage.CreateBool("Proximity Heartbeat", Color.red, _prefProximityHeartbeat.Value, delegate(bool val)
            {
                _prefProximityHeartbeat.Value = val;
                MelonPreferences.Save();
            });
            // Steps of 2 m between 4 and 50 m.
            infectionPage.CreateFloat("Proximity Range (m)", Color.white, _prefProximityRange.Value, 2f, 4f, 50f, delegate(float val)
            {
                _prefProximityRange.Value = val;
                MelonPreferences.Save();
            });
            infectionPage.CreateBool("Show Notifications", Color.white, _prefNotifications.Value, delegate(bool val)
            {
                _prefNotifications.Value = val;
                MelonPreferences.Save();
            });
            // Kept in _vesselPage so RefreshVesselPage can rebuild its entries as vessels come and
            // go.
            _vesselPage = _rootPage.CreatePage("Active Vessels (tap to cure)", new Color(0.9f, 0.5f, 0.5f), 0, true);
            // Fills the vessel page now so it matches the current vessel list as soon as the menu
            // appears.
            RefreshVesselPage();
            Page abilitiesPage = _rootPage.CreatePage("Abilities & Physics", new Color(1f, 0.5f, 0.2f), 0, true);
            // Multiplier from 1x to 2.5x in 0.05 steps, so it cannot slow the player below normal
            // speed.
            abilitiesPage.CreateFloat("Run Speed Multiplier", Color.yellow, _prefSpeedMultiplier.Value, 0.05f, 1f, 2.5f, delegate(float val)
            {
                _prefSpeedMultiplier.Value = val;
                MelonPreferences.Save();
            });
            // Force slider runs from 6 to 30 in steps of 1.
            abilitiesPage.CreateFloat("Pounce / Leap Force (R-Stick Click)", Color.magenta, _prefPounceForce.Value, 1f, 6f, 30f, delegate(float val)
            {
                _prefPounceForce.Value = val;
                MelonPreferences.Save();
            });
            abilitiesPage.CreateFloat("Pounce Cooldown (s)", Color.magenta, _prefPounceCooldown.Value, 0.2f, 0.2f, 15f, delegate(float val)
            {
                _prefPounceCooldown.Value = val;
                MelonPreferences.Save();
            });
            // Int range 0 to 5; per the label, 0 limits pounces to the ground.
            abilitiesPage.CreateInt("Air Pounces Allowed (0 = ground only)", Color.magenta, _prefPounceAirCharges.Value, 1, 0, 5, delegate(int val)
            {
                _prefPounceAirCharges.Value = val;
                MelonPreferences.Save();
            });
            // Player and prop throw boosts are separate prefs with the same 1x to 5x range and 0.2
            // step.
            abilitiesPage.CreateFloat("Player Throw Fling Boost", Color.red, _prefPlayerThrowBoost.Value, 0.2f, 1f, 5f, delegate(float val)
            {
                _prefPlayerThrowBoost.Value = val;
                MelonPreferences.Save();
            });
            abilitiesPage.CreateFloat("Prop Throw Power Boost", Color.white, _prefThrowBoost.Value, 0.2f, 1f, 5f, delegate(float val)
            {
                _prefThrowBoost.Value = val;
                MelonPreferences.Save();
            });
            // Minimum of 0, so the radius can be set to zero; steps of 0.5 up to 12.
            abilitiesPage.CreateFloat("Ground Slam Shockwave Radius", Color.cyan, _prefShockwaveRadius.Value, 0.5f, 0f, 12f, delegate(float val)
            {
                _prefShockwaveRadius.Value = val;
                MelonPreferences.Save();
            });
            abilitiesPage.CreateFloat("Ground Slam Force", Color.white, _prefShockwaveForce.Value, 1f, 2f, 30f, delegate(float val)
            {
                _prefShockwaveForce.Value = val;
                MelonPreferences.Save();
            });
            // Cooldown from 0.5 to 15 s in 0.25 s steps.
            abilitiesPage.CreateFloat("Ground Slam Cooldown (s)", Color.cyan, _prefSlamCooldown.Value, 0.25f, 0.5f, 15f, delegate(float val)
            {
                _prefSlamCooldown.Value = val;
                MelonPreferences.Save();
            });
            // Regen rate from 0 to 20 per second in 0.5 steps.
            abilitiesPage.CreateFloat("Health Regen In Parasite Form (/s)", Color.green, _prefRegenPerSec.Value, 0.5f, 0f, 20f, delegate(float val)
            {
                _prefRegenPerSec.Value = val;
                MelonPreferences.Save();
            });
            abilitiesPage.CreateBool("Spore Trail While Running", new Color(0.5f, 0.9f, 0.3f), _prefSporeTrail.Value, delegate(bool val)
            {
                _prefSporeTrail.Value = val;
                MelonPreferences.Save();
            });
            // Calls the slam directly, for testing it without the in-game input.
            abilitiesPage.CreateFunction("Trigger Ground Slam Now", Color.yellow, delegate
            {
                TriggerGroundSlam();
            });
            Page thingPage = _rootPage.CreatePage("The Thing (Mimic & Ambush)", new Color(0.6f, 0.9f, 0.9f), 0, true);
            // The mimic and ambush options below are saved only; the callbacks start or end
            // nothing.
            thingPage.CreateBool("Start Disguised (Ambush)", Color.green, _prefDisguiseStart.Value, delegate(bool val)
            {
                _prefDisguiseStart.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateBool("Mimic Victim Avatar", Color.cyan, _prefMimicAvatar.Value, delegate(bool val)
            {
                _prefMimicAvatar.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateBool("Mimic Victim Name", Color.cyan, _prefMimicName.Value, delegate(bool val)
            {
                _prefMimicName.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateBool("Reveal When Grabbing A Player", Color.yellow, _prefRevealOnGrab.Value, delegate(bool val)
            {
                _prefRevealOnGrab.Value = val;
                MelonPreferences.Save();
            });
            // Steps of 5 s up to 300; the label marks 0 as manual reveal by the 3x tap.
            thingPage.CreateFloat("Auto-Reveal After (s, 0 = manual 3x tap)", Color.white, _prefAutoRevealSeconds.Value, 5f, 0f, 300f, delegate(float val)
            {
                _prefAutoRevealSeconds.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateBool("Reveal Scream", Color.red, _prefRevealScream.Value, delegate(bool val)
            {
                _prefRevealScream.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateBool("Reveal Shockwave", Color.red, _prefRevealShockwave.Value, delegate(bool val)
            {
                _prefRevealShockwave.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateBool("Stealth Mode (hide infection hints)", Color.gray, _prefStealth.Value, delegate(bool val)
            {
                _prefStealth.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateBool("Infection Stages", new Color(0.8f, 0.5f, 0.2f), _prefStages.Value, delegate(bool val)
            {
                _prefStages.Value = val;
                MelonPreferences.Save();
            });
            // Stage 2 and stage 3 sliders save on their own, and neither callback reads the other
            // value.
            thingPage.CreateFloat("Stage 2 Symptoms At (s)", Color.white, _prefStage2Seconds.Value, 5f, 10f, 300f, delegate(float val)
            {
                _prefStage2Seconds.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateFloat("Stage 3 Critical At (s)", Color.white, _prefStage3Seconds.Value, 5f, 20f, 600f, delegate(float val)
            {
                _prefStage3Seconds.Value = val;
                MelonPreferences.Save();
            });
            // From 0 to 900 s in 15 s steps; the label marks 0 as off.
            thingPage.CreateFloat("Force Turn After (s, 0 = off)", Color.red, _prefForceTurnSeconds.Value, 15f, 0f, 900f, delegate(float val)
            {
                _prefForceTurnSeconds.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateBool("Assimilate Nearby Players (Parasite Form)", new Color(0.5f, 0.9f, 0.3f), _prefSporeInfect.Value, delegate(bool val)
            {
                _prefSporeInfect.Value = val;
                MelonPreferences.Save();
            });
            // Radius from 1 to 8 m in 0.5 m steps; exposure below runs from 0.5 to 15 s in 0.5 s
            // steps.
            thingPage.CreateFloat("Assimilation Radius (m)", Color.white, _prefSporeInfectRadius.Value, 0.5f, 1f, 8f, delegate(float val)
            {
                _prefSporeInfectRadius.Value = val;
                MelonPreferences.Save();
            });
            thingPage.CreateFloat("Assimilation Exposure (s)", Color.white, _prefSporeExposure.Value, 0.5f, 0.5f, 15f, delegate(float val)
            {
                _prefSporeExposure.Value = val;
                MelonPreferences.Save();
            });
            Page bloomPage = _rootPage.CreatePage("Cadaver Bloom", new Color(0.55f, 0.8f, 0.3f), 0, true);
            bloomPage.CreateBool("Lingering Bloom Zones", Color.green, _prefBloomZones.Value, delegate(bool val)
            {
                _prefBloomZones.Value = val;
                MelonPreferences.Save();
            });
            // Lifetime moves in 10 s steps from 10 to 300 s.
            bloomPage.CreateFloat("Zone Lifetime (s)", Color.white, _prefZoneSeconds.Value, 10f, 10f, 300f, delegate(float val)
            {
                _prefZoneSeconds.Value = val;
                MelonPreferences.Save();
            });
            bloomPage.CreateFloat("Zone Radius (m)", Color.white, _prefZoneRadius.Value, 0.5f, 1f, 10f, delegate(float val)
            {
                _prefZoneRadius.Value = val;
                MelonPreferences.Save();
            });
            bloomPage.CreateBool("Zones Infect Players", Color.red, _prefZoneInfects.Value, delegate(bool val)
            {
                _prefZoneInfects.Value = val;
                MelonPreferences.Save();
            });
            bloomPage.CreateFloat("Zone Exposure To Infect (s)", Color.white, _prefZoneExposure.Value, 0.5f, 0.5f, 20f, delegate(float val)
            {
                _prefZoneExposure.Value = val;
                MelonPreferences.Save();
            });
            // Int slider in steps of 2 between 2 and 40.
            bloomPage.CreateInt("Spore Density", Color.cyan, _prefZoneDensity.Value, 2, 2, 40, delegate(int val)
            {
                _prefZoneDensity.Value = val;
                MelonPreferences.Save();
            });
            bloomPage.CreateFunction("Plant Test Zone Here", Color.magenta, delegate
            {
                // Plants a zone at the floor point under the player, for checking the zone
                // settings without a bloom.
                SpawnBloomZone(GetPlayerFloorPosition(), 1f, 1f);
            });
            Page paranoiaPage = _rootPage.CreatePage("Paranoia & Symptoms", new Color(0.7f, 0.5f, 0.9f), 0, true);
            paranoiaPage.CreateBool("Paranoia Cues (infected around)", Color.magenta, _prefParanoia.Value, delegate(bool val)
            {
                _prefParanoia.Value = val;
                MelonPreferences.Save();
            });
            // Min and max gap are independent sliders; neither callback compares the two values.
            paranoiaPage.CreateFloat("Paranoia Min Gap (s)", Color.white, _prefParanoiaMin.Value, 5f, 5f, 120f, delegate(float val)
            {
                _prefParanoiaMin.Value = val;
                MelonPreferences.Save();
            });
            paranoiaPage.CreateFloat("Paranoia Max Gap (s)", Color.white, _prefParanoiaMax.Value, 5f, 10f, 240f, delegate(float val)
            {
                _prefParanoiaMax.Value = val;
                MelonPreferences.Save();
            });
            // Volume from 0.05 to 1 in 0.05 steps, so it never reaches zero.
            paranoiaPage.CreateFloat("Paranoia Volume", Color.white, _prefParanoiaVolume.Value, 0.05f, 0.05f, 1f, delegate(float val)
            {
                _prefParanoiaVolume.Value = val;
                MelonPreferences.Save();
            });
            paranoiaPage.CreateBool("Host Symptoms (Self-Infection)", Color.red, _prefSymptoms.Value, delegate(bool val)
            {
                _prefSymptoms.Value = val;
                MelonPreferences.Save();
            });
            paranoiaPage.CreateFloat("Symptom Min Gap (s)", Color.white, _prefSymptomMin.Value, 5f, 5f, 120f, delegate(float val)
            {
                _prefSymptomMin.Value = val;
                MelonPreferences.Save();
            });
            paranoiaPage.CreateFloat("Symptom Max Gap (s)", Color.white, _prefSymptomMax.Value, 5f, 10f, 240f, delegate(float val)
            {
                _prefSymptomMax.Value = val;
                MelonPreferences.Save();
            });
            // Test buttons call the cue and symptom routines directly as method groups.
            paranoiaPage.CreateFunction("Test Paranoia Cue", Color.yellow, PlayParanoiaCue);
            paranoiaPage.CreateFunction("Test Symptom", Color.yellow, DoSymptom);
            Page maneaterPage = _rootPage.CreatePage("Maneater (Self Mode)", new Color(0.9f, 0.7f, 0.4f), 0, true);
            // The maneater controls act in self mode; each callback only stores its value.
            maneaterPage.CreateEnum("Adult Trigger", Color.cyan, _prefManeaterTrigger.Value, delegate(Enum val)
            {
                _prefManeaterTrigger.Value = (ManeaterTrigger)val;
                MelonPreferences.Save();
            });
            // Percent per minute from 0 to 100 in steps of 1.
            maneaterPage.CreateFloat("Adult Chance (% per minute)", Color.yellow, _prefAdultChancePerMin.Value, 1f, 0f, 100f, delegate(float val)
            {
                _prefAdultChancePerMin.Value = val;
                MelonPreferences.Save();
            });
            maneaterPage.CreateFloat("Chance Ramp (x per minute)", Color.white, _prefAdultRamp.Value, 0.1f, 0f, 5f, delegate(float val)
            {
                _prefAdultRamp.Value = val;
                MelonPreferences.Save();
            });
            // Steps of 30 s up to 3600 s; the label marks 0 as never forced.
            maneaterPage.CreateFloat("Max Baby Time (s, 0 = never forced)", Color.red, _prefBabyMaxSeconds.Value, 30f, 0f, 3600f, delegate(float val)
            {
                _prefBabyMaxSeconds.Value = val;
                MelonPreferences.Save();
            });
            // Rate from 0 to 0.05 in 0.002 steps, which gives 25 steps; the alone bonus below uses
            // the same range.
            maneaterPage.CreateFloat("Upset Per Second", Color.white, _prefBabyUpsetPerSec.Value, 0.002f, 0f, 0.05f, delegate(float val)
            {
                _prefBabyUpsetPerSec.Value = val;
                MelonPreferences.Save();
            });
            maneaterPage.CreateFloat("Extra Upset When Alone", Color.white, _prefBabyAloneBonus.Value, 0.002f, 0f, 0.05f, delegate(float val)
            {
                _prefBabyAloneBonus.Value = val;
                MelonPreferences.Save();
            });
            maneaterPage.CreateBool("Soothed By Nearby Players", Color.green, _prefBabySoothe.Value, delegate(bool val)
            {
                _prefBabySoothe.Value = val;
                MelonPreferences.Save();
            });
            // Soothe rate from 0 to 0.1 in 0.005 steps, which gives 20 steps.
            maneaterPage.CreateFloat("Soothe Rate", Color.white, _prefBabySootheRate.Value, 0.005f, 0f, 0.1f, delegate(float val)
            {
                _prefBabySootheRate.Value = val;
                MelonPreferences.Save();
            });
            maneaterPage.CreateFloat("Company Radius (m)", Color.white, _prefBabyCompanyRadius.Value, 1f, 2f, 20f, delegate(float val)
            {
                _prefBabyCompanyRadius.Value = val;
                MelonPreferences.Save();
            });
            maneaterPage.CreateBool("Baby Cries", Color.magenta, _prefCryEnabled.Value, delegate(bool val)
            {
                _prefCryEnabled.Value = val;
                MelonPreferences.Save();
            });
            // Sets the upset value straight to 1; whatever reads _babyUpset handles the result.
            maneaterPage.CreateFunction("Make Baby Upset Now", Color.yellow, delegate
            {
                _babyUpset = 1f;
            });
            maneaterPage.CreateFunction("Grow Up Now", Color.red, delegate
            {
                // Does nothing unless the baby phase is active, so it cannot grow a player who is
                // not in that phase.
                if (_babyPhase)
                {
                    BabyGrowsUp();
                }
            });
            Page crowdPage = _rootPage.CreatePage("Cadaver Crowd Pressure", new Color(0.7f, 0.85f, 0.3f), 0, true);
            crowdPage.CreateBool("Crowd Pressure", Color.green, _prefCrowdPressure.Value, delegate(bool val)
            {
                _prefCrowdPressure.Value = val;
                MelonPreferences.Save();
            });
            // Int threshold from 1 to 12 people.
            crowdPage.CreateInt("Crowded When More Than (people)", Color.yellow, _prefCrowdThreshold.Value, 1, 1, 12, delegate(int val)
            {
                _prefCrowdThreshold.Value = val;
                MelonPreferences.Save();
            });
            crowdPage.CreateFloat("Crowd Radius (m)", Color.white, _prefCrowdRadius.Value, 1f, 3f, 20f, delegate(float val)
            {
                _prefCrowdRadius.Value = val;
                MelonPreferences.Save();
            });
            // Fill time from 5 to 300 s in 5 s steps.
            crowdPage.CreateFloat("Crowded Fill Time (s)", Color.white, _prefCrowdFillSeconds.Value, 5f, 5f, 300f, delegate(float val)
            {
                _prefCrowdFillSeconds.Value = val;
                MelonPreferences.Save();
            });
            crowdPage.CreateBool("More People = Faster", Color.cyan, _prefCrowdScaling.Value, delegate(bool val)
            {
                _prefCrowdScaling.Value = val;
                MelonPreferences.Save();
            });
            // From 0 to 120 minutes in steps of 1; the label marks 0 as off.
            crowdPage.CreateFloat("Passive Build (min to boom, 0 = off)", Color.white, _prefPassiveBuildMinutes.Value, 1f, 0f, 120f, delegate(float val)
            {
                _prefPassiveBuildMinutes.Value = val;
                MelonPreferences.Save();
            });
            // Decay from 0 to 0.5 per minute in 0.01 steps; the label marks 0 as no decay.
            crowdPage.CreateFloat("Pressure Decay (per min, 0 = stays)", Color.white, _prefPressureDecayPerMin.Value, 0.01f, 0f, 0.5f, delegate(float val)
            {
                _prefPressureDecayPerMin.Value = val;
                MelonPreferences.Save();
            });
            crowdPage.CreateBool("Crowd Warning", Color.red, _prefCrowdWarn.Value, delegate(bool val)
            {
                _prefCrowdWarn.Value = val;
                MelonPreferences.Save();
            });
            crowdPage.CreateBool("Coughing Fits", Color.magenta, _prefCoughEnabled.Value, delegate(bool val)
            {
                _prefCoughEnabled.Value = val;
                MelonPreferences.Save();
            });
            crowdPage.CreateBool("Coughs Leave Spore Patches", new Color(0.5f, 0.9f, 0.3f), _prefCoughPatches.Value, delegate(bool val)
            {
                _prefCoughPatches.Value = val;
                MelonPreferences.Save();
            });
            // Clamped to the 0 to 1 range, so from 0.9 one press gives 1.0 rather than 1.15.
            crowdPage.CreateFunction("Add 25% Pressure", Color.yellow, delegate
            {
                _pressure = Mathf.Clamp01(_pressure + 0.25f);
            });
            crowdPage.CreateFunction("Reset Pressure", Color.gray, delegate
            {
                // The stage is reset along with the pressure and handled as a drop to stage 0:
                // the host look comes off and any swapped nickname is put back, so nothing from
                // the old stage stays visible.
                _pressure = 0f;
                _pressureStage = 0;
                OnPressureStage(0);
            });
            crowdPage.CreateFunction("BOOM Now", Color.red, delegate
            {
                // Only fills pressure to 1, and only while pressure is active; the explosion
                // itself is left to whatever reads _pressure.
                if (_pressureActive)
                {
                    _pressure = 1f;
                }
            });
            Page visibilityPage = _rootPage.CreatePage("Visible To Everyone vs Extras", new Color(0.5f, 0.8f, 1f), 0, true);
            // Nickname toggle and name style are stored separately; neither changes a name that is
            // already shown.
            visibilityPage.CreateBool("Phase Nicknames (visible to all)", Color.green, _prefPhaseNicknames.Value, delegate(bool val)
            {
                _prefPhaseNicknames.Value = val;
                MelonPreferences.Save();
            });
            visibilityPage.CreateEnum("Phase Name Style", Color.cyan, _prefPhaseNameMode.Value, delegate(Enum val)
            {
                _prefPhaseNameMode.Value = (NicknameMode)val;
                MelonPreferences.Save();
            });
            visibilityPage.CreateBool("Body Language (visible to all)", Color.green, _prefBodyLanguage.Value, delegate(bool val)
            {
                _prefBodyLanguage.Value = val;
                MelonPreferences.Save();
            });
            // Strength from 0 to 3 in 0.1 steps.
            visibilityPage.CreateFloat("Body Language Strength", Color.white, _prefBodyStrength.Value, 0.1f, 0f, 3f, delegate(float val)
            {
                _prefBodyStrength.Value = val;
                MelonPreferences.Save();
            });
            visibilityPage.CreateBool("Extra Particles (mod only)", new Color(0.5f, 0.9f, 0.3f), _prefExtraParticles.Value, delegate(bool val)
            {
                _prefExtraParticles.Value = val;
                MelonPreferences.Save();
            });
            visibilityPage.CreateBool("Extra Sounds: cry/cough/paranoia (mod only)", Color.magenta, _prefExtraSounds.Value, delegate(bool val)
            {
                _prefExtraSounds.Value = val;
                MelonPreferences.Save();
            });
            Page contagionPage = _rootPage.CreatePage("Contagion Outbreak", new Color(0.4f, 0.9f, 0.5f), 0, true);
            contagionPage.CreateBool("Infect Next Host On Grab", Color.green, _prefContagionOnGrab.Value, delegate(bool val)
            {
                _prefContagionOnGrab.Value = val;
                MelonPreferences.Save();
            });
            // Hold time from 0.5 to 5 s in 0.25 s steps; this is a separate pref from the hold
            // time on the infection page.
            contagionPage.CreateFloat("Grab Hold Time to Infect (s)", Color.yellow, _prefContagionHoldTime.Value, 0.25f, 0.5f, 5f, delegate(float val)
            {
                _prefContagionHoldTime.Value = val;
                MelonPreferences.Save();
            });
            Page audioPage = _rootPage.CreatePage("Audio & Sounds", new Color(1f, 0.35f, 0.7f), 0, true);
            audioPage.CreateBool("Bloom Screech SFX", Color.green, _prefPlayBloomSound.Value, delegate(bool val)
            {
                _prefPlayBloomSound.Value = val;
                MelonPreferences.Save();
            });
            audioPage.CreateBool("Pre-Bloom Warning Cue", Color.yellow, _prefPlayPreBloomSound.Value, delegate(bool val)
            {
                _prefPlayPreBloomSound.Value = val;
                MelonPreferences.Save();
            });
            audioPage.CreateBool("Heartbeat Audio Warnings", Color.red, _prefPlayHeartbeatSound.Value, delegate(bool val)
            {
                _prefPlayHeartbeatSound.Value = val;
                MelonPreferences.Save();
            });
            audioPage.CreateBool("Low-HP Vessel Heartbeat", Color.red, _prefLowHpHeartbeat.Value, delegate(bool val)
            {
                _prefLowHpHeartbeat.Value = val;
                MelonPreferences.Save();
            });
            audioPage.CreateBool("Hold-X Monster Roars", Color.magenta, _prefPlayRoarSound.Value, delegate(bool val)
            {
                _prefPlayRoarSound.Value = val;
                MelonPreferences.Save();
            });
            // Volume from 0.2 to 1.5 in 0.1 steps, so it can go above 1.
            audioPage.CreateFloat("Sound Volume", Color.white, _prefSoundVolume.Value, 0.1f, 0.2f, 1.5f, delegate(float val)
            {
                _prefSoundVolume.Value = val;
                MelonPreferences.Save();
            });
            // The cast stores the chosen source; nothing is reloaded here.
            audioPage.CreateEnum("Sound Pack Source", Color.cyan, _prefSoundSource.Value, delegate(Enum val)
            {
                _prefSoundSource.Value = (SpookySoundSource)val;
                MelonPreferences.Save();
            });
            audioPage.CreateFunction("Test Pre-Bloom Cue", Color.yellow, delegate
            {
                // A custom pre-bloom clip is picked at random when PickRandom returns one; on null
                // the built-in clip plays through the private audio path.
                AudioClip preBloomClip = PickRandom(_customPreBloom) ?? _builtinPreBloom;
                PlayPrivateAudio(preBloomClip, 0.95f);
            });
            audioPage.CreateFunction("Test Bloom Screech", Color.red, delegate
            {
                // Same fallback for the screech, but played as a positioned sound at the player's
                // center.
                AudioClip bloomClip = PickRandom(_customBloom) ?? _builtinBloom;
                PlayClipAtPosition(bloomClip, GetPlayerCenter(), 1f, 1f);
            });
            audioPage.CreateFunction("Test Roar", Color.magenta, TriggerRoarSound);
            audioPage.CreateFunction("Test Baby Cry", Color.yellow, delegate
            {
                DoCry();
            });
            audioPage.CreateFunction("Test Cough", Color.yellow, delegate
            {
                DoCough();
            });
            // Runs the custom sound reload on demand.
            audioPage.CreateFunction("Reload Custom .WAVs", Color.cyan, ReloadCustomSounds);
            // Changing the button resets the tap counter so taps counted on the old button do not
            // carry over.
            _rootPage.CreateEnum("Trigger Button (3x Tap)", Color.cyan, _prefInfectButton.Value, delegate(Enum val)
            {
                _prefInfectButton.Value = (ParasiteTriggerButton)val;
                _tapCount = 0;
                MelonPreferences.Save();
            });
            _rootPage.CreateEnum("Parasite Duration", new Color(1f, 0.45f, 0.45f), _prefDurationMode.Value, delegate(Enum val)
            {
                _prefDurationMode.Value = (ParasiteDurationMode)val;
                MelonPreferences.Save();
            });
            _rootPage.CreateBool("Return Normal Whenever (Hold/3x A)", Color.cyan, _prefAllowEarlyReturn.Value, delegate(bool val)
            {
                _prefAllowEarlyReturn.Value = val;
                MelonPreferences.Save();
            });
            // Delay from 0.5 to 3 s in 0.25 s steps.
            _rootPage.CreateFloat("Pre-Bloom Warning Delay (s)", Color.yellow, _prefPreBloomDelay.Value, 0.25f, 0.5f, 3f, delegate(float val)
            {
                _prefPreBloomDelay.Value = val;
                MelonPreferences.Save();
            });
            // Warning length from 3 to 20 s in 1 s steps.
            _rootPage.CreateFloat("Fade Heartbeat Warning (s)", Color.red, _prefWarningSeconds.Value, 1f, 3f, 20f, delegate(float val)
            {
                _prefWarningSeconds.Value = val;
                MelonPreferences.Save();
            });
            Page fusionPage = _rootPage.CreatePage("LabFusion Settings", Color.cyan, 0, true);
            fusionPage.CreateBool("Rename Me While Parasite", Color.red, _prefSwapFusionName.Value, delegate(bool val)
            {
                _prefSwapFusionName.Value = val;
                MelonPreferences.Save();
            });
            fusionPage.CreateEnum("Name Style", Color.cyan, _prefNameMode.Value, delegate(Enum val)
            {
                _prefNameMode.Value = (NicknameMode)val;
                MelonPreferences.Save();
            });
            // Empty callback: the element only shows where the name tag text is set.
            fusionPage.CreateFunction("Name Tag Text: set in UserData/MelonPreferences.cfg (ParasiteNameText)", Color.gray, delegate
            {
            });
            fusionPage.CreateBool("Broadcast Bloom/Roar FX To Others", Color.green, _prefNetworkFx.Value, delegate(bool val)
            {
                _prefNetworkFx.Value = val;
                MelonPreferences.Save();
            });
            fusionPage.CreateBool("Auto-Infect Next On Return", Color.cyan, _prefAutoInfectNext.Value, delegate(bool val)
            {
                _prefAutoInfectNext.Value = val;
                MelonPreferences.Save();
            });
            // Cooldown from 0 to 60 s in 2 s steps.
            fusionPage.CreateFloat("Re-Infect Cooldown (s)", Color.white, _prefReinfectCooldown.Value, 2f, 0f, 60f, delegate(float val)
            {
                _prefReinfectCooldown.Value = val;
                MelonPreferences.Save();
            });
            Page statsPage = _rootPage.CreatePage("Stats", Color.white, 0, true);
            // The element's text is the stats string built at this moment; it is kept in
            // _statsElement so its text can be changed later.
            _statsElement = statsPage.CreateFunction(BuildStatsText(), Color.white, delegate
            {
            });
            // All four stat prefs are zeroed and saved before the label is rebuilt, so the label
            // shows the cleared values.
            statsPage.CreateFunction("Reset Stats", Color.red, delegate
            {
                _statBlooms.Value = 0;
                _statInfections.Value = 0;
                _statContagions.Value = 0;
                _statSeconds.Value = 0f;
                MelonPreferences.Save();
                // Guarded so the reset does not touch a missing element.
                if (_statsElement != null)
                {
                    _statsElement.ElementName = BuildStatsText();
                }
            });
            // Sets the status button text from the current state right after the build, replacing
            // the placeholder "Status: Idle".
            UpdateStatusLabel();
        }
    }
}
