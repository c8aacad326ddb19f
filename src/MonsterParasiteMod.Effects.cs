/*
 * Drives the parasite's local symptoms and effects. These are the cry and cough, a crowd-pressure
 * meter that fills while more players than a threshold stand nearby and forces a self bloom when
 * it is full, a prop shockwave, roars and spore particle bursts. Every sound plays on a temporary
 * GameObject with an AudioSource that is destroyed after the clip length. Sounds other players
 * should hear are also sent through FusionBridge by clip name. The public PlayNetworked methods
 * resolve that name against the receiving client's own clip pools, with fallbacks. Pressure only
 * ticks after BeginPressurePhase sets _pressureActive, and each stage change drives notifications,
 * nickname tags and the worn look through OnPressureStage.
 */
using Il2CppSLZ.Marrow;
using BoneLib;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Warehouse;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MonsterParasite
{
    public partial class MonsterParasiteMod
    {
        /// <summary>
        /// Sound is gated by the extra-sounds preference, but the convulsion always runs, and both
        /// of its arguments grow with _babyUpset; for example, 0.5 gives 0.8 and 1.0.
        /// </summary>
        private void DoCry()
        {
            Vector3 center = GetPlayerCenter();
            if (_prefExtraSounds.Value)
            {
                // Any loaded custom cry clip is preferred; the built-in clip is used only when the
                // custom pool is empty.
                AudioClip clip = PickRandom(_customCry) ?? _builtinCry;
                float pitch = 0.95f + (float)_rng.NextDouble() * 0.2f;
                PlayClipAtPosition(clip, center, 1f, pitch);
                // Only the clip name and pitch travel, so receivers play the same sample only if
                // they have a clip of that name loaded.
                FusionBridge.BroadcastSound(ParasiteSoundKind.Cry, clip.name, center, pitch);
            }
            StartConvulsion(0.5f + _babyUpset * 0.6f, 0.5f + _babyUpset);
        }

        // ============================================================
        // CROWD PRESSURE - making the parasite grow faster
        // The deeper you get into the second half of the timer, the worse the game punishes you:
        // staying close to people inflates "pressure" toward a bloom. Fear of growing = fear of
        // being social -> paranoia.
        // ============================================================
        private void BeginPressurePhase()
        {
            // Clearing the incubation and baby flags leaves pressure as the only active phase, and
            // zeroing _nextCoughTime lets the first cough fire as soon as stage 1 is reached.
            _selfIncubating = false;
            _babyPhase = false;
            _pressureActive = true;
            _nextCoughTime = 0f;
            _wasCrowded = false;
            _currentPhaseTag = null;
        }

        /// <summary>
        /// Uses unscaled time, so time-scale changes do not alter how fast pressure builds or
        /// decays.
        /// </summary>
        private void TickCrowdPressure()
        {
            if (!_pressureActive) return;
            if (_isParasite) return;     // monsters don't feel their own growth
            var rm = Player.RigManager;
            // A dead player's pressure is frozen; if health is null the death check is skipped and
            // ticking continues.
            if (rm.health != null && rm.health.curr_Health <= 0f) return;
            float now = Time.unscaledTime, dt = Time.unscaledDeltaTime;

            // crowd density scan (≤2/sec)
            if (now >= _nextCrowdScan)
            {
                // Counting nearby players is limited to twice a second, and the cached _crowdCount
                // is used on the frames in between.
                _nextCrowdScan = now + 0.5f;
                _crowdCount = _prefCrowdPressure.Value ? CountNearbyPlayers(_prefCrowdRadius.Value) : 0;
            }
            // Crowding needs strictly more players than the threshold, so a threshold of 2 needs 3
            // nearby.
            bool crowded = _prefCrowdPressure.Value && _crowdCount > _prefCrowdThreshold.Value;
            float rate = 0f;
            if (crowded)
            {
                // Fill time is floored at 5 seconds, so a tiny preference cannot make pressure
                // fill almost instantly.
                float fillTime = Mathf.Max(5f, _prefCrowdFillSeconds.Value);
                // With scaling on, each player beyond threshold+1 adds 35%; threshold 2 with 5
                // nearby gives 1.7, and with a 30 second fill time the rate is about 0.057 per
                // second, filling from zero in about 17.6 seconds.
                float scale = _prefCrowdScaling.Value ? (1f + 0.35f * (_crowdCount - _prefCrowdThreshold.Value - 1)) : 1f;
                rate += scale / fillTime;
            }
            else if (_prefPressureDecayPerMin.Value > 0f) rate -= _prefPressureDecayPerMin.Value / 60f;
            // Passive build is added whether crowded or not; 10 minutes adds 1/600 per second, so
            // a lone player with no decay fills in 10 minutes.
            if (_prefPassiveBuildMinutes.Value > 0f) rate += 1f / (_prefPassiveBuildMinutes.Value * 60f);

            // Rate is per second, so it is scaled by the frame time and the result is kept within
            // 0 to 1.
            _pressure = Mathf.Clamp01(_pressure + rate * dt);

            // fresh-crowd alert + audible heartbeat cue
            if (crowded && !_wasCrowded && _prefCrowdWarn.Value && now - _lastCrowdWarn > 6f)
            {
                _lastCrowdWarn = now;
                Notify("TOO CROWDED", $"{_crowdCount} people nearby... the bloom is stirring. Back away!", NotificationType.Warning, 2.5f);
                PlayPrivateAudio(PickRandom(_customHeartbeat) ?? _builtinHeartbeat, 0.8f);
            }
            // Stored so the next tick can detect the not-crowded to crowded edge.
            _wasCrowded = crowded;

            // Thresholds 0.25, 0.55 and 0.85 map pressure to stages 0 through 3; for example, 0.6
            // is stage 2.
            int stage = _pressure >= 0.85f ? 3 : _pressure >= 0.55f ? 2 : _pressure >= 0.25f ? 1 : 0;
            // OnPressureStage runs only on a transition, in either direction, so notifications do
            // not repeat every frame.
            if (stage != _pressureStage) { _pressureStage = stage; OnPressureStage(stage); }

            // symptoms: cough + audible heartbeat
            if (_prefCoughEnabled.Value && stage >= 1 && now >= _nextCoughTime)
            {
                DoCough();
                // The base interval goes from 18 seconds at pressure 0.25 down to 3 seconds at
                // 1.0; pressure 0.625 gives t = 0.5 and a base of 10.5 seconds.
                float baseSec = Mathf.Lerp(18f, 3f, Mathf.Clamp01((_pressure - 0.25f) / 0.75f));
                // A jitter of 0.7 to 1.3 times the base spreads coughs out, so 10.5 becomes 7.35
                // to 13.65 seconds.
                _nextCoughTime = now + baseSec * (0.7f + 0.6f * (float)_rng.NextDouble());
            }
            if (stage >= 2 && _prefPlayHeartbeatSound.Value && now >= _nextPressureBeat)
            {
                // The heartbeat is private, and its volume rises from 0.3 toward 0.7 as pressure
                // grows.
                PlayPrivateAudio(PickRandom(_customHeartbeat) ?? _builtinHeartbeat, 0.3f + 0.4f * _pressure);
                // The beat interval shrinks from 1.2 seconds toward 0.4; at pressure 0.55 it is
                // 0.76 seconds.
                _nextPressureBeat = now + Mathf.Lerp(1.2f, 0.4f, _pressure);
            }

            // full bloom forced by pressure alone
            if (_pressure >= 1f)
                StartSelfBloomNow("The bloom can't be held back!");
        }

        /// <summary>
        /// Any stage below 3 removes a worn look first, so dropping out of stage 3 reverses the
        /// CadaverHost avatar before the new stage's effects apply.
        /// </summary>
        private void OnPressureStage(int st)
        {
            // dropping a stage (people left) reverses the visuals/nickname
            if (st < 3 && _lookWorn) ReturnToNormal();
            // Only stage 0 restores the original nickname; stages 2 and 3 apply their own
            // preference tag.
            if (st == 0) { RestoreOgNicknameIfNeeded(); return; }
            if (st == 1) { Notify("Cadaver Bloom", "Your chest feels tight...", NotificationType.Warning, 2f); return; }
            if (st == 2) { Notify("Cadaver Bloom", "Something is growing inside you!", NotificationType.Warning, 2.2f); ApplyPhaseNickname(_prefSickTag1.Value); }
            // Stage 3 is the only stage that wears the CadaverHost look.
            if (st == 3) { Notify("CRITICAL", "You're about to burst!", NotificationType.Warning, 2.5f); ApplyPhaseNickname(_prefSickTag2.Value); WearLook(AvatarSlot.CadaverHost); }
        }

        /// <summary>
        /// The cough sounds from the head when there is one, falling back to the body center. Its
        /// convulsion scales with pressure: 0.5 gives 0.6 and 1.1.
        /// </summary>
        private void DoCough()
        {
            Vector3 mouth = Player.Head != null ? Player.Head.position : GetPlayerCenter();
            if (_prefExtraSounds.Value)
            {
                AudioClip clip = PickRandom(_customCough) ?? _builtinCough;
                float pitch = 0.9f + (float)_rng.NextDouble() * 0.2f;
                PlayClipAtPosition(clip, mouth, 0.9f, pitch);
                FusionBridge.BroadcastSound(ParasiteSoundKind.Cough, clip.name, mouth, pitch);
            }
            StartConvulsion(0.35f + 0.5f * _pressure, 0.5f + 1.2f * _pressure);
            // a nauseating green mist puff
            SpawnSporeBurst(mouth, false, 0.3f, 6, new Color(0.5f, 0.8f, 0.25f, 0.5f));
            // The counter counts every cough, so patches fall on coughs 3, 6, 9 and so on, and
            // only while pressure is above 0.4 at that cough.
            _coughCount++;
            if (_prefCoughPatches.Value && _coughCount % 3 == 0 && _pressure > 0.4f)
                SpawnBloomZone(GetPlayerFloorPosition(), 0.45f, 0.3f);
        }

        private void RestoreOgNicknameIfNeeded()
        {
            // The flag makes repeat calls harmless, and the saved name is cleared once it has been
            // handed back.
            if (!_changedNickname) return;
            _changedNickname = false;
            FusionBridge.RestoreNickname(_savedOgNickname);
            _savedOgNickname = null;
        }

        private void AssignParasiteDuration()
        {
            // Sets seconds remaining; an unlisted mode leaves _parasiteRemainingTime unchanged.
            switch (_prefDurationMode.Value)
            {
                case ParasiteDurationMode.Random_30_60_120:
                    var opts = new int[] { 30, 60, 120 };
                    // The value is picked uniformly from the three fixed options.
                    _parasiteRemainingTime = opts[_rng.Next(opts.Length)];
                    break;
                case ParasiteDurationMode.RandomRange_30_120:
                    // The value is uniform in the range 30 to 120 seconds.
                    _parasiteRemainingTime = 30f + (float)_rng.NextDouble() * 90f;
                    break;
                case ParasiteDurationMode.Fixed_30s: _parasiteRemainingTime = 30f; break;
                case ParasiteDurationMode.Fixed_60s: _parasiteRemainingTime = 60f; break;
                case ParasiteDurationMode.Fixed_120s: _parasiteRemainingTime = 120f; break;
            }
        }

        // ============================================================
        // BLOOM SHOCKWAVE - shoves nearby free-standing props outward
        // ============================================================
        private void ApplyBloomShockwave(Vector3 center)
        {
            float radius = _prefShockwaveRadius.Value;
            float force = _prefShockwaveForce.Value;
            // A radius or force at or below 0.1 turns the shockwave off.
            if (radius <= 0.1f || force <= 0.1f) return;

            // A body with several colliders appears once per collider, so the set of instance ids
            // below ensures each body is pushed only once.
            Il2CppReferenceArray<Collider> hits = Physics.OverlapSphere(center, radius);
            HashSet<int> done = new HashSet<int>();
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                if (col == null) continue;
                Rigidbody rb = col.attachedRigidbody;
                // Bodies that are missing or kinematic are not pushed.
                if (rb == null || rb.isKinematic) continue;
                int id = rb.GetInstanceID();
                if (!done.Add(id)) continue;
                // never launch the player or other rigs; static/kinematic scenery is skipped above
                if (rb.GetComponentInParent<RigManager>() != null) continue;
                // Pushes outward from the center; the vertical part is made positive and raised by
                // 0.45. A body offset by (2, -1, 0) gets direction (2, 1.45, 0) before
                // normalizing.
                Vector3 dir = rb.worldCenterOfMass - center;
                dir.y = Mathf.Abs(dir.y) + 0.45f; // always a lift
                rb.WakeUp();
                // VelocityChange ignores mass, so light and heavy props gain the same speed.
                rb.AddForce(dir.normalized * force, ForceMode.VelocityChange);
            }
        }

        // ============================================================
        // ROAR AUDIO
        // Roars pick from custom clips and reused in-game monster clips.
        // ============================================================
        private void ScanGameMonsterClips()
        {
            // Rebuilds the pool from every AudioClip in memory, not just those used in the current
            // scene.
            _gameMonsterClips.Clear();
            Il2CppArrayBase<AudioClip> all = Resources.FindObjectsOfTypeAll<AudioClip>();
            for (int i = 0; i < all.Length; i++)
            {
                AudioClip clip = all[i];
                if (clip == null || string.IsNullOrEmpty(clip.name)) continue;
                string n = clip.name.ToLowerInvariant();
                // only reuse vocal/aggro/death samples - never music or ambience beds
                if (n.Contains("music") || n.Contains("ambience") || n.Contains("menu")) continue;
                // A clip must name one of the four listed keywords and also contain one of the
                // vocal keywords below to be kept.
                if (!(n.Contains("null") || n.Contains("cultist") || n.Contains("crablet") || n.Contains("ford"))) continue;
                if (n.Contains("aggro") || n.Contains("scream") || n.Contains("attack") || n.Contains("die") || n.Contains("death") ||
                    n.Contains("pain") || n.Contains("roar") || n.Contains("hey")) _gameMonsterClips.Add(clip);
            }
        }

        private void TriggerRoarSound()
        {
            // Spookies' source setting decides WHICH roar pools get to play
            bool useCustom = _customRoars.Count > 0 && _prefSoundSource.Value != SpookySoundSource.GameOnly;
            // The sound-source preference can block either pool; an empty pool counts as
            // unavailable.
            bool useGame = _gameMonsterClips.Count > 0 && _prefSoundSource.Value != SpookySoundSource.CustomOnly;
            // Game clips are scanned lazily, only when neither pool can play, and then their
            // availability is rechecked.
            if (!useCustom && !useGame) { ScanGameMonsterClips(); useGame = _gameMonsterClips.Count > 0 && _prefSoundSource.Value != SpookySoundSource.CustomOnly; }

            AudioClip clip; ParasiteSoundKind kind;
            // When both pools are usable a coin flip picks between them; the built-in bloom clip
            // is the last fallback.
            if (useCustom && (!useGame || _rng.Next(2) == 0))
            { clip = _customRoars[_rng.Next(_customRoars.Count)]; kind = ParasiteSoundKind.RoarCustom; }
            else if (useGame)
            { clip = _gameMonsterClips[_rng.Next(_gameMonsterClips.Count)]; kind = ParasiteSoundKind.RoarGameClip; }
            else
            { clip = _builtinBloom; kind = ParasiteSoundKind.Bloom; }

            Vector3 pos = GetPlayerCenter();
            // Pitch is in the range 0.85 to 1.03.
            float pitch = 0.85f + (float)_rng.NextDouble() * 0.18f;
            PlayClipAtPosition(clip, pos, 1.0f, pitch);
            // spookies hear the parasite's roar (and see its effects) - each client uses its own clip list
            FusionBridge.BroadcastSound(kind, clip.name, pos, pitch);
        }

        // Spookie side: the parasite's own shockwave / roar / spore FX, placed at its networked position
        public void PlayNetworkedBloomFX(Vector3 pos, string clipName, bool isBloom)
        {
            // The spore burst is raised 0.9 above the networked position, and it is shown even
            // when the bloom sound is off.
            SpawnSporeBurst(pos + Vector3.up * 0.9f, isBloom, 1.0f, 36);
            if (isBloom && _prefPlayBloomSound.Value)
            {
                // Prefers the exact clip name, then any custom bloom clip, then the built-in one.
                AudioClip clip = FindClipByName(_customBloom, clipName) ?? PickRandom(_customBloom) ?? _builtinBloom;
                PlayClipAtPosition(clip, pos, 1.0f, 1.0f);
            }
        }

        // Spookie side: play the parasite's networked sound with the CLIP NAME to prefer
        // (same clip for everyone when the custom bundle matches; local fallback otherwise)
        public void PlayNetworkedSound(ParasiteSoundKind kind, string clipName, Vector3 pos, float pitch)
        {
            // Cry and cough obey the receiver's own extra-sounds preference; the other kinds play
            // regardless of it.
            if (kind == ParasiteSoundKind.Cry || kind == ParasiteSoundKind.Cough)
                if (!_prefExtraSounds.Value) return;
            // The game-clip roar falls back to a search of all loaded clips and can still yield
            // null, in which case nothing plays; Pounce always uses the built-in bloom clip.
            AudioClip clip = kind switch
            {
                ParasiteSoundKind.Bloom => FindClipByName(_customBloom, clipName) ?? PickRandom(_customBloom) ?? _builtinBloom,
                ParasiteSoundKind.RoarCustom => FindClipByName(_customRoars, clipName) ?? PickRandom(_customRoars) ?? _builtinBloom,
                ParasiteSoundKind.RoarGameClip => FindClipByName(_gameMonsterClips, clipName) ?? FindLoadedGameClip(clipName),
                ParasiteSoundKind.Pounce => _builtinBloom,
                ParasiteSoundKind.Cry => FindClipByName(_customCry, clipName) ?? PickRandom(_customCry) ?? _builtinCry,
                ParasiteSoundKind.Cough => FindClipByName(_customCough, clipName) ?? PickRandom(_customCough) ?? _builtinCough,
                _ => null
            };
            if (clip != null) PlayClipAtPosition(clip, pos, 1f, pitch);
        }

        private static AudioClip FindClipByName(List<AudioClip> list, string name)
        {
            // An empty name returns null, so callers' ?? chains move on to a random or built-in
            // clip.
            if (string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && string.Equals(list[i].name, name, System.StringComparison.OrdinalIgnoreCase)) return list[i];
            return null;
        }

        // fallback when the networked clip name isn't in our loaded pool
        private static AudioClip FindLoadedGameClip(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Walks every loaded clip on each call, with no caching.
            var all = Resources.FindObjectsOfTypeAll<AudioClip>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && string.Equals(all[i].name, name, System.StringComparison.OrdinalIgnoreCase)) return all[i];
            return null;
        }

        /// <summary>
        /// Returns null for an empty list so it can sit inside ?? fallback chains.
        /// </summary>
        private AudioClip PickRandom(List<AudioClip> list) => list.Count > 0 ? list[_rng.Next(list.Count)] : null;

        // local-only audio (heartbeats) - everyone else shouldn't hear your pulse
        private void PlayPrivateAudio(AudioClip clip, float volume)
        {
            if (clip == null) return;
            GameObject go = new GameObject("MonsterParasite_PrivateSFX");
            go.transform.position = Player.Head != null ? Player.Head.position : GetPlayerCenter();
            AudioSource src = go.AddComponent<AudioSource>();
            // A spatial blend of 0 makes the sound non-positional, so only this client hears it.
            src.clip = clip; src.spatialBlend = 0f; // fully 2D, only the local player hears it
            // The volume preference is clamped to between 0.1 and 1.5 before scaling the requested
            // volume.
            src.volume = volume * Mathf.Clamp(_prefSoundVolume.Value, 0.1f, 1.5f); src.Play();
            // The object outlives the clip by 0.3 seconds; pitch is left at its default here.
            UnityEngine.Object.Destroy(go, clip.length + 0.3f);
        }

        private void PlayClipAtPosition(AudioClip clip, Vector3 pos, float volume, float pitch)
        {
            if (clip == null) return;
            GameObject oneShot = new GameObject("MonsterParasite_3DSFX");
            oneShot.transform.position = pos;
            AudioSource src = oneShot.AddComponent<AudioSource>();
            src.clip = clip;
            // Fully 3D, with min and max distances of 2 and 32 metres setting where attenuation
            // starts and ends.
            src.spatialBlend = 1.0f;
            src.minDistance = 2f;
            src.maxDistance = 32f;
            src.volume = volume * Mathf.Clamp(_prefSoundVolume.Value, 0.1f, 1.5f);
            src.pitch = pitch;
            src.Play();
            // The GameObject and its source are removed 0.5 seconds after the clip length.
            UnityEngine.Object.Destroy(oneShot, clip.length + 0.5f);
        }

        // ============================================================
        // SPORE BURST - one-shot particle system of soft, noise-textured puffs
        // ============================================================
        private static Texture2D CreateSporeTexture()
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            // DontUnloadUnusedAsset keeps the cached texture from being freed by unused-asset
            // unloading, and Clamp avoids edge wrap.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            tex.wrapMode = TextureWrapMode.Clamp;
            float c = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Offsets are normalized so the edge midpoints sit at a distance of about 1
                    // from the texture center.
                    float dx = (x - c) / c, dy = (y - c) / c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls from the center to zero at distance 1 and beyond, so corners are
                    // transparent; at r = 0.5 the fade is about 0.27.
                    float fade = Mathf.Pow(Mathf.Clamp01(1f - r), 1.9f);
                    float noise = Mathf.PerlinNoise(x * 0.11f + 2.3f, y * 0.11f + 5.7f);
                    // Noise scales the fade by between 0.45 and 1.0, giving a patchy puff rather
                    // than a smooth disc.
                    float a = Mathf.Clamp01(fade * Mathf.Clamp01(0.45f + noise * 0.55f));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            // Apply uploads the pixel edits; without it the SetPixel changes would not show.
            tex.Apply();
            return tex;
        }

        public static void SpawnSporeBurst(Vector3 position, bool isBloom, float scale = 1.0f, int count = 36, Color? tintOverride = null)
        {
            // The texture is built once and shared by every burst; it is created even when
            // particles are disabled.
            if (_sporeTexture == null) _sporeTexture = CreateSporeTexture();
            // When Instance or its preference is missing the burst still plays.
            if (Instance != null && Instance._prefExtraParticles != null && !Instance._prefExtraParticles.Value) return;

            GameObject go = new GameObject("MonsterParasite_SporeBurst");
            go.transform.position = position;
            // Uses a red bloom tint, or a dusky tint otherwise, unless a tint is passed in.
            Color tint = tintOverride ?? (isBloom ? new Color(0.65f, 0.08f, 0.08f, 0.8f) : new Color(0.28f, 0.18f, 0.22f, 0.65f));

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.duration = 0.35f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f * scale, 4.2f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f * scale, 1.4f * scale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = tint;
            // Negative gravity makes the puffs drift slowly upward.
            main.gravityModifier = -0.1f;
            // Allows at least count + 9 particles, and never fewer than 16.
            main.maxParticles = Mathf.Max(count + 9, 16);

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;
            // All particles come out in one burst at time zero; the count is floored at 1 and cast
            // to short.
            emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)Mathf.Max(1, count)) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.45f * scale;

            // puffs fade in quickly, then darken and vanish
            var colorLife = ps.colorOverLifetime;
            colorLife.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(tint, 0f), new GradientColorKey(Color.black, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.12f), new GradientAlphaKey(0f, 1f) });
            colorLife.color = new ParticleSystem.MinMaxGradient(grad);

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            // Tries shaders in order for different render pipelines; if none is found, the
            // renderer keeps its default material.
            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (shader != null)
            {
                Material mat = new Material(shader);
                mat.mainTexture = _sporeTexture;
                mat.color = Color.white;
                renderer.material = mat;
                // 2.2 seconds exceeds the 0.35 second duration plus the 1.6 second maximum
                // lifetime, so every puff finishes before cleanup.
                UnityEngine.Object.Destroy(mat, 2.2f);
            }
            ps.Play();
            UnityEngine.Object.Destroy(go, 2.2f);
        }

        // avatar swap with spam-guard + Fusion-synced path
        private static string GetCurrentAvatarBarcode()
        {
            // Any exception on the rig or crate chain is swallowed and reported as null.
            try { return Player.RigManager?.AvatarCrate?.Barcode?.ID; }
            catch { return null; }
        }

        /// <summary>
        /// An empty barcode is ignored without touching _lastSwapTime; otherwise the time is
        /// stamped before the swap, so a failed swap still counts for the guard.
        /// </summary>
        private static void SwapAvatarSafe(string barcodeId)
        {
            try
            {
                if (string.IsNullOrEmpty(barcodeId)) return;
                _lastSwapTime = Time.unscaledTime;
                // When connected, the swap goes through FusionBridge; otherwise the local
                // RigManager swaps directly, and nothing happens without a rig.
                if (FusionBridge.IsConnected)
                {
                    // Fusion swap is synced to other players pulling the right avatar crate
                    FusionBridge.SwapAvatarFusion(barcodeId);
                }
                else if (Player.RigManager != null)
                {
                    Player.RigManager.SwapAvatarCrate(new Barcode(barcodeId), true, null);
                }
            }
            catch (Exception ex) { MelonLogger.Warning("[MonsterParasite] Failed to swap avatar: " + ex.Message); }
        }

        private static Vector3 FindSafeFloorNear(Vector3 pos)
        {
            // pick the nearest non-player collider under the feet
            var origin = pos + Vector3.up * 1.1f;
            // Casts from 1.1 above the point for 4.5 metres, so it reaches 3.4 below it.
            var hits = Physics.RaycastAll(origin, Vector3.down, 4.5f);
            float best = float.MaxValue;
            Vector3 landing = pos;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].collider == null) continue;
                // Colliders belonging to any rig are ignored, so the player's own body is not
                // taken as floor.
                if (hits[i].collider.GetComponentInParent<RigManager>() != null) continue;
                // The nearest remaining hit wins, lifted 0.08 above the surface; with no hit the
                // input point is returned.
                if (hits[i].distance < best) { best = hits[i].distance; landing = hits[i].point + Vector3.up * 0.08f; found = true; }
            }
            return found ? landing : pos;
        }

        private static Vector3 GetPlayerFloorPosition() => FindSafeFloorNear(GetPlayerCenter());

        private static bool GetButtonDown(ParasiteTriggerButton btn)
        {
            switch (btn)
            {
                case ParasiteTriggerButton.A_Right:
                    return Player.RightController != null && Player.RightController.GetAButtonDown();
                case ParasiteTriggerButton.B_Right:
                    return Player.RightController != null && Player.RightController.GetBButtonDown();
                case ParasiteTriggerButton.X_Left:
                    // X and Y map to the left controller's A and B button methods.
                    return Player.LeftController != null && Player.LeftController.GetAButtonDown();
                case ParasiteTriggerButton.Y_Left:
                    return Player.LeftController != null && Player.LeftController.GetBButtonDown();
                default: return false;
            }
        }

        public static Vector3 GetPlayerCenter()
        {
            // Tries the pelvis first, then the head, then the world origin.
            if (Player.PhysicsRig != null && Player.PhysicsRig.m_pelvis != null) return Player.PhysicsRig.m_pelvis.position;
            if (Player.Head != null) return Player.Head.position;
            return Vector3.zero;
        }


        // ============================================================
        // AVATAR SLOTS
        // ============================================================
        private readonly MelonPreferences_Entry<string>[] _slotBarcode = new MelonPreferences_Entry<string>[10];
        /// <summary>
        /// Parallel to _slotBarcode; both hold 10 entries indexed the same way.
        /// </summary>
        private readonly MelonPreferences_Entry<string>[] _slotTitle = new MelonPreferences_Entry<string>[10];
        private readonly List<Vessel> _vessels = new List<Vessel>();
        private string _bloomVesselName = "Someone";

        private readonly Dictionary<AvatarSlot, BoneLib.BoneMenu.FunctionElement> _slotElements = new Dictionary<AvatarSlot, BoneLib.BoneMenu.FunctionElement>();
        /// <summary>
        /// Starts at -10 so the first swap is not held back; it is written by SwapAvatarSafe.
        /// </summary>
        private static float _lastSwapTime = -10f;

        /// <summary>
        /// Keyed by a byte id, like the other dictionaries here.
        /// </summary>
        private readonly Dictionary<byte, float> _sporeExposure = new Dictionary<byte, float>();
        private readonly Dictionary<byte, float> _zoneExposure = new Dictionary<byte, float>();
        private readonly List<BloomZone> _zones = new List<BloomZone>();
        private readonly Dictionary<byte, string> _pendingContagion = new Dictionary<byte, string>();

        // ------------------------------------------------------------
        // Grabs, pounce, slam and roar
        // ------------------------------------------------------------
        private readonly Dictionary<int, (LabFusion.Entities.NetworkPlayer target, float time)> _normalGrabs = new Dictionary<int, (LabFusion.Entities.NetworkPlayer, float)>();
        /// <summary>
        /// These start at -10 so they read as long past at startup.
        /// </summary>
        private float _lastPounceTime = -10f;
        private float _lastSlamTime = -10f;
        private float _lastRoarTime = -10f;

        private readonly Dictionary<int, Rigidbody> _heldRbs = new Dictionary<int, Rigidbody>();
        private readonly Dictionary<int, (LabFusion.Entities.NetworkPlayer player, float time)> _heldPlayers = new Dictionary<int, (LabFusion.Entities.NetworkPlayer, float)>();

        private readonly List<AudioClip> _customPreBloom = new List<AudioClip>();
        private readonly List<AudioClip> _customBloom = new List<AudioClip>();
        private readonly List<AudioClip> _customHeartbeat = new List<AudioClip>();
        private readonly List<AudioClip> _customRoars = new List<AudioClip>();
        private readonly List<AudioClip> _customCry = new List<AudioClip>();
        private readonly List<AudioClip> _customCough = new List<AudioClip>();
        private readonly List<AudioClip> _gameMonsterClips = new List<AudioClip>();

        /// <summary>
        /// One generator serves every random pick in this class.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        private static readonly string[] SymptomLines = new string[]
        {
            "Something moves under your skin.",
            "Your hands feel... wrong.",
            "A wet crackle in your chest.",
            "You taste copper and spores.",
            "Your reflection blinked late."
        };

        /// <summary>
        /// Entry held in _zones, pairing a zone's position, radius, end time and phase with the
        /// GameObject and Material that display it.
        /// </summary>
        private class BloomZone
        {
            public Vector3 Pos;
            public float EndTime;
            public float Radius;
            public float Phase;
            public GameObject Go;
            public Material Mat;
        }
    }
}
