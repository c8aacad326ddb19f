/*
 * Runs the parasite mode's per-frame logic, its grab and throw handling, its vessel list and its
 * settings presets. OnUpdate returns early unless the mode is enabled and a rig exists. It then
 * refreshes the UI twice a second, waits out respawn cleanup, and either ticks the active parasite
 * or handles triple-tap input, self-incubation, the mode's ticks and any pending bloom. Grab and
 * release callbacks record what each hand holds, keyed by hand instance ID, so that a release by
 * the parasite can boost the throw. Vessels sit in a capped list that loses its oldest entry
 * first, mirrored to a menu page; a level load resets all of this session state.
 */
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using LabFusion.Entities;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MonsterParasite;

public partial class MonsterParasiteMod : MelonMod
{
    private string BuildStatsText()
    {
        // Minutes are floored, so 150 seconds as parasite shows as 2m.
        int m = Mathf.FloorToInt(_statSeconds.Value / 60f);
        return $"Blooms {_statBlooms.Value} | Infected {_statInfections.Value} | Spread {_statContagions.Value} | {m}m as parasite";
    }
    private void ApplyPreset(SettingsPreset preset)
    {
        // Every preset except Custom first resets the thing features and the style to Regular, so
        // presets start from a common base; Custom has no case below and changes nothing.
        if (preset != SettingsPreset.Custom)
        {
            ResetThingFeatures();
            _prefStyle.Value = ParasiteStyle.Regular;
        }

        switch (preset)
        {
            case SettingsPreset.Gentle:
                _prefDurationMode.Value = ParasiteDurationMode.Fixed_30s;
                _prefSpeedMultiplier.Value = 1.2f;
                _prefPounceForce.Value = 10.0f;
                _prefPounceCooldown.Value = 3.5f;
                _prefShockwaveRadius.Value = 3.5f;
                _prefShockwaveForce.Value = 8.0f;
                _prefSlamCooldown.Value = 4.0f;
                _prefThrowBoost.Value = 1.5f;
                _prefPlayerThrowBoost.Value = 1.5f;
                _prefReinfectCooldown.Value = 20f;
                _prefMaxVessels.Value = 1;
                _prefRegenPerSec.Value = 0f;
                break;
            case SettingsPreset.Classic:
                _prefDurationMode.Value = ParasiteDurationMode.Random_30_60_120;
                _prefSpeedMultiplier.Value = 1.45f;
                _prefPounceForce.Value = 14.5f;
                _prefPounceCooldown.Value = 4.0f;
                _prefShockwaveRadius.Value = 5.5f;
                _prefShockwaveForce.Value = 14.0f;
                _prefSlamCooldown.Value = 2.5f;
                _prefThrowBoost.Value = 2.2f;
                _prefPlayerThrowBoost.Value = 2.6f;
                _prefReinfectCooldown.Value = 10f;
                _prefMaxVessels.Value = 1;
                _prefRegenPerSec.Value = 0f;
                ResetThingFeatures();
                break;
            // Only the listed fields change; combat values such as pounce force keep whatever they
            // were before.
            case SettingsPreset.TheThing:
                _prefMode.Value = ParasiteMode.OtherPlayer;
                _prefDurationMode.Value = ParasiteDurationMode.Fixed_60s;
                _prefMaxVessels.Value = 3;
                _prefTargetSelection.Value = TargetSelection.Random;
                _prefReinfectCooldown.Value = 8f;
                _prefSpeedMultiplier.Value = 1.5f;
                _prefDisguiseStart.Value = true;
                _prefMimicAvatar.Value = true;
                _prefMimicName.Value = true;
                _prefRevealOnGrab.Value = true;
                _prefAutoRevealSeconds.Value = 0f;
                _prefRevealScream.Value = true;
                _prefRevealShockwave.Value = true;
                _prefStealth.Value = true;
                _prefStages.Value = true;
                _prefStage2Seconds.Value = 45f;
                _prefStage3Seconds.Value = 100f;
                _prefForceTurnSeconds.Value = 240f;
                _prefSporeInfect.Value = true;
                _prefSporeInfectRadius.Value = 2.5f;
                _prefSporeExposure.Value = 3f;
                _prefBloomZones.Value = false;
                _prefParanoia.Value = true;
                _prefParanoiaVolume.Value = 0.35f;
                _prefSymptoms.Value = true;
                _prefVesselAura.Value = true;
                break;
            case SettingsPreset.CadaverBloom:
                _prefMode.Value = ParasiteMode.SelfInfection;
                // Set after the Regular reset above, so this style wins.
                _prefStyle.Value = ParasiteStyle.CadaverBloom;
                _prefCrowdPressure.Value = true;
                _prefCrowdThreshold.Value = 3;
                _prefCrowdRadius.Value = 8f;
                _prefCrowdFillSeconds.Value = 40f;
                _prefCrowdScaling.Value = true;
                _prefPassiveBuildMinutes.Value = 15f;
                _prefPressureDecayPerMin.Value = 0f;
                _prefCrowdWarn.Value = true;
                _prefCoughEnabled.Value = true;
                _prefCoughPatches.Value = true;
                _prefDurationMode.Value = ParasiteDurationMode.Fixed_60s;
                _prefMaxVessels.Value = 6;
                _prefShockwaveRadius.Value = 6.5f;
                _prefDisguiseStart.Value = false;
                _prefStealth.Value = false;
                _prefStages.Value = true;
                _prefForceTurnSeconds.Value = 0f;
                _prefSporeInfect.Value = true;
                _prefBloomZones.Value = true;
                _prefZoneSeconds.Value = 90f;
                _prefZoneRadius.Value = 4f;
                _prefZoneInfects.Value = true;
                _prefZoneExposure.Value = 4f;
                _prefZoneDensity.Value = 18;
                _prefParanoia.Value = true;
                _prefVesselAura.Value = true;
                break;
            case SettingsPreset.Maneater:
                _prefMode.Value = ParasiteMode.SelfInfection;
                _prefStyle.Value = ParasiteStyle.Maneater;
                _prefManeaterTrigger.Value = ManeaterTrigger.Random;
                _prefAdultChancePerMin.Value = 10f;
                _prefAdultRamp.Value = 0.5f;
                _prefBabyMaxSeconds.Value = 900f;
                _prefCryEnabled.Value = true;
                _prefDurationMode.Value = ParasiteDurationMode.Fixed_60s;
                _prefSpeedMultiplier.Value = 1.6f;
                _prefPounceForce.Value = 18f;
                _prefReinfectCooldown.Value = 5f;
                break;
            // Nightmare sets no mode, so the current mode stays.
            case SettingsPreset.Nightmare:
                _prefDurationMode.Value = ParasiteDurationMode.Fixed_120s;
                _prefSpeedMultiplier.Value = 1.9f;
                _prefPounceForce.Value = 22f;
                _prefPounceCooldown.Value = 2.5f;
                _prefShockwaveRadius.Value = 8f;
                _prefShockwaveForce.Value = 24f;
                _prefSlamCooldown.Value = 1.5f;
                _prefThrowBoost.Value = 4f;
                _prefPlayerThrowBoost.Value = 4f;
                _prefReinfectCooldown.Value = 3f;
                _prefMaxVessels.Value = 4;
                _prefRegenPerSec.Value = 2f;
                _prefSporeTrail.Value = true;
                break;
        }
    }
    /// <summary>
    /// Walks every avatar crate and compares barcode IDs exactly, returning the first match's
    /// title; returns null if the warehouse is missing, nothing matches, or any exception is
    /// thrown.
    /// </summary>
    private static string FindAvatarTitleById(string barcodeId)
    {
        try
        {
            if (AssetWarehouse.Instance == null) return null;
            var crates = AssetWarehouse.Instance.GetCrates<AvatarCrate>();
            if (crates == null) return null;

            var enumerator = crates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var crate = enumerator.Current;
                if (crate != null && crate.Barcode != null && crate.Barcode.ID == barcodeId)
                    return crate.Title;
            }
        }
        catch {}
        return null;
    }
    private void RefreshVesselPage()
    {
        // A no-op until the menu page exists; otherwise it is rebuilt from scratch each call.
        if (_vesselPage == null) return;
        _vesselPage.RemoveAll();
        if (_vessels.Count == 0)
        {
            _vesselPage.CreateFunction("No active vessels", Color.gray, () => { });
            return;
        }
        // Each button captures its own vessel; curing removes it, and RemoveVessel rebuilds this
        // page so the button disappears.
        foreach (var v in _vessels.ToArray())
        {
            _vesselPage.CreateFunction(
                "Cure " + v.Name,
                Color.red,
                () =>
                {
                    RemoveVessel(v, true);
                    UpdateStatusLabel();
                });
        }
    }
    private void OnLevelLoaded(LevelInfo info)
    {
        RestoreOgNicknameIfNeeded();
        // Vessel and bloom state from the old level is dropped along with grab records, exposure
        // maps and phase flags.
        _vessels.Clear();
        _bloomVessel = null;
        _pendingContagion.Clear();
        _normalGrabs.Clear();
        RefreshVesselPage();

        ClearZones();
        _sporeExposure.Clear();
        _zoneExposure.Clear();
        _isDisguised = false;
        _nextParanoiaTime = 0f;
        _nextSymptomTime = 0f;
        _babyPhase = false;
        _babyAvatarApplied = false;
        _pressureActive = false;
        _pressure = 0f;
        _pressureStage = 0;
        _currentPhaseTag = null;
        _pendingBloom = false;
        _isParasite = false;
        _waitingRespawnCleanup = false;
        _cooldownEndTime = 0f;
        // The saved avatar barcode is discarded here, so unlike respawn cleanup no avatar swap
        // back happens after a level change.
        _savedOgAvatarBarcode = null;
        _lookWorn = false;
        _tapCount = 0;
        _heldRbs.Clear();
        _heldPlayers.Clear();

        ScanGameMonsterClips();

        // Outside enabled SelfInfection mode the incubating flag is cleared so TickSelfIncubation
        // never runs.
        if (_prefEnabled.Value && _prefMode.Value == ParasiteMode.SelfInfection)
        {
            StartSelfIncubationTimer();
        }
        else
        {
            _selfIncubating = false;
        }
        UpdateStatusLabel();
    }

    private void OnGrabObject(GameObject obj, Hand hand)
    {
        if (!_prefEnabled.Value || obj == null || hand == null) return;

        // Hand instance IDs key all grab dictionaries, so a second grab by the same hand
        // overwrites its entry.
        int handId = hand.GetInstanceID();

        // A non-parasite only records grabs; nothing else happens until it becomes the parasite.
        if (!_isParasite)
        {
            // If infect-by-grab is on and we aren't the parasite, record that our hand grabbed a remote player.
            if (_prefInfectByGrab.Value && _prefMode.Value == ParasiteMode.OtherPlayer && FusionBridge.IsConnected)
            {
                NetworkPlayer gp = FusionBridge.FindPlayerByTransform(obj.transform);
                if (gp != null && FusionBridge.IsRemote(gp))
                    _normalGrabs[handId] = (gp, Time.time);
            }
            return;
        }

        // Parasite is grabbing something: track its rigidbody so we can boost the throw on release.
        Rigidbody rb = obj.GetComponentInParent<Rigidbody>() ?? obj.GetComponent<Rigidbody>();
        if (rb != null)
            _heldRbs[handId] = rb;

        // If the parasite is grabbing a player, remember which player (for the heavier player-throw).
        if (FusionBridge.IsConnected)
        {
            // A grabbed player can end up in both dictionaries: its body's rigidbody and the
            // player itself.
            NetworkPlayer np = FusionBridge.FindPlayerByTransform(obj.transform);
            if (np != null)
                _heldPlayers[handId] = (np, Time.time);
        }
    }

    private void OnReleaseObject(Hand hand)
    {
        if (!_prefEnabled.Value || hand == null) return;
        int handId = hand.GetInstanceID();

        // Cleared even for the parasite, so a stale normal grab never outlives the release.
        _normalGrabs.Remove(handId);

        if (!_isParasite)
            return;

        // Player thrown by the parasite: heavy punt.
        if (_heldPlayers.TryGetValue(handId, out var pgrab))
        {
            _heldPlayers.Remove(handId);
            // The punt goes to the thrown player's pelvis rigidbody and is skipped if it is
            // missing or kinematic.
            if (pgrab.player?.HasRig == true && pgrab.player.RigRefs?.RigManager != null)
            {
                Transform pelvis = pgrab.player.RigRefs.RigManager.physicsRig?.m_pelvis;
                Rigidbody prb = pelvis != null ? pelvis.GetComponent<Rigidbody>() : null;
                if (prb != null && !prb.isKinematic)
                {
                    // Boost is floored at 1; with boost 2.6 the pelvis gains 20.8 along the hand's
                    // forward plus 10.4 upward as a velocity change.
                    float boost = Mathf.Max(1f, _prefPlayerThrowBoost.Value);
                    Vector3 punt = hand.transform.forward * (8f * boost) + Vector3.up * (4f * boost);
                    prb.AddForce(punt, ForceMode.VelocityChange);
                }
            }
        }

        if (_heldRbs.TryGetValue(handId, out Rigidbody rb))
        {
            _heldRbs.Remove(handId);
            // Bodies inside any rig are excluded, so a thrown player gets only the punt above, not
            // this multiplier.
            if (rb != null && !rb.isKinematic && rb.GetComponentInParent<RigManager>() == null)
            {
                float boost = Mathf.Max(1f, _prefThrowBoost.Value);
                // Only objects already moving faster than about 1.1 m/s (squared speed 1.2) are
                // multiplied, so a gently dropped item is not flung; at boost 2.2, 3 m/s becomes
                // 6.6 m/s.
                if (rb.velocity.sqrMagnitude > 1.2f)
                    rb.velocity *= boost;
            }
        }
    }

    public override void OnUpdate()
    {
        // Runs before the enabled check, so a requested menu rebuild happens even while the mode
        // is off.
        if (_menuRebuildPending)
        {
            _menuRebuildPending = false;
            PopulateMenu();
        }

        if (!_prefEnabled.Value || Player.RigManager == null || Player.PhysicsRig == null) return;

        // Unscaled time keeps the label and stats refreshing when the game's time scale is slowed.
        if (Time.unscaledTime >= _nextUiRefreshTime)
        {
            _nextUiRefreshTime = Time.unscaledTime + 0.5f;
            UpdateStatusLabel();
            if (_statsElement != null)
                _statsElement.ElementName = BuildStatsText();
        }

        TickZones();
        TickConvulsion();

        // After death this branch returns every frame until health is positive again, so no input,
        // incubation or bloom logic runs meanwhile.
        if (_waitingRespawnCleanup)
        {
            if (Player.RigManager.health != null && Player.RigManager.health.curr_Health > 0f)
            {
                _waitingRespawnCleanup = false;
                RestoreOgNicknameIfNeeded();
                if (!string.IsNullOrEmpty(_savedOgAvatarBarcode))
                {
                    // The barcode is copied and cleared before the swap so the restore happens
                    // only once.
                    string barcode = _savedOgAvatarBarcode;
                    _savedOgAvatarBarcode = null;
                    SwapAvatarSafe(barcode);
                }

                if (_prefMode.Value == ParasiteMode.SelfInfection)
                {
                    StartSelfIncubationTimer();
                }
            }
            return;
        }
        
        // While parasite, only TickActiveParasite runs after zones and convulsion; input,
        // incubation and vessel ticks pause.
        if (_isParasite)
        {
            TickActiveParasite();
            return;
        }

        if (!_pendingBloom)
        {
            bool isInfectInput = GetButtonDown(_prefInfectButton.Value);

            if (isInfectInput)
            {
                // A press within TripleTapWindow of the previous one extends the streak, and a
                // slower press restarts it at 1; the third quick press fires and resets the count.
                if (Time.unscaledTime - _lastTapTime <= TripleTapWindow)
                    _tapCount++;
                else
                    _tapCount = 1;

                _lastTapTime = Time.unscaledTime;

                if (_tapCount >= 3)
                {
                    _tapCount = 0;
                    _holdARetriggerLock = true;
                    if (_prefMode.Value == ParasiteMode.SelfInfection)
                        TriggerSelfBloom();
                    else
                        TryInfectOne();
                }
            }
        }

        // Incubation, baby and crowd-pressure ticks all stop while a bloom is pending.
        if (_prefMode.Value == ParasiteMode.SelfInfection && _selfIncubating && !_pendingBloom)
        {
            TickSelfIncubation();
        }
        if (_prefMode.Value == ParasiteMode.SelfInfection && !_pendingBloom)
        {
            TickManeaterBaby();
            TickCrowdPressure();
        }
        TickAtmosphere();

        if (_prefMode.Value == ParasiteMode.OtherPlayer)
        {
            TickNormalGrabInfect();
            if (_vessels.Count > 0)
                TickVessels();
        }

        if (_pendingBloom)
        {
            // The bloom point follows its source each frame: the local player for a self bloom,
            // otherwise the vessel's Fusion position, keeping the last known spot if the lookup
            // fails.
            if (_pendingIsSelfBloom)
            {
                _lastKnownVesselPos = GetPlayerCenter();
            }
            else if (FusionBridge.TryGetVesselPosition(_bloomVesselId, out Vector3 pos))
            {
                _lastKnownVesselPos = pos;
            }

            // Local death cancels the pending bloom and drops the bloom vessel without a cure
            // notice.
            if (Player.RigManager.health != null && Player.RigManager.health.curr_Health <= 0f)
            {
                _pendingBloom = false;
                if (_bloomVessel != null) RemoveVessel(_bloomVessel, false);
                _bloomVessel = null;
                return;
            }

            // The flag is cleared before ExecuteBloom so the bloom fires exactly once.
            if (Time.unscaledTime >= _bloomExecuteTime)
            {
                _pendingBloom = false;
                ExecuteBloom(_pendingIsSelfBloom);
            }
        }
    }

    /// <summary>
    /// Gives the undisguised parasite extra movement by accelerating its physics-rig bodies in the
    /// left stick's direction, relative to where the head faces horizontally.
    /// </summary>
    public override void OnFixedUpdate()
    {
        if (!_prefEnabled.Value || !_isParasite || _isDisguised || Player.PhysicsRig == null || Player.Head == null) return;
        if (Player.LeftController == null) return;

        Vector2 stick = Player.LeftController.GetThumbStickAxis();
        // Dead zone: deflections under about 0.22 (squared 0.05) are ignored.
        if (stick.sqrMagnitude < 0.05f) return;

        // Looking straight up or down projects to nearly zero; normalized then yields zero and no
        // force is applied.
        Vector3 forward = Vector3.ProjectOnPlane(Player.Head.forward, Vector3.up).normalized;
        Vector3 right = Vector3.ProjectOnPlane(Player.Head.right, Vector3.up).normalized;
        Vector3 dir = (forward * stick.y + right * stick.x).normalized;

        // A multiplier of 1.45 gives (0.45 × 14) = 6.3 m/s² of added acceleration; values at or
        // below 1 give none.
        float mult = Mathf.Max(0f, (_prefSpeedMultiplier.Value - 1f) * 14f);

        var pr = Player.PhysicsRig;
        Transform lh = pr.leftHand != null ? pr.leftHand.transform : null;
        Transform rh = pr.rightHand != null ? pr.rightHand.transform : null;
        foreach (Rigidbody rb in pr.selfRbs)
        {
            if (rb == null) continue;
            // Bodies under either hand are skipped so only the body is pushed.
            if (lh != null && rb.transform.IsChildOf(lh)) continue;
            if (rh != null && rb.transform.IsChildOf(rh)) continue;
            rb.AddForce(dir * mult, ForceMode.Acceleration);
        }
    }

    /// <summary>
    /// Grounded means any raycast hit within 1.5 m below the player center that is not part of a
    /// rig, the player's own included; an exception counts as airborne.
    /// </summary>
    private bool IsGroundedForPounce()
    {
        try
        {
            var hits = Physics.RaycastAll(GetPlayerCenter(), Vector3.down, 1.5f);
            foreach (var h in hits)
            {
                if (h.collider != null && h.collider.GetComponentInParent<RigManager>() == null)
                    return true;
            }
        }
        catch {}
        return false;
    }

    private void TriggerPounce()
    {
        // The cooldown is floored at 1.5 seconds regardless of the preference.
        if (Time.time - _lastPounceTime < Mathf.Max(1.5f, _prefPounceCooldown.Value)) return;
        // Touching ground refills air charges; each airborne pounce spends one. With one charge,
        // the first air pounce passes (0 < 1) and the second is refused until grounded.
        if (IsGroundedForPounce())
        {
            _airPounces = 0;
        }
        else
        {
            if (_airPounces >= Mathf.Max(0, _prefPounceAirCharges.Value))
            {
                // The refusal notice is throttled to once every 2 seconds.
                if (Time.time - _lastGroundNotice > 2f)
                {
                    _lastGroundNotice = Time.time;
                    Notify("Monster Parasite", "You need ground under you to pounce.", NotificationType.Warning, 1.4f);
                }
                return;
            }
            _airPounces++;
        }
        _lastPounceTime = Time.time;

        // Force is floored at 6, and each body's velocity is zeroed first so all rig bodies launch
        // at the same velocity, mostly forward with a slight lift.
        float force = Mathf.Max(6f, _prefPounceForce.Value);
        Vector3 dir = (Player.Head.forward * 1.15f + Vector3.up * 0.42f).normalized;
        foreach (Rigidbody rb in Player.PhysicsRig.selfRbs)
        {
            if (rb == null) continue;
            rb.WakeUp();
            rb.velocity = Vector3.zero;
            rb.AddForce(dir * force, ForceMode.VelocityChange);
        }

        // Roar on launch, with a raised pitch.
        PlayClipAtPosition(PickRandom(_customRoars) ?? _builtinBloom, GetPlayerCenter(), 1f, 1.25f);
        // The broadcast uses the same 1.25 pitch as the local roar.
        FusionBridge.BroadcastSound(ParasiteSoundKind.Pounce, string.Empty, GetPlayerCenter(), 1.25f);
    }

    private void TriggerGroundSlam()
    {
        // Slam cooldown is floored at 0.5 seconds.
        if (Time.time - _lastSlamTime < Mathf.Max(0.5f, _prefSlamCooldown.Value)) return;
        _lastSlamTime = Time.time;

        Vector3 slamPoint = GetPlayerFloorPosition();
        ApplyBloomShockwave(slamPoint);
        // Spores burst 0.4 m above the floor point, 36 of them.
        SpawnSporeBurst(slamPoint + Vector3.up * 0.4f, true, 1f, 36);

        PlayClipAtPosition(PickRandom(_customBloom) ?? _builtinBloom, slamPoint, 1f, 0.85f);
        FusionBridge.BroadcastBloomFX(slamPoint, string.Empty, true);
    }

    // ────────────────────────────────────────────────
    // Self Mode Processing
    // ────────────────────────────────────────────────
    private void StartSelfIncubationTimer()
    {
        // Resets pre-warning state; Maneater and CadaverBloom styles hand off to their own phases
        // and leave _selfIncubating as it was.
        _sentSelfPreWarning = false;
        _nextSelfWarnBeatTime = 0f;

        if (_prefStyle.Value == ParasiteStyle.Maneater) { BeginBabyPhase(); return; }
        if (_prefStyle.Value == ParasiteStyle.CadaverBloom) { BeginPressurePhase(); return; }

        _babyPhase = false;
        _pressureActive = false;

        switch (_prefSelfIncubationMode.Value)
        {
            case SelfIncubationMode.Random_3_5_10_Min:
                int[] results = { 3, 5, 10 };
                // One of 3, 5 or 10 minutes with equal chance; picking index 1 gives 300 seconds.
                _selfIncubationRemaining = results[_rng.Next(results.Length)] * 60f;
                _selfIncubating = true;
                break;
            case SelfIncubationMode.RandomRange_3_10_Min:
                // Uniform between 180 and 600 seconds.
                _selfIncubationRemaining = (3f + (float)_rng.NextDouble() * 7f) * 60f;
                _selfIncubating = true;
                break;
            case SelfIncubationMode.Fixed_3_Min:  _selfIncubationRemaining = 3f * 60f;  _selfIncubating = true; break;
            case SelfIncubationMode.Fixed_5_Min:  _selfIncubationRemaining = 5f * 60f;  _selfIncubating = true; break;
            case SelfIncubationMode.Fixed_10_Min: _selfIncubationRemaining = 10f * 60f; _selfIncubating = true; break;
            // ManualOnly and any unknown value start no countdown, leaving only the triple-tap
            // trigger.
            case SelfIncubationMode.ManualOnly:
            default:
                _selfIncubating = false;
                _selfIncubationRemaining = 0f;
                break;
        }
    }

    private void TickSelfIncubation()
    {
        // Counts down in unscaled time, so slow motion does not stretch incubation.
        _selfIncubationRemaining -= Time.unscaledDeltaTime;

        float preWarnSec = _prefSelfPreWarnSeconds.Value;
        // Heartbeats play only inside the pre-warning window, and the notice is sent once per
        // incubation.
        if (_prefPlayHeartbeatSound.Value && preWarnSec > 0f && _selfIncubationRemaining <= preWarnSec && _selfIncubationRemaining > 0f)
        {
            if (!_sentSelfPreWarning)
            {
                _sentSelfPreWarning = true;
                Notify("Something Inside Moves...", "You're about to burst into the Parasite!", NotificationType.Warning, 2.0f);
            }

            if (Time.unscaledTime >= _nextSelfWarnBeatTime)
            {
                PlayPrivateAudio(PickRandom(_customHeartbeat) ?? _builtinHeartbeat, 0.7f);
                // With a 20-second warning and 5 seconds left, urgency is 0.75 and the next beat
                // comes about 0.59 s later; the Max(1, …) guards against dividing by a tiny
                // window.
                float urgency = 1f - Mathf.Clamp01(_selfIncubationRemaining / System.Math.Max(1f, preWarnSec));
                // Beats speed up toward the end (≈1.1s between beats early, ≈0.42s near the end).
                _nextSelfWarnBeatTime = Time.unscaledTime + Mathf.Lerp(1.1f, 0.42f, urgency);
            }
        }

        // The incubating flag is cleared before TriggerSelfBloom. If that call returns early for
        // the cooldown, a new incubation starts.
        if (_selfIncubationRemaining <= 0f)
        {
            _selfIncubating = false;
            TriggerSelfBloom();
            if (!_isParasite && !_pendingBloom) StartSelfIncubationTimer();
        }
    }

    private void TriggerSelfBloom()
    {
        // Ignored while already parasite or with a bloom pending.
        if (_isParasite || _pendingBloom) return;

        if (_prefReinfectCooldown.Value > 0f && Time.unscaledTime < _cooldownEndTime)
        {
            // Remaining cooldown is rounded up, so 4.2 seconds left reads as 5s.
            float secs = Mathf.Ceil(_cooldownEndTime - Time.unscaledTime);
            Notify("Monster Parasite", $"Recharging... {secs:0}s", NotificationType.Warning, 1.5f);
            return;
        }

        // Clearing this also stops any countdown when the bloom is triggered by triple tap.
        _selfIncubating = false;
        _lastKnownVesselPos = GetPlayerCenter();
        BeginPreBloomTelegraph(true, null);
    }

    private bool IsVessel(byte id)
    {
        // Linear scan by network byte ID.
        for (int i = 0; i < _vessels.Count; i++)
            if (_vessels[i].Id == id) return true;
        return false;
    }

    private bool AddVessel(byte id, string name, bool alive, bool silent = false)
    {
        // A duplicate ID is refused with no change, so stats are never counted twice for one
        // player.
        if (IsVessel(id)) return false;

        // The cap is floored at 1 and the oldest vessels at index 0 are evicted until there is
        // room; at cap 3 with 3 vessels, the first is dropped.
        int cap = Mathf.Max(1, _prefMaxVessels.Value);
        while (_vessels.Count >= cap)
            _vessels.RemoveAt(0);

        _vessels.Add(new Vessel { Id = id, Name = name, WasAlive = alive, DeadTimer = 0f, InfectedAt = Time.unscaledTime, NextAuraTime = 0f });
        _statInfections.Value++;
        // Every new vessel bumps the infection stat and saves preferences immediately.
        MelonPreferences.Save();
        RefreshVesselPage();
        UpdateStatusLabel();
        if (!silent)
            Notify("Parasite Planted", "Infected: " + name, NotificationType.Information, 2.5f, true);
        return true;
    }

    private void RemoveVessel(Vessel v, bool notifyCured)
    {
        if (v == null) return;
        // Removal is by reference; the status label is left for callers to update.
        _vessels.Remove(v);
        RefreshVesselPage();
        if (notifyCured)
            Notify("Monster Parasite", v.Name + " was cured.", NotificationType.Information, 1.6f);
    }

    private void ClearVessels()
    {
        _vessels.Clear();
        _bloomVessel = null;
        // Pending contagion is cleared with the vessels.
        _pendingContagion.Clear();
        RefreshVesselPage();
        UpdateStatusLabel();
    }

    private void TrimVesselsToMax()
    {
        // Oldest vessels go first, and the page is rebuilt only if something was removed.
        int cap = Mathf.Max(1, _prefMaxVessels.Value);
        bool removed = false;
        while (_vessels.Count > cap)
        {
            _vessels.RemoveAt(0);
            removed = true;
        }

        if (removed)
            RefreshVesselPage();
    }

    private bool CheckCooldownAndFusion()
    {
        // Fusion must be connected first, then the reinfect cooldown must be over; either failure
        // notifies and returns false.
        if (!FusionBridge.IsConnected)
        {
            Notify("Monster Parasite", "Join a Fusion lobby (or switch Mode to SelfInfection!)", NotificationType.Warning, 2.2f);
            return false;
        }
        if (_prefReinfectCooldown.Value > 0f && Time.unscaledTime < _cooldownEndTime)
        {
            float secs = Mathf.Ceil(_cooldownEndTime - Time.unscaledTime);
            Notify("Monster Parasite", $"Parasite recharging... {secs:0}s", NotificationType.Warning, 1.5f);
            return false;
        }
        return true;
    }

    private void TryInfectOne()
    {
        if (!CheckCooldownAndFusion()) return;

        List<VesselCandidate> all = FusionBridge.GatherCandidates();
        // Dead candidates are removed before any choice.
        all.RemoveAll(c => c.Health <= 0f);

        if (all.Count == 0)
        {
            Notify("Monster Parasite", "No living other players found in lobby!", NotificationType.Warning, 2f);
            return;
        }

        // Uninfected players are preferred; if none remain, single-vessel setups may re-pick from
        // everyone, while multi-vessel setups refuse.
        List<VesselCandidate> pool = all.Where(c => !IsVessel(c.Id)).ToList();
        if (pool.Count == 0)
        {
            if (_prefMaxVessels.Value <= 1)
                pool = all;
            else
            {
                Notify("Monster Parasite", "Everyone alive is already infected!", NotificationType.Warning, 2f);
                return;
            }
        }

        // A failed choice is reported as needing to look directly at a player.
        if (!TryChooseCandidate(pool, out VesselCandidate chosen))
        {
            Notify("Monster Parasite", "Look directly at a player to infect them.", NotificationType.Warning, 2f);
            return;
        }

        // In single-vessel mode the new infection replaces the old one instead of being evicted by
        // the cap.
        if (_prefMaxVessels.Value <= 1)
            _vessels.Clear();

        AddVessel(chosen.Id, chosen.Name, chosen.Health > 0f);
    }
}
