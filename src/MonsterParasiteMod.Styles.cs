/*
 * Manages three groups of effects. The first is bloom zones: timed spheres, with optional spore
 * particles, where players who stay inside build up exposure over a Fusion session and become
 * vessels. The second is timers for atmosphere symptoms and distant paranoia sounds. The third is
 * avatar slots, one per preset, kept in MelonPreferences and shown as BoneMenu pages, along with
 * the self-infection phases (nickname tags, pelvis body forces, and the Maneater baby phase that
 * eventually starts a self bloom). The tick methods compare Time.unscaledTime with stored
 * deadlines, so they rely on being called repeatedly. They share _zones, _zoneExposure, the slot
 * preference arrays indexed by AvatarSlot, and flags such as _lookWorn and _babyPhase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace MonsterParasite
{
    public partial class MonsterParasiteMod : MelonMod
    {
        // ---- Bloom zones + atmosphere ------------------------------------------

        private void SpawnBloomZone(Vector3 pos, float radiusScale = 1f, float secondsScale = 1f)
        {
            while (_zones.Count >= 8) DestroyZone(_zones[0]);
            // Spawning a zone when eight already exist first evicts the oldest one. This loop ends
            // because DestroyZone removes the zone from _zones. The radius has a floor of 0.8. For
            // example, a preference of 3 with a scale of 0.2 gives 0.6, which is raised to 0.8.
            float r = Mathf.Max(0.8f, _prefZoneRadius.Value * radiusScale);

            GameObject go = new GameObject("MonsterParasite_BloomZone");
            // Only the visual object is lifted 0.15 above the point. The zone's Pos stays at the
            // original point, and that is what the infection distance checks use.
            go.transform.position = pos + Vector3.up * 0.15f;

            // Without extra particles the zone is still tracked and still expires and infects. Its
            // GameObject stays empty, Mat stays null and Phase keeps its default. The lifetime has
            // a 5 s floor, so a preference of 20 with a scale of 0.1 gives 5 s, not 2 s.
            if (!_prefExtraParticles.Value)
            {
                _zones.Add(new BloomZone { Pos = pos, Radius = r, EndTime = Time.unscaledTime + Mathf.Max(5f, _prefZoneSeconds.Value * secondsScale), Go = go });
                return;
            }

            Color red = new Color(0.5f, 0.18f, 0.12f, 0.7f);
            // The system loops for as long as the zone lives. Particles drift slowly, rise
            // slightly because of the negative gravity modifier, and start at random sizes and
            // rotations.
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true; main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(red);
            main.gravityModifier = -0.05f;
            // The cap keeps dense settings bounded. At 60 per second with lifetimes up to 4 s,
            // about 240 particles could be alive at once, so the cap of 220 limits it.
            main.maxParticles = 220;
            var em = ps.emission;
            em.enabled = true;
            // Emission is at least 2 particles per second, even when the density preference is 0
            // or negative.
            em.rateOverTime = Mathf.Max(2, _prefZoneDensity.Value);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The emitter sphere is 60% of the zone radius, so particles start well inside the
            // area that infects.
            shape.radius = r * 0.6f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Particles fade in to 0.7 alpha by 20% of their life and fade out to fully
            // transparent at the end, while the colour shifts from red through green to black.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(0.55f, 0.15f, 0.1f), 0f), new GradientColorKey(new Color(0.3f, 0.45f, 0.15f), 0.6f), new GradientColorKey(Color.black, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.7f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            // If no material is returned, the renderer keeps its default material and the zone
            // stores a null Mat.
            Material mat = CreateSporeMaterial();
            if (mat != null) rend.material = mat;
            ps.Play();

            // Mat is stored so DestroyZone can free the generated material along with the
            // GameObject.
            _zones.Add(new BloomZone { Pos = pos, Radius = r, EndTime = Time.unscaledTime + Mathf.Max(5f, _prefZoneSeconds.Value * secondsScale), Phase = (float)_rng.NextDouble() * 6.28f, Go = go, Mat = mat });
        }

        /// <summary>
        /// Removes the zone from _zones as a side effect, so callers that loop over _zones must go
        /// backwards or loop over a copy. A null zone is ignored.
        /// </summary>
        private void DestroyZone(BloomZone z)
        {
            if (z == null) return;
            if (z.Go != null) UnityEngine.Object.Destroy(z.Go);
            if (z.Mat != null) UnityEngine.Object.Destroy(z.Mat);
            _zones.Remove(z);
        }

        private void ClearZones()
        {
            // Loops over a copy because each DestroyZone call changes _zones.
            BloomZone[] all = _zones.ToArray();
            foreach (var z in all) DestroyZone(z);
            _zones.Clear();
        }

        private void TickZones()
        {
            if (_zones.Count == 0) return;
            float now = Time.unscaledTime;
            // Going backwards means the removals inside DestroyZone do not skip the next entry.
            for (int i = _zones.Count - 1; i >= 0; i--)
            {
                BloomZone z = _zones[i];
                // A Go that compares equal to null also covers an object Unity has already
                // destroyed some other way.
                if (now >= z.EndTime || z.Go == null) DestroyZone(z);
            }
            // Expiry always runs. Infection runs only when zones are left, the preference is on,
            // the mode is ParasiteNet and Fusion is connected.
            if (_zones.Count == 0 || !_prefZoneInfects.Value || _prefMode.Value != ParasiteMode.ParasiteNet || !FusionBridge.IsConnected) return;
            if (now < _nextZoneScan) return;
            // Scans run every 0.5 s, and each scan adds 0.5 exposure, so exposure roughly counts
            // the seconds spent inside. With a threshold of 3, six scans in a row convert the
            // player.
            _nextZoneScan = now + 0.5f;

            HashSet<byte> inZone = new HashSet<byte>();
            List<VesselCandidate> cands = FusionBridge.GatherCandidates();
            foreach (var c in cands)
            {
                // Dead players and existing vessels are never added to inZone, so any exposure
                // they had is dropped below.
                if (c.Health <= 0f || IsVessel(c.Id)) continue;
                bool inside = false;
                for (int i = 0; i < _zones.Count; i++)
                {
                    // Comparing squared distances avoids a square root. Standing in several
                    // overlapping zones still counts only once per scan.
                    if ((c.Pos - _zones[i].Pos).sqrMagnitude <= _zones[i].Radius * _zones[i].Radius) { inside = true; break; }
                }
                if (!inside) continue;
                inZone.Add(c.Id);
                // A player seen for the first time starts from 0, because TryGetValue leaves ex at
                // its default.
                _zoneExposure.TryGetValue(c.Id, out float ex);
                ex += 0.5f;
                if (ex >= _prefZoneExposure.Value)
                {
                    // The entry is removed on conversion, so a later exposure starts from zero
                    // again.
                    _zoneExposure.Remove(c.Id);
                    AddVessel(c.Id, c.Name, true, false);
                }
                else
                {
                    _zoneExposure[c.Id] = ex;
                }
            }
            if (_zoneExposure.Count > 0)
            {
                // Exposure does not build up across separate visits. Leaving every zone for a
                // single scan resets it. The keys are copied into a list before removal because
                // the dictionary cannot change while its keys are being enumerated.
                List<byte> drop = _zoneExposure.Keys.Where(k => !inZone.Contains(k)).ToList();
                foreach (byte k in drop) _zoneExposure.Remove(k);
            }
        }

        // ---- Atmosphere: symptoms + paranoia ------------------------------------

        private float RandRange(float a, float b)
        {
            // Works with the bounds in either order: (10, 4) gives a value from 4 up to just under
            // 10.
            float lo = Mathf.Min(a, b); float hi = Mathf.Max(a, b);
            return lo + (float)_rng.NextDouble() * (hi - lo);
        }

        private void TickAtmosphere()
        {
            // While a bloom is pending, both timers keep their deadlines, and they resume once it
            // clears.
            if (_pendingBloom) return;
            float now = Time.unscaledTime;
            // Symptoms only have a source in self-infection mode during incubation, the baby phase
            // or the pressure phase.
            bool symptomSource = _prefMode.Value == ParasiteMode.SelfInfection && (_selfIncubating || _babyPhase || _pressureActive);

            if (_prefSymptoms.Value && symptomSource)
            {
                // 0 means "not scheduled". The first pass only schedules, so with a minimum of 20
                // and a maximum of 40 the first symptom comes 20–40 s later. Turning the feature
                // off resets the timer to 0.
                if (_nextSymptomTime <= 0f) _nextSymptomTime = now + RandRange(_prefSymptomMin.Value, _prefSymptomMax.Value);
                else if (now >= _nextSymptomTime) { DoSymptom(); _nextSymptomTime = now + RandRange(_prefSymptomMin.Value, _prefSymptomMax.Value); }
            }
            else _nextSymptomTime = 0f;

            // Paranoia also runs when any vessel exists, not only when self-infection symptoms
            // apply.
            bool paranoiaReady = _vessels.Count > 0 || symptomSource;
            if (_prefParanoia.Value && paranoiaReady)
            {
                if (_nextParanoiaTime <= 0f) _nextParanoiaTime = now + RandRange(_prefParanoiaMin.Value, _prefParanoiaMax.Value);
                else if (now >= _nextParanoiaTime) { PlayParanoiaCue(); _nextParanoiaTime = now + RandRange(_prefParanoiaMin.Value, _prefParanoiaMax.Value); }
            }
            else _nextParanoiaTime = 0f;
        }

        private void DoSymptom()
        {
            // Three equally likely outcomes: a heartbeat, a text line, or the pre-bloom sound
            // played more quietly.
            int r = _rng.Next(3);
            // Uses a random custom clip when PickRandom returns one, and the built-in clip
            // otherwise.
            if (r == 0) PlayPrivateAudio(PickRandom(_customHeartbeat) ?? _builtinHeartbeat, 0.55f);
            else if (r == 1) Notify("...", SymptomLines[_rng.Next(SymptomLines.Length)], NotificationType.Warning, 2.2f, false);
            else PlayPrivateAudio(PickRandom(_customPreBloom) ?? _builtinPreBloom, 0.3f);
        }

        private void PlayParanoiaCue()
        {
            if (BoneLib.Player.Head == null || !_prefExtraSounds.Value) return;

            // Both flags are true unless the preference limits sounds to game clips only or custom
            // clips only.
            bool useGame = _prefSoundSource.Value != SpookySoundSource.CustomOnly;
            bool useCustom = _prefSoundSource.Value != SpookySoundSource.GameOnly;
            AudioClip clip = null;
            // When both sources are allowed and both lists have clips, a coin flip picks one. If
            // the custom list is empty, a game clip is always used.
            if (useGame && _gameMonsterClips.Count > 0 && (!useCustom || _customRoars.Count == 0 || _rng.Next(2) == 0))
                clip = _gameMonsterClips[_rng.Next(_gameMonsterClips.Count)];
            else if (useCustom && _customRoars.Count > 0)
                clip = _customRoars[_rng.Next(_customRoars.Count)];
            // Falls back to the built-in clip when neither allowed list produced one.
            if (clip == null) clip = _builtinPreBloom;

            float angle = (float)_rng.NextDouble() * Mathf.PI * 2f;
            float dist = RandRange(8f, 16f);
            // Places the sound on a flat ring 8–16 m around the head, at head height. An angle of
            // 0 and a distance of 10 put it 10 m along +x.
            Vector3 pos = BoneLib.Player.Head.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
            // Volume is clamped to 0–1. The last argument is a random value from 0.7 to just under
            // 1.
            PlayClipAtPosition(clip, pos, Mathf.Clamp01(_prefParanoiaVolume.Value), RandRange(0.7f, 1f));
        }
        // ---- Thing-only feature gating -----------------------------------------

        private void ResetThingFeatures()
        {
            // Only changes the values in memory. Nothing here calls MelonPreferences.Save.
            _prefDisguiseStart.Value = false;
            _prefAutoRevealSeconds.Value = 0f;
            _prefStealth.Value = false;
            _prefStages.Value = false;
            _prefForceTurnSeconds.Value = 0f;
            _prefSporeInfect.Value = false;
            _prefBloomZones.Value = false;
            _prefParanoia.Value = false;
            _prefSymptoms.Value = false;
        }

        // ---- Per-preset avatar slots -------------------------------------------

        private static string SlotName(AvatarSlot s)
        {
            // Gives the display names used in notifications. Any other value falls back to the
            // enum's name.
            switch (s)
            {
                case AvatarSlot.Regular: return "Parasite Form (Regular)";
                case AvatarSlot.ManeaterBaby: return "Maneater: BABY FORM";
                case AvatarSlot.ManeaterAdult: return "Maneater: MONSTER FORM";
                case AvatarSlot.CadaverBloom: return "Cadaver: BLOOM FORM";
                case AvatarSlot.CadaverHost: return "Cadaver: HOST FORM";
                case AvatarSlot.ThingForm: return "The Thing: THING FORM";
                case AvatarSlot.GentleForm: return "Gentle: FORM";
                case AvatarSlot.ClassicForm: return "Classic: FORM";
                case AvatarSlot.NightmareForm: return "Nightmare: FORM";
                case AvatarSlot.Before: return "Before Avatar (normal)";
                default: return s.ToString();
            }
        }

        private string GetSlotBarcode(AvatarSlot s)
        {
            // Slot preferences are indexed by the enum's integer value. A missing entry or a null
            // value is treated as an empty barcode.
            MelonPreferences_Entry<string> e = _slotBarcode[(int)s];
            return e != null && e.Value != null ? e.Value : string.Empty;
        }

        private string SlotLabel(AvatarSlot s)
        {
            // The stored title is shown only when a barcode is set. Otherwise the label reads
            // "None".
            string val = !string.IsNullOrEmpty(GetSlotBarcode(s)) ? _slotTitle[(int)s].Value : "None";
            return "WEAR: " + val;
        }

        private void UpdateSlotElement(AvatarSlot s)
        {
            FunctionElement e;
            // Slots without a built menu element are skipped silently.
            if (_slotElements.TryGetValue(s, out e) && e != null) e.ElementName = SlotLabel(s);
        }

        private void AssignAvatarToSlot(AvatarSlot slot, string id, string title)
        {
            _slotBarcode[(int)slot].Value = id;
            // An empty title falls back to the barcode itself. Save persists the change right
            // away.
            _slotTitle[(int)slot].Value = string.IsNullOrEmpty(title) ? id : title;
            MelonPreferences.Save();
            UpdateSlotElement(slot);
            Notify(SlotName(slot) + " set", _slotTitle[(int)slot].Value, NotificationType.Success, 2f, false);
        }

        private void ClearSlot(AvatarSlot slot)
        {
            _slotBarcode[(int)slot].Value = "";
            _slotTitle[(int)slot].Value = "None";
            MelonPreferences.Save();
            UpdateSlotElement(slot);
        }

        private void UseCurrentAvatarFor(AvatarSlot slot)
        {
            // Refuses for 3 s after the last swap, because the rig may still report the previous
            // avatar.
            if (Time.unscaledTime - _lastSwapTime < 3f)
            {
                Notify("Wait a moment", "Your avatar is still swapping. Try again in a few seconds.", NotificationType.Warning, 2.2f, false);
                return;
            }
            // The null-conditional chain turns a missing rig, crate or barcode into an empty
            // value, which is handled below.
            AvatarCrateReference avatarCrate = BoneLib.Player.RigManager?.AvatarCrate;
            string bc = avatarCrate?.Barcode?.ID;
            if (string.IsNullOrEmpty(bc))
            {
                Notify("Avatar", "Couldn't read your current avatar.", NotificationType.Warning, 2f, false);
                return;
            }
            string title = avatarCrate.Crate?.Title;
            // Title lookup order: the crate's own title, then FindAvatarTitleById, then the raw
            // barcode.
            if (string.IsNullOrEmpty(title)) title = FindAvatarTitleById(bc) ?? bc;
            AssignAvatarToSlot(slot, bc, title);
            if (slot != AvatarSlot.Before)
            {
                // Checks the first ten slot values for the same barcode. This only warns. The new
                // assignment is kept even if it duplicates another slot.
                for (int i = 0; i < 10; i++)
                {
                    if (i == (int)slot || i == (int)AvatarSlot.Before) continue;
                    if (GetSlotBarcode((AvatarSlot)i) == bc)
                    {
                        Notify("Heads up", "That avatar is also set as " + SlotName((AvatarSlot)i) + ".", NotificationType.Warning, 3f, false);
                    }
                }
            }
        }

        private void WearSlot(AvatarSlot s)
        {
            string bc = GetSlotBarcode(s);
            if (string.IsNullOrEmpty(bc))
            {
                Notify("Nothing set", SlotName(s) + " has no avatar yet. Wear one, then press SET.", NotificationType.Warning, 2.4f, false);
                return;
            }
            // The normal slot goes through ReturnToNormal, so it also clears _lookWorn.
            if (s == AvatarSlot.Before) { ReturnToNormal(); return; }
            // A form is only worn once a normal avatar is known, so there is always an avatar to
            // swap back to.
            if (!EnsureNormalKnown()) return;
            SwapAvatarSafe(bc);
            // _lookWorn tells StopSelfPhases that a form is on and should be swapped back later.
            _lookWorn = true;
            Notify("Wearing", SlotName(s) + ": " + _slotTitle[(int)s].Value, NotificationType.Information, 1.8f, false);
        }

        private void WearBefore()
        {
            if (string.IsNullOrEmpty(GetNormalBarcode()))
            {
                Notify("Normal Avatar", "None saved yet. Wear your normal avatar and press SET on NORMAL AVATAR.", NotificationType.Warning, 2.8f, false);
                return;
            }
            ReturnToNormal();
            Notify("Back To Normal", "Switching to your normal avatar.", NotificationType.Information, 1.8f, false);
        }

        private void AddSlotPage(Page parent, AvatarSlot slot, Color color, string pageName)
        {
            Page p = parent.CreatePage(pageName, color);
            // The element is stored so UpdateSlotElement can relabel it after SET or CLEAR. The
            // lambdas capture this call's slot and pageName.
            _slotElements[slot] = p.CreateFunction(SlotLabel(slot), color, () => WearSlot(slot));
            p.CreateFunction("SET " + pageName + " = my current avatar", Color.green, () => UseCurrentAvatarFor(slot));
            p.CreateFunction("CLEAR " + pageName, Color.gray, () => { ClearSlot(slot); Notify("Cleared", pageName, NotificationType.Information, 1.5f, false); });
            // The normal avatar page has no switch-back button.
            if (slot != AvatarSlot.Before)
                p.CreateFunction("Switch back to normal avatar", Color.white, WearBefore);
        }

        private void BuildAvatarSlotsPage()
        {
            // Cleared before rebuilding so no element from a previous build is relabeled.
            _slotElements.Clear();
            Page avatarsPage = _rootPage.CreatePage("Avatars (Per Preset)", new Color(0.9f, 0.8f, 0.3f));
            string route;
            // The route text reflects the style at build time. It only changes when the page is
            // built again.
            switch (_prefStyle.Value)
            {
                case ParasiteStyle.Maneater: route = "Maneater: BABY FORM, then MONSTER FORM"; break;
                case ParasiteStyle.CadaverBloom: route = "Cadaver: HOST FORM, then BLOOM FORM"; break;
                default: route = "Preset form (or PARASITE FORM)"; break;
            }
            // The action does nothing. This entry only shows the route text.
            avatarsPage.CreateFunction("Now using: " + route, Color.white, () => { });
            // Slider arguments: the current value, a step of 5, and a range of 0 to 120 s. Each
            // change is saved immediately.
            avatarsPage.CreateFloat("Self Phase Start Delay (s)", Color.yellow, _prefPhaseStartDelay.Value, 5f, 0f, 120f,
                (float val) => { _prefPhaseStartDelay.Value = val; MelonPreferences.Save(); });
            AddSlotPage(avatarsPage, AvatarSlot.Before, Color.white, "NORMAL AVATAR");

            Page maneaterPage = avatarsPage.CreatePage("MANEATER", new Color(0.9f, 0.6f, 0.3f));
            AddSlotPage(maneaterPage, AvatarSlot.ManeaterBaby, new Color(0.9f, 0.7f, 0.4f), "BABY FORM");
            AddSlotPage(maneaterPage, AvatarSlot.ManeaterAdult, new Color(0.9f, 0.5f, 0.3f), "MONSTER FORM");

            Page cadaverPage = avatarsPage.CreatePage("CADAVER BLOOM", new Color(0.6f, 0.85f, 0.3f));
            AddSlotPage(cadaverPage, AvatarSlot.CadaverHost, new Color(0.75f, 0.8f, 0.4f), "HOST FORM");
            AddSlotPage(cadaverPage, AvatarSlot.CadaverBloom, new Color(0.6f, 0.85f, 0.3f), "BLOOM FORM");

            Page otherPage = avatarsPage.CreatePage("OTHER PRESETS", new Color(1f, 0.55f, 0.55f));
            AddSlotPage(otherPage, AvatarSlot.Regular, new Color(1f, 0.55f, 0.55f), "PARASITE FORM");
            AddSlotPage(otherPage, AvatarSlot.ThingForm, new Color(0.6f, 0.9f, 0.9f), "THING FORM");
            AddSlotPage(otherPage, AvatarSlot.GentleForm, Color.white, "GENTLE FORM");
            AddSlotPage(otherPage, AvatarSlot.ClassicForm, Color.white, "CLASSIC FORM");
            AddSlotPage(otherPage, AvatarSlot.NightmareForm, Color.red, "NIGHTMARE FORM");
        }
        private string GetNormalBarcode() { return GetSlotBarcode(AvatarSlot.Before); }

        private bool IsFormAvatar(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // A barcode counts as a form if it sits in any slot other than the normal one, or if
            // it matches the mimic barcode.
            for (int i = 0; i < 10; i++)
                if (i != (int)AvatarSlot.Before && GetSlotBarcode((AvatarSlot)i) == id) return true;
            return id == _mimicAvatarBarcode;
        }

        /// <summary>
        /// If no normal avatar is saved yet, tries to capture the one currently worn. It returns
        /// false during the 3 s swap cooldown, or when the current avatar is unreadable or is
        /// itself a form.
        /// </summary>
        private bool EnsureNormalKnown()
        {
            if (!string.IsNullOrEmpty(GetNormalBarcode())) return true;
            if (Time.unscaledTime - _lastSwapTime < 3f) return false;
            string cur = GetCurrentAvatarBarcode();
            if (string.IsNullOrEmpty(cur) || IsFormAvatar(cur))
            {
                // The reminder is throttled to once every 20 s, because this check can run again
                // and again from the phase ticks.
                if (Time.unscaledTime - _lastNormalNotice > 20f)
                {
                    _lastNormalNotice = Time.unscaledTime;
                    Notify("Set your NORMAL AVATAR", "Avatars > NORMAL AVATAR > SET (while wearing your normal avatar). Avatar swaps are skipped until then.", NotificationType.Warning, 4f, false);
                }
                return false;
            }

            string title = FindAvatarTitleById(cur) ?? cur;
            // Writes the slot directly instead of calling AssignAvatarToSlot, so only the "NORMAL
            // AVATAR saved" notification appears.
            _slotBarcode[(int)AvatarSlot.Before].Value = cur;
            _slotTitle[(int)AvatarSlot.Before].Value = title;
            MelonPreferences.Save();
            UpdateSlotElement(AvatarSlot.Before);
            Notify("NORMAL AVATAR saved", title, NotificationType.Success, 2.5f, false);
            return true;
        }

        /// <summary>
        /// The same flow as WearSlot but silent, for use by automatic phases. An empty slot does
        /// nothing.
        /// </summary>
        private void WearLook(AvatarSlot slot)
        {
            string bc = GetSlotBarcode(slot);
            if (string.IsNullOrEmpty(bc)) return;
            if (!EnsureNormalKnown()) return;
            SwapAvatarSafe(bc);
            _lookWorn = true;
        }

        private void ReturnToNormal()
        {
            // The flag is cleared even when no normal barcode exists and no swap happens.
            _lookWorn = false;
            string nb = GetNormalBarcode();
            if (!string.IsNullOrEmpty(nb)) SwapAvatarSafe(nb);
        }

        /// <summary>
        /// The style comes before the preset. Maneater always returns the MONSTER FORM slot,
        /// whatever the preset is. The result can be an empty string.
        /// </summary>
        private string GetFormAvatar()
        {
            if (_prefStyle.Value == ParasiteStyle.Maneater) return GetSlotBarcode(AvatarSlot.ManeaterAdult);
            if (_prefStyle.Value == ParasiteStyle.CadaverBloom) return GetSlotBarcode(AvatarSlot.CadaverBloom);
            switch (_prefPreset.Value)
            {
                case SettingsPreset.TheThing: return GetSlotBarcode(AvatarSlot.ThingForm);
                case SettingsPreset.Gentle: return GetSlotBarcode(AvatarSlot.GentleForm);
                case SettingsPreset.Classic: return GetSlotBarcode(AvatarSlot.ClassicForm);
                case SettingsPreset.Nightmare: return GetSlotBarcode(AvatarSlot.NightmareForm);
                default: return GetSlotBarcode(AvatarSlot.Regular);
            }
        }

        private string GetFormTag()
        {
            string t;
            switch (_prefStyle.Value)
            {
                case ParasiteStyle.Maneater: t = _prefAdultTag.Value; break;
                case ParasiteStyle.CadaverBloom: t = _prefCadaverTag.Value; break;
                default: t = _prefParasiteName.Value; break;
            }
            // A blank or whitespace tag falls back to "PARASITE".
            return string.IsNullOrWhiteSpace(t) ? "PARASITE" : t;
        }

        /// <summary>
        /// With og "Player" and tag "HOST": Prefix gives "[HOST] Player", Suffix gives "Player
        /// [HOST]", and any other mode gives just "HOST".
        /// </summary>
        internal static string BuildNick(string og, string tag, NicknameMode mode)
        {
            switch (mode)
            {
                case NicknameMode.Prefix: return "[" + tag + "] " + og;
                case NicknameMode.Suffix: return og + " [" + tag + "]";
                default: return tag;
            }
        }

        private void ApplyPhaseNickname(string tag)
        {
            if (!_prefPhaseNicknames.Value || !FusionBridge.IsConnected || string.IsNullOrWhiteSpace(tag)) return;
            // After the first change, tags are built on the saved original instead of the current
            // nickname, so phase tags replace each other rather than stacking up.
            string og = _changedNickname ? _savedOgNickname : FusionBridge.GetNickname();
            if (og == null) return;
            FusionBridge.SaveAndSetNicknameRaw(BuildNick(og, tag, _prefPhaseNameMode.Value));
            // The original is saved only on the first change, so later calls cannot overwrite it
            // with a tagged name.
            if (!_changedNickname) { _savedOgNickname = og; _changedNickname = true; }
        }

        private int CountNearbyPlayers(float radius)
        {
            if (!FusionBridge.IsConnected) return 0;
            Vector3 c = GetPlayerCenter();
            // Compares squared distances, so no square root is needed per candidate.
            float r2 = radius * radius;
            int n = 0;
            var cands = FusionBridge.GatherCandidates();
            foreach (var cand in cands)
            {
                if (cand.Health <= 0f) continue;
                if ((cand.Pos - c).sqrMagnitude <= r2) n++;
            }
            return n;
        }

        private void StopSelfPhases(bool restoreLook)
        {
            // Read before anything changes, because ReturnToNormal clears _lookWorn.
            bool wasLookWorn = _lookWorn;
            _babyPhase = false;
            _babyAvatarApplied = false;
            _pressureActive = false;
            _currentPhaseTag = null;
            // A player who has already bloomed keeps their form and tagged nickname. Only a player
            // who is not yet a parasite is restored.
            if (restoreLook && !_isParasite)
            {
                RestoreOgNicknameIfNeeded();
                if (wasLookWorn) ReturnToNormal();
            }
        }

        private void ReapplySelfModeState()
        {
            // Phases cannot apply a look until this hold time has passed. A negative delay is
            // treated as 0.
            _phaseHoldUntil = Time.unscaledTime + Mathf.Max(0f, _prefPhaseStartDelay.Value);
            _menuRebuildPending = true;
            // Running phases are torn down and their look restored before the mode decides what
            // restarts.
            StopSelfPhases(true);
            _tapCount = 0;
            if (_prefMode.Value == ParasiteMode.SelfInfection)
            {
                ClearVessels();
                // Incubation restarts only for someone who is neither already a parasite nor
                // waiting on a bloom.
                if (!_isParasite && !_pendingBloom) StartSelfIncubationTimer();
            }
            else _selfIncubating = false;
            UpdateStatusLabel();
        }

        private void StartSelfBloomNow(string message)
        {
            // The guard stops a second telegraph from starting while a bloom is already under way
            // or finished.
            if (_isParasite || _pendingBloom) return;
            _selfIncubating = false;
            _babyPhase = false;
            _pressureActive = false;
            // The player's current centre is stored as the last known vessel position before the
            // telegraph begins.
            _lastKnownVesselPos = GetPlayerCenter();
            BeginPreBloomTelegraph(true, null, message);
        }

        private Rigidbody GetPelvisRb()
        {
            try
            {
                if (BoneLib.Player.PhysicsRig == null || BoneLib.Player.PhysicsRig.m_pelvis == null) return null;
                Rigidbody rb = BoneLib.Player.PhysicsRig.m_pelvis.GetComponent<Rigidbody>();
                // Only a dynamic rigidbody is returned, since forces have no effect on a kinematic
                // one. Any exception while reading the rig also yields null.
                return rb != null && !rb.isKinematic ? rb : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// x and z are random in [-1, 1), and y is in [0, up), so the direction never points
        /// downward.
        /// </summary>
        private Vector3 RandDir(float up) { return new Vector3((float)(_rng.NextDouble() * 2 - 1), (float)(_rng.NextDouble() * up), (float)(_rng.NextDouble() * 2 - 1)); }

        private void BodyShake(float strength)
        {
            if (!_prefBodyLanguage.Value) return;
            Rigidbody rb = GetPelvisRb();
            if (rb == null) return;
            // The strength preference is clamped to 0–3. A strength of 1 with a preference of 5
            // gives a force of 3.
            float f = strength * Mathf.Clamp(_prefBodyStrength.Value, 0f, 3f);
            // VelocityChange ignores mass, so the kick is the same whatever the pelvis body
            // weighs.
            rb.AddForce(RandDir(0.6f) * f, ForceMode.VelocityChange);
            rb.AddTorque(RandDir(1f) * (f * 2f), ForceMode.VelocityChange);
        }

        private void BodyLurch(float strength)
        {
            if (!_prefBodyLanguage.Value) return;
            Rigidbody rb = GetPelvisRb();
            if (rb == null) return;
            float f = strength * Mathf.Clamp(_prefBodyStrength.Value, 0f, 3f);
            // A lurch is mostly upward: 2.2×f upward plus a smaller random push, with a stronger
            // spin than a shake.
            rb.AddForce(Vector3.up * (2.2f * f) + RandDir(0.5f) * (1.2f * f), ForceMode.VelocityChange);
            rb.AddTorque(RandDir(1f) * (3f * f), ForceMode.VelocityChange);
        }

        private void StartConvulsion(float seconds, float strength)
        {
            if (!_prefBodyLanguage.Value) return;
            // A new call replaces any convulsion already running, both its end time and its
            // strength.
            _convulseUntil = Time.unscaledTime + seconds;
            _convulseStrength = strength;
        }

        private void TickConvulsion()
        {
            // 0 means no convulsion is running.
            if (_convulseUntil <= 0f) return;
            float now = Time.unscaledTime;
            if (now >= _convulseUntil) { _convulseUntil = 0f; return; }
            if (now < _nextConvulseTick) return;
            // About 16 shakes per second, each at 35% of the strength. A 2 s convulsion gives
            // roughly 33 shakes.
            _nextConvulseTick = now + 0.06f;
            BodyShake(_convulseStrength * 0.35f);
        }

        private void BeginBabyPhase()
        {
            _selfIncubating = false;
            _pressureActive = false;
            _babyPhase = true;
            _babyAvatarApplied = false;
            _babyUpset = 0f;
            _babyStartTime = Time.unscaledTime;
            // The baby avatar goes on no sooner than 3.2 s from now, and not before the phase hold
            // ends.
            _babyApplyAt = Mathf.Max(Time.unscaledTime + 3.2f, _phaseHoldUntil);
            // The countdown is rounded up, so 4.2 s remaining is shown as 5 s.
            if (_phaseHoldUntil > Time.unscaledTime) Notify("Maneater", $"Baby form starts in {Mathf.CeilToInt(_phaseHoldUntil - Time.unscaledTime)}s. Change the style again to cancel.", NotificationType.Information, 2.5f, false);
            // Resetting the cry timer lets the first cry happen as soon as upset passes 0.25.
            _nextCryTime = 0f; _currentPhaseTag = null;
        }

        private void ApplyBabyLook() { WearLook(AvatarSlot.ManeaterBaby); _babyAvatarApplied = true; UpdateBabyTag(); }

        private void UpdateBabyTag()
        {
            if (!_babyAvatarApplied) return;
            // The tag switches to the upset tag at 0.6. The nickname is only reapplied when the
            // tag actually changes.
            string tag = _babyUpset >= 0.6f ? _prefBabyUpsetTag.Value : _prefBabyTag.Value;
            if (tag == _currentPhaseTag) return;
            _currentPhaseTag = tag;
            ApplyPhaseNickname(tag);
        }

        private void TickManeaterBaby()
        {
            if (!_babyPhase || _isParasite) return;
            // Everything in the phase pauses while the player's health is at or below zero.
            if (BoneLib.Player.RigManager.health != null && BoneLib.Player.RigManager.health.curr_Health <= 0f) return;
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            if (!_babyAvatarApplied && now >= _babyApplyAt) ApplyBabyLook();

            if (now >= _nextProxScan)
            {
                _nextProxScan = now + 0.5f;
                // The player count is refreshed every 0.5 s and cached between scans.
                _nearbyCount = CountNearbyPlayers(_prefBabyCompanyRadius.Value);
            }
            bool alone = _nearbyCount == 0;

            float rate = _prefBabyUpsetPerSec.Value;
            if (alone) rate += _prefBabyAloneBonus.Value;
            else if (_prefBabySoothe.Value) rate -= _prefBabySootheRate.Value;
            // With a base of 0.02 per second and an alone bonus of 0.03, upset rises 0.05 per
            // second and goes from 0 to 1 in 20 s. Soothing can push it down, but it never goes
            // below 0.
            _babyUpset = Mathf.Clamp01(_babyUpset + rate * dt);
            UpdateBabyTag();

            if (_prefCryEnabled.Value && _babyUpset > 0.25f && now >= _nextCryTime)
            {
                DoCry();
                // The gap between cries shrinks from 9 s when calm toward 2.2 s at full upset,
                // with ±20% jitter. At an upset of 0.5 the gap is 5.6 s, so the next cry comes in
                // 4.48–6.72 s.
                float gap = Mathf.Lerp(9f, 2.2f, _babyUpset);
                _nextCryTime = now + gap * (0.8f + 0.4f * (float)_rng.NextDouble());
            }

            float since = now - _babyStartTime;
            bool canGrow;
            switch (_prefManeaterTrigger.Value)
            {
                case ManeaterTrigger.WhenUpset: canGrow = _babyUpset >= 0.75f; break;
                case ManeaterTrigger.WhenAlone: canGrow = alone; break;
                default: canGrow = true; break;
            }
            // Turns a percent-per-minute chance into a per-second fraction. It ramps up linearly
            // with the minutes spent as a baby and is multiplied by up to 4 at full upset. A
            // setting of 30 with no ramp and no upset gives 0.005 per second.
            float chancePerSec = (_prefAdultChancePerMin.Value / 60f) * 0.01f * (1f + _prefAdultRamp.Value * (since / 60f)) * (1f + 3f * _babyUpset);
            // Multiplying by dt keeps the chance independent of frame rate. The return stops the
            // age cap below from triggering a second time in the same tick.
            if (canGrow && _rng.NextDouble() < chancePerSec * dt) { BabyGrowsUp(); return; }
            // The age cap triggers growth whatever the trigger mode, once the maximum is set above
            // 0.
            if (_prefBabyMaxSeconds.Value > 0f && since >= _prefBabyMaxSeconds.Value) BabyGrowsUp();
        }

        private void BabyGrowsUp()
        {
            // Ends the baby phase by going through the shared self-bloom path, which also clears
            // the baby and pressure flags.
            StartSelfBloomNow("The baby isn't a baby anymore...");
        }
    }
}
