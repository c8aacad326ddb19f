/*
 * Runs the parasite life cycle for the local player. It picks and infects target players
 * ("vessels"), watches each vessel every frame, and, when one dies or has been infected long
 * enough, arms a delayed bloom. The bloom turns the local player into a timed parasite form,
 * either disguised as the vessel or in the form's own look, and EndParasiteForm later undoes it.
 * TickVessels stores the chosen vessel in _bloomVessel and _lastKnownVesselPos and calls
 * BeginPreBloomTelegraph, which sets _pendingBloom and _bloomExecuteTime; ExecuteBloom reads those
 * fields and saves the original position, avatar and nickname. TickActiveParasite then counts the
 * form down and, through EndParasiteForm, restores what was saved and turns players gathered in
 * _pendingContagion into new vessels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using MelonLoader;
using UnityEngine;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;
using Object = UnityEngine.Object;

namespace MonsterParasite
{
    public partial class MonsterParasiteMod : MelonMod
    {
        /// <summary>
        /// Picks one candidate using the configured selection rule. Only LookedAt can return false:
        /// when there is no head, or when nothing lies inside the gaze cone. The other rules call
        /// First() or index with _rng.Next(pool.Count), so the pool must not be empty.
        /// </summary>
        private bool TryChooseCandidate(List<VesselCandidate> pool, out VesselCandidate pick)
        {
            pick = default(VesselCandidate);
            Vector3 me = GetPlayerCenter();
            switch (_prefTargetSelection.Value)
            {
                case TargetSelection.Nearest:
                    // Squared distance ranks candidates in the same order as true distance and
                    // needs no square root.
                    pick = pool.OrderBy(c => (c.Pos - me).sqrMagnitude).First();
                    return true;
                case TargetSelection.Farthest:
                    pick = pool.OrderByDescending(c => (c.Pos - me).sqrMagnitude).First();
                    return true;
                case TargetSelection.LowestHealth:
                    // Ranks by remaining health fraction, so 20/100 (0.2) comes before 80/100
                    // (0.8). A candidate with MaxHealth of 0 counts as 1, which places it with
                    // full-health players.
                    pick = pool.OrderBy(c => c.MaxHealth > 0f ? c.Health / c.MaxHealth : 1f).First();
                    return true;
                case TargetSelection.LookedAt:
                {
                    if (Player.Head == null)
                    {
                        return false;
                    }
                    // Starting the best score at 0.9 means only candidates whose direction has a
                    // dot product above 0.9 with the head's forward vector can win. That is a cone
                    // of roughly 26 degrees around the gaze, and the candidate closest to its
                    // centre is chosen.
                    float best = 0.9f;
                    bool found = false;
                    foreach (VesselCandidate item in pool)
                    {
                        Vector3 toCandidate = (item.Pos - Player.Head.position).normalized;
                        float dot = Vector3.Dot(Player.Head.forward, toCandidate);
                        if (dot > best)
                        {
                            best = dot;
                            pick = item;
                            found = true;
                        }
                    }
                    return found;
                }
                case TargetSelection.Random:
                default:
                    // Random and any enum value not handled above both pick uniformly from the
                    // pool.
                    pick = pool[_rng.Next(pool.Count)];
                    return true;
            }
        }

        private void InfectEveryone()
        {
            // Infects several players at once. It drops dead and already-infected candidates, then
            // fills only the vessel slots still free, in random order.
            if (!CheckCooldownAndFusion())
            {
                return;
            }

            List<VesselCandidate> candidates = FusionBridge.GatherCandidates();
            candidates.RemoveAll((VesselCandidate c) => c.Health <= 0f || IsVessel(c.Id));
            if (candidates.Count == 0)
            {
                Notify("Monster Parasite", "Nobody new to infect.", NotificationType.Warning, 2f, false);
                return;
            }

            // The cap is at least 1 even if the preference is 0 or negative. With a cap of 3 and
            // one vessel tracked, free is 2.
            int cap = Math.Max(1, _prefMaxVessels.Value);
            int free = Math.Max(0, cap - _vessels.Count);
            if (free == 0)
            {
                Notify("Monster Parasite", "Vessel limit reached (" + cap + "). Raise Max Simultaneous Vessels.", NotificationType.Warning, 2.4f, false);
                return;
            }

            // Ordering by a fresh random key shuffles the list; Take(free) then keeps at most the
            // number of open slots.
            List<VesselCandidate> picked = candidates.OrderBy(_ => _rng.Next()).Take(free).ToList();
            foreach (VesselCandidate item in picked)
            {
                AddVessel(item.Id, item.Name, alive: true, silent: true);
            }

            // The count reported here is the number of players picked, shown as a single summary
            // notice after the silent adds.
            Notify("Outbreak!", "Infected " + picked.Count + " player(s).", NotificationType.Information, 2.5f, true);
        }

        // ------------------------------------------------------------
        // Normal-mode grab infection
        // ------------------------------------------------------------

        private void TickNormalGrabInfect()
        {
            // Turns a normal-mode grab into an infection once the grab has been held for
            // _prefGrabInfectTime seconds. Nothing happens while a bloom is pending or when grab
            // infection is off.
            if (_normalGrabs.Count == 0 || !_prefInfectByGrab.Value || _pendingBloom)
            {
                return;
            }
            if (!FusionBridge.IsConnected)
            {
                // Without a connection the grab records are thrown away rather than kept for
                // later.
                _normalGrabs.Clear();
                return;
            }

            // Finished keys are collected and removed after the loop, because a Dictionary cannot
            // change while it is being enumerated. The list is created only when needed, so a
            // frame with nothing finished allocates nothing.
            List<int> done = null;
            foreach (var kv in _normalGrabs)
            {
                // Elapsed time uses Time.time, so the stored grab time must come from the same
                // clock.
                if (Time.time - kv.Value.time < _prefGrabInfectTime.Value)
                {
                    continue;
                }

                NetworkPlayer target = kv.Value.target;
                // A record without a player ID stays in the dictionary and is checked again on the
                // next tick.
                if (target?.PlayerID == null)
                {
                    continue;
                }

                byte smallID = target.PlayerID.SmallID;
                if (!IsVessel(smallID))
                {
                    string name = FusionBridge.GetUsernameSafe(target);
                    AddVessel(smallID, name, alive: true, silent: false);
                }
                if (done == null)
                {
                    done = new List<int>();
                }
                // Grabs on players who are already vessels are also marked done, so each grab is
                // handled only once.
                done.Add(kv.Key);
            }

            if (done != null)
            {
                foreach (int key in done)
                {
                    _normalGrabs.Remove(key);
                }
            }
        }

        // ------------------------------------------------------------
        // Status Label
        // ------------------------------------------------------------

        private void UpdateStatusLabel()
        {
            // Rebuilds the single status line from current state. The order of checks sets the
            // priority: parasite countdown first, then the self-infection sub-phases, then the
            // number of vessels.
            if (_statusElement == null)
            {
                return;
            }

            if (_isParasite)
            {
                _statusElement.ElementName = "PARASITE: " + _parasiteRemainingTime.ToString("0") + "s left";
            }
            else if (_prefMode.Value == ParasiteMode.SelfInfection)
            {
                if (_babyPhase)
                {
                    // The upset value is scaled by 100 and rounded, so 0.456 shows as 46%.
                    _statusElement.ElementName = "Baby: upset " + Mathf.RoundToInt(_babyUpset * 100) + "%";
                }
                else if (_pressureActive)
                {
                    _statusElement.ElementName = "Bloom Pressure: " + Mathf.RoundToInt(_pressure * 100) + "% (" + _crowdCount + " near)";
                }
                else if (_selfIncubating)
                {
                    // The remaining time is rounded up and formatted as minutes and zero-padded
                    // seconds: 125.3 s becomes 126, shown as "2:06".
                    int secs = Mathf.Max(0, Mathf.CeilToInt(_selfIncubationRemaining));
                    _statusElement.ElementName = "Self Burst In: " + (secs / 60) + ":" + (secs % 60).ToString("00");
                }
                else
                {
                    _statusElement.ElementName = "Self Mode: Manual (3x Tap to Burst)";
                }
            }
            else if (_vessels.Count == 1)
            {
                Vessel vessel = _vessels[0];
                float dist = Vector3.Distance(GetPlayerCenter(), vessel.LastPos);
                _statusElement.ElementName = "Vessel: " + vessel.Name + " [" + dist.ToString("0.0") + "m]";
            }
            else if (_vessels.Count > 1)
            {
                Vector3 me = GetPlayerCenter();
                // The nearest vessel is found by squared distance, and its true distance is
                // computed only once, for display.
                Vessel nearest = _vessels.OrderBy(x => (x.LastPos - me).sqrMagnitude).First();
                float nearestDist = Vector3.Distance(me, nearest.LastPos);
                _statusElement.ElementName = _vessels.Count + " Vessels (nearest " + nearest.Name + " " + nearestDist.ToString("0.0") + "m)";
            }
            else
            {
                _statusElement.ElementName = "Vessel: None (3x Tap / Grab to Infect)";
            }
        }

        /// <summary>
        /// Checks every tracked vessel each frame. A vessel that has left is dropped and one past
        /// its lifespan is cured. Otherwise the method refreshes its position, avatar barcode and
        /// stage, plays low-health and aura effects, and arms a bloom when it has died or reached
        /// the force-turn time. It also records the nearest living vessel for the proximity
        /// heartbeat.
        /// </summary>
        private void TickVessels()
        {
            float unscaledTime = Time.unscaledTime;
            Vector3 me = GetPlayerCenter();
            // While the local player is dead, neither death-triggered nor forced blooms are
            // started.
            bool selfDead = Player.RigManager.health != null && Player.RigManager.health.curr_Health <= 0f;
            float nearestDist = float.MaxValue;
            // Iterating from the end keeps the remaining indices valid if removing a vessel
            // shrinks _vessels.
            for (int i = _vessels.Count - 1; i >= 0; i--)
            {
                Vessel vessel = _vessels[i];
                bool valid;
                float health;
                float maxHealth;
                Vector3 pos;
                // A failed inspection is treated as the player having left the lobby.
                if (!FusionBridge.TryInspectVessel(vessel.Id, out valid, out health, out maxHealth, out pos))
                {
                    Notify("Monster Parasite", vessel.Name + " left the lobby.", NotificationType.Warning, 2f, false);
                    RemoveVessel(vessel, notifyCured: false);
                    continue;
                }
                // Host lifespan
                if (_prefInfectionLifespan.Value > 0f && unscaledTime - vessel.InfectedAt >= _prefInfectionLifespan.Value)
                {
                    // A lifespan of 0 or less turns off expiry. With a lifespan of 120 and an
                    // infection at time 30, the vessel is cured from 150 on.
                    RemoveVessel(vessel, notifyCured: true);
                    continue;
                }
                if (!valid || maxHealth <= 0f)
                {
                    // For an invalid vessel or one with no max health, LastPos and all later steps
                    // are left alone this frame.
                    continue;
                }
                vessel.LastPos = pos;
                // Refresh avatar for mimic
                if (unscaledTime >= vessel.NextAvatarCheck)
                {
                    // The avatar lookup runs at most once per second per vessel. An empty result
                    // keeps the last known barcode, so the mimic still has an avatar to copy.
                    vessel.NextAvatarCheck = unscaledTime + 1f;
                    string barcode = FusionBridge.TryGetAvatarBarcode(vessel.Id);
                    if (!string.IsNullOrEmpty(barcode))
                    {
                        vessel.AvatarBarcode = barcode;
                    }
                }
                // Stage progression
                if (_prefStages.Value)
                {
                    float age = unscaledTime - vessel.InfectedAt;
                    // The stage is recomputed from age every frame. With thresholds of 60 and 120,
                    // an age of 90 gives stage 2. The notices fire only when the stage changes.
                    int stage = ((age >= _prefStage3Seconds.Value) ? 3 : ((age >= _prefStage2Seconds.Value) ? 2 : 1));
                    if (stage != vessel.Stage)
                    {
                        vessel.Stage = stage;
                        if (stage == 2)
                        {
                            Notify("Infection Progressing", vessel.Name + " is showing symptoms...", NotificationType.Warning, 2f, true);
                        }
                        else if (stage == 3)
                        {
                            Notify("Infection Critical", vessel.Name + " is about to turn!", NotificationType.Warning, 2f, true);
                        }
                    }
                }
                else
                {
                    // With stages off, the stage stays at 1, which the aura check below relies on.
                    vessel.Stage = 1;
                }
                // Force turn
                if (_prefForceTurnSeconds.Value > 0f && health > 0f && !_pendingBloom && !selfDead && unscaledTime - vessel.InfectedAt >= _prefForceTurnSeconds.Value)
                {
                    // The !_pendingBloom condition, which BeginPreBloomTelegraph sets to true,
                    // stops any later vessel in this loop, or a later frame, from arming a second
                    // bloom. This branch does not skip the rest of the loop body.
                    _bloomVessel = vessel;
                    _bloomVesselId = vessel.Id;
                    _bloomVesselName = vessel.Name;
                    // ExecuteBloom uses this position for the teleport target and the bloom zone.
                    _lastKnownVesselPos = pos;
                    BeginPreBloomTelegraph(isSelfBloom: false, vessel.Name, vessel.Name + " is turning! Blooming...");
                }
                float dist = Vector3.Distance(me, pos);
                // Only living vessels count toward the proximity heartbeat distance.
                if (health > 0f && dist < nearestDist)
                {
                    nearestDist = dist;
                }
                if (health > 0f)
                {
                    vessel.WasAlive = true;
                    // WasAlive is what lets the death check below fire. A vessel that has only
                    // ever been seen dead never blooms.
                    vessel.DeadTimer = 0f;
                    // Low-HP heartbeat
                    if (_prefPlayHeartbeatSound.Value && _prefLowHpHeartbeat.Value && health / maxHealth <= 0.35f && unscaledTime >= _nextLowHpBeatTime)
                    {
                        // The beat plays at or below 35% health. _nextLowHpBeatTime is shared by
                        // all vessels, so there is at most one beat every 1.4 s in total.
                        PlayPrivateAudio(PickRandom(_customHeartbeat) ?? _builtinHeartbeat, 0.45f);
                        _nextLowHpBeatTime = unscaledTime + 1.4f;
                    }
                    // Aura
                    if (_prefVesselAura.Value && !_prefStealth.Value && (!_prefStages.Value || vessel.Stage >= 2) && unscaledTime >= vessel.NextAuraTime)
                    {
                        // The interval has a floor of 0.5 s. A higher stage makes a larger, denser
                        // burst: stage 3 gives scale 0.85 and 24 particles.
                        vessel.NextAuraTime = unscaledTime + Mathf.Max(0.5f, _prefAuraInterval.Value);
                        int auraStage = (_prefStages.Value ? Mathf.Max(1, vessel.Stage) : 1);
                        SpawnSporeBurst(pos + Vector3.up * 0.9f, isBloom: false, 0.45f + 0.2f * (auraStage - 1), 8 * auraStage, new Color(0.45f, 0.85f, 0.25f, 0.55f));
                    }
                }
                else if (vessel.WasAlive && !_pendingBloom && !selfDead)
                {
                    // A health reading at or below zero must last 0.25 s of unscaled time before
                    // the bloom is armed. Recovering in the meantime resets the timer through the
                    // living branch above.
                    vessel.DeadTimer += Time.unscaledDeltaTime;
                    if (vessel.DeadTimer >= 0.25f)
                    {
                        vessel.DeadTimer = 0f;
                        _bloomVessel = vessel;
                        _bloomVesselId = vessel.Id;
                        _bloomVesselName = vessel.Name;
                        _lastKnownVesselPos = pos;
                        BeginPreBloomTelegraph(isSelfBloom: false, vessel.Name, null);
                    }
                }
            }
            // Proximity heartbeat
            if (_prefProximityHeartbeat.Value && _prefPlayHeartbeatSound.Value && !_pendingBloom)
            {
                // The range is never below 4 m, whatever the preference says.
                float range = Mathf.Max(4f, _prefProximityRange.Value);
                if (nearestDist <= range && unscaledTime >= _nextProxBeatTime)
                {
                    PlayPrivateAudio(PickRandom(_customHeartbeat) ?? _builtinHeartbeat, 0.35f);
                    // The beat interval grows with distance: 0.38 s when touching, 1.6 s at the
                    // range limit. With a range of 10 and a distance of 5, it is 0.99 s.
                    _nextProxBeatTime = unscaledTime + Mathf.Lerp(0.38f, 1.6f, Mathf.Clamp01(nearestDist / range));
                }
            }
        }

        /// <summary>
        /// Arms a bloom. It sets _pendingBloom, records whether it is a self-bloom, and schedules
        /// _bloomExecuteTime at least 0.2 s ahead. It then plays the pre-bloom cue and posts a
        /// warning. A non-null customMsg replaces the default text; otherwise the text uses
        /// vesselName, falling back to _bloomVesselName.
        /// </summary>
        private void BeginPreBloomTelegraph(bool isSelfBloom, string vesselName, string customMsg = null)
        {
            _pendingBloom = true;
            _pendingIsSelfBloom = isSelfBloom;
            _bloomExecuteTime = Time.unscaledTime + Mathf.Max(0.2f, _prefPreBloomDelay.Value);
            if (_prefPlayPreBloomSound.Value)
            {
                // Custom clips are preferred; the built-in clip is used when PickRandom returns
                // null.
                AudioClip clip = PickRandom(_customPreBloom) ?? _builtinPreBloom;
                PlayPrivateAudio(clip, 0.95f);
            }
            string title = "THE PARASITE AWAKENS!";
            string message = customMsg;
            if (customMsg == null)
            {
                if (!isSelfBloom)
                {
                    message = (vesselName ?? _bloomVesselName) + " died! Blooming...";
                }
                else
                {
                    message = "Bursting out of your body...";
                }
            }
            Notify(title, message, NotificationType.Warning, 1.5f, false);
        }

        /// <summary>
        /// Puts the local player into parasite form. It saves the floor position and normal avatar
        /// barcode for EndParasiteForm and optionally teleports next to the vessel. It then either
        /// disguises the player as the vessel or applies the form's avatar and nickname. Input,
        /// grab and style state are reset, the vessel is kept or removed, the duration is assigned,
        /// and the effects play.
        /// </summary>
        private void ExecuteBloom(bool isSelfBloom)
        {
            _savedOgPosition = GetPlayerFloorPosition();
            // If the normal avatar is not known, the saved barcode is null. Avatar swaps here are
            // skipped, and EndParasiteForm will not swap back.
            bool normalKnown = EnsureNormalKnown();
            _savedOgAvatarBarcode = (normalKnown ? GetNormalBarcode() : null);
            bool teleport = !isSelfBloom && _prefTeleportToVessel.Value;
            // Returning to the original spot only applies when a teleport actually happened.
            _shouldReturnToOgPos = teleport && _prefReturnToOgSpot.Value;
            Vector3 bloomPos;
            if (!teleport)
            {
                bloomPos = _savedOgPosition;
            }
            else
            {
                bloomPos = FindSafeFloorNear(_lastKnownVesselPos);
                Player.RigManager.Teleport(bloomPos, true);
            }
            RestoreOgNicknameIfNeeded();
            bool startDisguised = _prefDisguiseStart.Value;
            // Clearing the mimic fields means a self-bloom, or a bloom without a vessel, has
            // nothing to copy.
            _mimicAvatarBarcode = null;
            _mimicName = null;
            if (!isSelfBloom && _bloomVessel != null)
            {
                _mimicAvatarBarcode = _bloomVessel.AvatarBarcode;
                _mimicName = _bloomVessel.Name;
            }
            if (startDisguised)
            {
                if (normalKnown && _prefMimicAvatar.Value && !string.IsNullOrEmpty(_mimicAvatarBarcode))
                {
                    SwapAvatarSafe(_mimicAvatarBarcode);
                }
                if (_prefMimicName.Value && !string.IsNullOrEmpty(_mimicName) && FusionBridge.IsConnected)
                {
                    // The returned name is stored as the original nickname, and _changedNickname
                    // marks that it must be restored later.
                    _savedOgNickname = FusionBridge.SaveAndSetNicknameRaw(_mimicName);
                    _changedNickname = true;
                }
            }
            else
            {
                string formAvatar = GetFormAvatar();
                if (normalKnown && !string.IsNullOrEmpty(formAvatar))
                {
                    SwapAvatarSafe(formAvatar);
                }
                if (_prefSwapFusionName.Value && FusionBridge.IsConnected)
                {
                    _savedOgNickname = FusionBridge.SaveAndSetParasiteNickname(GetFormTag(), _prefNameMode.Value);
                    _changedNickname = true;
                }
            }
            _isDisguised = startDisguised;
            // _disguiseStartTime is the reference point for the auto-reveal timer in
            // TickDisguiseReveal.
            _disguiseStartTime = Time.unscaledTime;
            _isParasite = true;
            _sentFadeWarning = false;
            _nextFadeHeartbeatTime = 0f;
            _nextTrailTime = 0f;
            _holdATimer = 0f;
            _holdXTimer = 0f;
            _tapCount = 0;
            // Locking the A hold means a button already held when the bloom happens does not count
            // toward the hold-to-return until it is released.
            _holdARetriggerLock = true;
            // Grabs and pending contagion from before the bloom do not carry into the new form.
            _heldRbs.Clear();
            _heldPlayers.Clear();
            _normalGrabs.Clear();
            _pendingContagion.Clear();
            if (!isSelfBloom && _bloomVessel != null)
            {
                if (_prefKeepVesselAfterBloom.Value)
                {
                    // A kept vessel has WasAlive cleared so its current dead state does not arm
                    // another bloom right away. Resetting InfectedAt restarts its lifespan, stage
                    // and force-turn clocks.
                    _bloomVessel.WasAlive = false;
                    _bloomVessel.DeadTimer = 0f;
                    _bloomVessel.InfectedAt = Time.unscaledTime;
                }
                else
                {
                    RemoveVessel(_bloomVessel, notifyCured: false);
                }
            }
            _bloomVessel = null;
            AssignParasiteDuration();
            // The bloom is counted and preferences are saved at once, so the stat survives an
            // unexpected exit.
            _statBlooms.Value++;
            MelonPreferences.Save();
            // ---- Style state ----
            _babyPhase = false;
            _babyAvatarApplied = false;
            _pressureActive = false;
            _pressure = 0f;
            _pressureStage = 0;
            _currentPhaseTag = null;
            _lookWorn = false;
            StartConvulsion(0.9f, 2.2f);
            BodyLurch(1f);
            if (_prefBloomZones.Value || _prefStyle.Value == ParasiteStyle.CadaverBloom)
            {
                // For a bloom on another player without a teleport, the zone still goes near the
                // vessel's last position rather than where the player stands.
                SpawnBloomZone(isSelfBloom ? bloomPos : FindSafeFloorNear(_lastKnownVesselPos), 1f, 1f);
            }
            if (startDisguised)
            {
                // A disguised bloom shows no burst, sound or shockwave; RevealParasite plays those
                // later.
                Notify("DISGUISED", "You look like " + ((!string.IsNullOrEmpty(_mimicName)) ? _mimicName : "yourself") + ". 3x tap to reveal.", NotificationType.Information, 2.8f, false);
                UpdateStatusLabel();
            }
            else
            {
                SpawnSporeBurst(bloomPos + Vector3.up * 0.9f, isBloom: true, 1f, 36, null);
                if (_prefPlayBloomSound.Value)
                {
                    AudioClip audioClip = PickRandom(_customBloom) ?? _builtinBloom;
                    PlayClipAtPosition(audioClip, bloomPos, 1f, 1f);
                    // Remote effects receive the clip name, or an empty string when the bloom
                    // sound is off.
                    FusionBridge.BroadcastBloomFX(bloomPos, audioClip.name, true);
                }
                else
                {
                    FusionBridge.BroadcastBloomFX(bloomPos, string.Empty, true);
                }
                ApplyBloomShockwave(bloomPos);
                Notify("PARASITE FORM (" + _parasiteRemainingTime.ToString("0") + "s)", "R-Stick Click: Pounce | L-Stick Click: Slam | Grab Player: Contagion | Hold X: Roar!", NotificationType.Information, 2.8f, false);
                UpdateStatusLabel();
            }
        }

        /// <summary>
        /// Runs each frame while in parasite form. It handles the player's own death, the
        /// countdown, regeneration, the spore trail, pounce and slam, contagion, the fade warning,
        /// expiry, early return and roar. Each exit path returns or falls through, so no later step
        /// runs after the form has ended.
        /// </summary>
        private void TickActiveParasite()
        {
            // Dying ends the form here rather than through EndParasiteForm. In this branch there
            // is no return teleport, avatar swap back or contagion hand-off; only the cooldown and
            // the nickname are handled.
            if (Player.RigManager.health != null && Player.RigManager.health.curr_Health <= 0f)
            {
                _isParasite = false;
                _waitingRespawnCleanup = true;
                _isDisguised = false;
                _heldRbs.Clear();
                _heldPlayers.Clear();
                _cooldownEndTime = Time.unscaledTime + _prefReinfectCooldown.Value;
                RestoreOgNicknameIfNeeded();
                UpdateStatusLabel();
                return;
            }
            float deltaTime = Time.unscaledDeltaTime;
            // Unscaled delta keeps the countdown tied to real time even when Time.timeScale
            // changes.
            _parasiteRemainingTime -= deltaTime;
            _statSeconds.Value += deltaTime;

            // Vitality regen
            if (_prefRegenPerSec.Value > 0f)
            {
                try
                {
                    Health h = Player.RigManager.health;
                    if (h != null && h.curr_Health > 0f && h.curr_Health < h.max_Health)
                    {
                        // Regeneration is capped at max health. At 5 per second and 90 fps, about
                        // 0.056 health is added each frame. Any exception from the health access
                        // is swallowed.
                        h.curr_Health = Mathf.Min(h.max_Health, h.curr_Health + _prefRegenPerSec.Value * deltaTime);
                    }
                }
                catch { }
            }

            // Spore trail while hunting
            if (!_isDisguised && _prefSporeTrail.Value && Time.unscaledTime >= _nextTrailTime && Player.LeftController != null)
            {
                // A sqrMagnitude above 0.25 means the stick is pushed past half its travel. A
                // trail puff is then spawned at most every 0.4 s.
                if (Player.LeftController.GetThumbStickAxis().sqrMagnitude > 0.25f)
                {
                    _nextTrailTime = Time.unscaledTime + 0.4f;
                    SpawnSporeBurst(GetPlayerFloorPosition() + Vector3.up * 0.15f, isBloom: false, 0.35f, 6, null);
                }
            }
            // Pounce / slam
            if (!_isDisguised && Player.RightController != null && Player.RightController.GetThumbStickDown())
            {
                TriggerPounce();
            }
            if (!_isDisguised && Player.LeftController != null && Player.LeftController.GetThumbStickDown())
            {
                TriggerGroundSlam();
            }
            // Contagion on grabbed players
            if (_prefContagionOnGrab.Value && _heldPlayers.Count > 0)
            {
                foreach (var held in _heldPlayers.Values)
                {
                    NetworkPlayer np = held.player;
                    // Each player held for at least _prefContagionHoldTime seconds is added once,
                    // by SmallID. The stored names are used by EndParasiteForm.
                    if (np?.PlayerID != null && Time.time - held.time >= _prefContagionHoldTime.Value)
                    {
                        byte id = np.PlayerID.SmallID;
                        if (!_pendingContagion.ContainsKey(id))
                        {
                            string name = FusionBridge.GetUsernameSafe(np);
                            _pendingContagion[id] = name;
                            Notify("CONTAGION SPREAD!", "Infected " + name + " as next host!", NotificationType.Success, 2f, false);
                        }
                    }
                }
            }

            // The warning window runs from _prefWarningSeconds down to zero. The notice is sent
            // only once per form, guarded by _sentFadeWarning.
            if (_parasiteRemainingTime <= _prefWarningSeconds.Value && _parasiteRemainingTime > 0f)
            {
                if (!_sentFadeWarning)
                {
                    _sentFadeWarning = true;
                    Notify("Parasite Fading...", "Returning to your host body!", NotificationType.Warning, 2f, false);
                }

                // accelerating heartbeat during fade
                if (_prefPlayHeartbeatSound.Value && Time.unscaledTime >= _nextFadeHeartbeatTime)
                {
                    PlayPrivateAudio(PickRandom(_customHeartbeat) ?? _builtinHeartbeat, 0.85f);
                    // t goes from 0 at the start of the warning to 1 at zero, shrinking the beat
                    // gap from 0.95 s to 0.36 s. With a warning of 10 and 5 s left, the gap is
                    // 0.655 s. The 0.5 floor avoids dividing by a tiny or zero setting.
                    float t = 1f - Mathf.Clamp01(_parasiteRemainingTime / Mathf.Max(0.5f, _prefWarningSeconds.Value));
                    _nextFadeHeartbeatTime = Time.unscaledTime + Mathf.Lerp(0.95f, 0.36f, t);
                }
            }

            if (_parasiteRemainingTime <= 0f)
            {
                EndParasiteForm(_shouldReturnToOgPos);
            }
            else
            {
                // Spore scanning, reveal, early return and roar run only while time remains.
                TickSporeInfection();
                if (_isDisguised)
                {
                    TickDisguiseReveal();
                }

                if (_prefAllowEarlyReturn.Value && !_isDisguised)
                {
                    if (GetButtonDown(_prefInfectButton.Value))
                    {
                        // A tap within TripleTapWindow of the previous tap continues the count; a
                        // slower tap starts again at 1. The third tap ends the form.
                        if (Time.unscaledTime - _lastTapTime <= TripleTapWindow)
                        {
                            _tapCount++;
                        }
                        else
                        {
                            _tapCount = 1;
                        }
                        _lastTapTime = Time.unscaledTime;
                        if (_tapCount >= 3)
                        {
                            _tapCount = 0;
                            EndParasiteForm(_shouldReturnToOgPos);
                            return;
                        }
                    }
                    // Releasing A clears the lock and the timer. Holding A while unlocked for
                    // TripleTapWindow seconds ends the form.
                    if (!(Player.RightController != null && Player.RightController.GetAButton()))
                    {
                        _holdARetriggerLock = false;
                        _holdATimer = 0f;
                    }
                    else if (!_holdARetriggerLock)
                    {
                        _holdATimer += Time.unscaledDeltaTime;
                        if (_holdATimer >= TripleTapWindow)
                        {
                            _holdATimer = 0f;
                            EndParasiteForm(_shouldReturnToOgPos);
                            return;
                        }
                    }
                }
                // Holding for 0.35 s triggers a roar, with at least 1.4 s between roars. The timer
                // resets after each roar, so a continuous hold roars about every 1.4 s.
                // _lastRoarTime advances even when the roar sound is off.
                if (!_isDisguised && Player.LeftController != null && Player.LeftController.GetAButton())
                {
                    _holdXTimer += Time.unscaledDeltaTime;
                    if (_holdXTimer >= 0.35f && Time.unscaledTime - _lastRoarTime >= 1.4f)
                    {
                        _holdXTimer = 0f;
                        _lastRoarTime = Time.unscaledTime;
                        if (_prefPlayRoarSound.Value)
                        {
                            TriggerRoarSound();
                        }
                    }
                }
                else
                {
                    _holdXTimer = 0f;
                }
            }
        }

        /// <summary>
        /// Leaves parasite form. It clears form state, restores the nickname, plays and broadcasts
        /// a burst, optionally teleports back and swaps the saved avatar back in. It then chooses
        /// what happens next: contagion targets become vessels with the mode switched to
        /// OtherPlayer, self-infection restarts its incubation, or auto-infect tries one new
        /// target.
        /// </summary>
        private void EndParasiteForm(bool returnToOgSpot)
        {
            _isDisguised = false;
            _isParasite = false;
            _tapCount = 0;
            _holdATimer = 0f;
            _heldRbs.Clear();
            _heldPlayers.Clear();
            RestoreOgNicknameIfNeeded();
            Vector3 center = GetPlayerCenter();
            SpawnSporeBurst(center, isBloom: false, 1f, 36, null);
            FusionBridge.BroadcastBloomFX(center, string.Empty, false);
            if (returnToOgSpot && Player.RigManager != null)
            {
                Player.RigManager.Teleport(_savedOgPosition, true);
            }
            if (!string.IsNullOrEmpty(_savedOgAvatarBarcode))
            {
                // The saved barcode is cleared before swapping, so a repeated call does not swap
                // again.
                string barcode = _savedOgAvatarBarcode;
                _savedOgAvatarBarcode = null;
                SwapAvatarSafe(barcode);
            }
            MelonPreferences.Save();
            Notify("Monster Parasite", "Returned to normal body!", NotificationType.Information, 2f, false);

            // ----- Host multiplication -----
            if (_pendingContagion.Count > 0)
            {
                // Continue infection as a multi-host parasite.
                _prefMode.Value = ParasiteMode.OtherPlayer;
                int added = 0;
                foreach (var kv in _pendingContagion)
                {
                    // Only adds that succeed count toward the notice and the contagion stat.
                    if (AddVessel(kv.Key, kv.Value, alive: true, silent: true))
                    {
                        added++;
                        _statContagions.Value++;
                    }
                }
                _pendingContagion.Clear();
                MelonPreferences.Save();
                if (added > 0)
                {
                    Notify("Active Hosts", "Now tracking " + _vessels.Count + " infected host(s).", NotificationType.Information, 2.5f, false);
                }
            }
            else if (_prefMode.Value == ParasiteMode.SelfInfection)
            {
                StartSelfIncubationTimer();
            }
            else if (_prefAutoInfectNext.Value && FusionBridge.IsConnected)
            {
                TryInfectOne();
            }
            // The cooldown starts only after the auto-infect above, which would otherwise always be
            // refused as recharging.
            _cooldownEndTime = Time.unscaledTime + _prefReinfectCooldown.Value;
            UpdateStatusLabel();
        }

        private void TickDisguiseReveal()
        {
            // The checks run in priority order: auto-reveal timeout, reveal on grab, then triple
            // tap. With auto-reveal at 30 and the disguise started at 100, the reveal happens at
            // 130. The tap counter is shared with the early-return check, which only runs when not
            // disguised.
            float now = Time.unscaledTime;
            if (_prefAutoRevealSeconds.Value > 0f && now - _disguiseStartTime >= _prefAutoRevealSeconds.Value)
            {
                RevealParasite();
            }
            else if (_prefRevealOnGrab.Value && _heldPlayers.Count > 0)
            {
                RevealParasite();
            }
            else if (GetButtonDown(_prefInfectButton.Value))
            {
                if (now - _lastTapTime <= TripleTapWindow)
                {
                    _tapCount++;
                }
                else
                {
                    _tapCount = 1;
                }
                _lastTapTime = now;
                if (_tapCount >= 3)
                {
                    _tapCount = 0;
                    RevealParasite();
                }
            }
        }

        private void RevealParasite()
        {
            // The guard means a second call does nothing once the parasite is revealed.
            if (!_isDisguised)
            {
                return;
            }
            _isDisguised = false;
            _tapCount = 0;
            // The A hold is locked again so a button held during the reveal cannot trigger an
            // immediate early return.
            _holdARetriggerLock = true;
            string formAvatar = GetFormAvatar();
            // The avatar is swapped only if an original barcode was saved at bloom. The form
            // avatar is used when one exists; otherwise the original avatar replaces the mimic.
            if (!string.IsNullOrEmpty(_savedOgAvatarBarcode))
            {
                if (!string.IsNullOrEmpty(formAvatar))
                {
                    SwapAvatarSafe(formAvatar);
                }
                else
                {
                    SwapAvatarSafe(_savedOgAvatarBarcode);
                }
            }
            if (FusionBridge.IsConnected)
            {
                if (_prefSwapFusionName.Value)
                {
                    string ogNickname = FusionBridge.SaveAndSetParasiteNickname(GetFormTag(), _prefNameMode.Value);
                    // If the mimic name was already applied, the first saved original nickname is
                    // kept, so restoring goes back to the real name and not the mimic name.
                    if (!_changedNickname)
                    {
                        _savedOgNickname = ogNickname;
                        _changedNickname = true;
                    }
                }
                else
                {
                    RestoreOgNicknameIfNeeded();
                }
            }
            Vector3 playerFloorPosition = GetPlayerFloorPosition();
            SpawnSporeBurst(playerFloorPosition + Vector3.up * 0.9f, isBloom: true, 1f, 36, null);
            if (_prefRevealScream.Value && _prefPlayBloomSound.Value)
            {
                AudioClip audioClip = PickRandom(_customBloom) ?? _builtinBloom;
                PlayClipAtPosition(audioClip, playerFloorPosition, 1f, 0.9f);
                FusionBridge.BroadcastBloomFX(playerFloorPosition, audioClip.name, true);
            }
            else
            {
                FusionBridge.BroadcastBloomFX(playerFloorPosition, string.Empty, true);
            }
            if (_prefRevealShockwave.Value)
            {
                ApplyBloomShockwave(playerFloorPosition);
            }
            Notify("IT'S NOT THEM.", "The Parasite reveals itself!", NotificationType.Warning, 2.4f, false);
            UpdateStatusLabel();
        }

        private void TickSporeInfection()
        {
            // Every 0.4 s, adds 0.4 to the exposure of each living player within the radius (at
            // least 1 m) who is not already pending, which is about one unit per second in range.
            // Reaching _prefSporeExposure moves the player into _pendingContagion; with a
            // threshold of 1.0 this happens on the third scan.
            if (!_prefSporeInfect.Value || !FusionBridge.IsConnected)
            {
                return;
            }
            float unscaledTime = Time.unscaledTime;
            if (unscaledTime < _nextSporeScan)
            {
                return;
            }
            _nextSporeScan = unscaledTime + 0.4f;
            Vector3 me = GetPlayerCenter();
            float radius = Mathf.Max(1f, _prefSporeInfectRadius.Value);
            float radiusSq = radius * radius;
            // Players in range are collected so that the exposure of anyone who leaves is dropped
            // afterwards, which makes exposure require unbroken presence.
            HashSet<byte> inRange = new HashSet<byte>();
            foreach (VesselCandidate item in FusionBridge.GatherCandidates())
            {
                if (item.Health <= 0f || _pendingContagion.ContainsKey(item.Id) || (item.Pos - me).sqrMagnitude > radiusSq)
                {
                    continue;
                }
                inRange.Add(item.Id);
                _sporeExposure.TryGetValue(item.Id, out var exposure);
                exposure += 0.4f;
                if (exposure >= _prefSporeExposure.Value)
                {
                    _sporeExposure.Remove(item.Id);
                    _pendingContagion[item.Id] = item.Name;
                    Notify("Assimilated", item.Name + " breathed the spores...", NotificationType.Success, 2f, true);
                }
                else
                {
                    _sporeExposure[item.Id] = exposure;
                }
            }

            if (_sporeExposure.Count > 0)
            {
                // The keys are copied with ToList first, because the dictionary is modified inside
                // the loop.
                foreach (byte id in _sporeExposure.Keys.Where(id => !inRange.Contains(id)).ToList())
                {
                    _sporeExposure.Remove(id);
                }
            }
        }

        private static Material CreateSporeMaterial()
        {
            // The texture is created once and kept in a static field shared by every material.
            if (_sporeTexture == null)
            {
                _sporeTexture = CreateSporeTexture();
            }
            // Three shaders are tried in order. If none is found the method returns null, so
            // callers must handle a missing material.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader == null)
            {
                return null;
            }
            return new Material(shader)
            {
                mainTexture = _sporeTexture,
                color = Color.white
            };
        }
    }
}
