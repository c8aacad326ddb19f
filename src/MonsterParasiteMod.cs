/*
 * Holds the mod's settings, menu handles and runtime state, and wires them up when MelonLoader
 * starts the mod. Settings are stored as MelonPreferences entries grouped by topic. The plain
 * fields are runtime timers and flags that track transformation, incubation, disguise, baby-phase
 * and crowd-pressure progress. OnInitializeMelon runs a fixed sequence: it publishes the static
 * instance, creates preferences, and builds sounds and the spore texture. It then attaches BoneLib
 * hooks, starts the Fusion bridge and builds the BoneMenu. On unload, OnDeinitializeMelon restores
 * the saved nickname and, if a parasite form is still active, ends it.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(MonsterParasite.MonsterParasiteMod), "Monster Parasite", "2.4.0", "BONEWORKS Mod")]
[assembly: MelonGame("Stress Level Zero", "BONEWORKS")]

namespace MonsterParasite
{
    public partial class MonsterParasiteMod : MelonMod
    {
        // --- CATEGORIES & SETTINGS ---
        private MelonPreferences_Category _prefs;
        
        // General
        private MelonPreferences_Entry<bool> _prefEnabled;
        /// <summary>
        /// These entries stay null until InitPreferences runs, so reading .Value on any of them
        /// before then throws a NullReferenceException.
        /// </summary>
        private MelonPreferences_Entry<ParasiteMode> _prefMode;
        private MelonPreferences_Entry<SelfIncubationMode> _prefSelfIncubationMode;
        private MelonPreferences_Entry<float> _prefSelfPreWarnSeconds;
        private MelonPreferences_Entry<ParasiteTriggerButton> _prefInfectButton;
        // Timing
        private MelonPreferences_Entry<ParasiteDurationMode> _prefDurationMode;
        private MelonPreferences_Entry<float> _prefPreBloomDelay;
        private MelonPreferences_Entry<float> _prefWarningSeconds;
        private MelonPreferences_Entry<float> _prefReinfectCooldown;
        // Combat
        private MelonPreferences_Entry<float> _prefSpeedMultiplier;
        private MelonPreferences_Entry<float> _prefPounceForce;
        private MelonPreferences_Entry<float> _prefPounceCooldown;
        private MelonPreferences_Entry<int> _prefPounceAirCharges;
        private MelonPreferences_Entry<float> _prefPhaseStartDelay;
        /// <summary>
        /// Plain runtime float rather than a saved preference, even though it sits among the combat
        /// settings; it is not persisted between sessions.
        /// </summary>
        private float _phaseHoldUntil;
        private MelonPreferences_Entry<float> _prefSlamCooldown;
        private MelonPreferences_Entry<float> _prefThrowBoost;
        private MelonPreferences_Entry<float> _prefPlayerThrowBoost;
        private MelonPreferences_Entry<float> _prefShockwaveRadius;
        private MelonPreferences_Entry<float> _prefShockwaveForce;
        private MelonPreferences_Entry<float> _prefRegenPerSec;
        private MelonPreferences_Entry<bool> _prefSporeTrail;
        private MelonPreferences_Entry<bool> _prefContagionOnGrab;
        private MelonPreferences_Entry<float> _prefContagionHoldTime;
        // Identity
        private MelonPreferences_Entry<bool> _prefSwapFusionName;
        private MelonPreferences_Entry<string> _prefParasiteName;
        private MelonPreferences_Entry<NicknameMode> _prefNameMode;
        // Sync
        private MelonPreferences_Entry<bool> _prefNetworkFx;

        // Vessel & Infection
        private MelonPreferences_Entry<bool> _prefAutoInfectNext;
        private MelonPreferences_Entry<bool> _prefAllowEarlyReturn;
        private MelonPreferences_Entry<TargetSelection> _prefTargetSelection;
        private MelonPreferences_Entry<int> _prefMaxVessels;
        private MelonPreferences_Entry<bool> _prefInfectByGrab;
        private MelonPreferences_Entry<float> _prefGrabInfectTime;
        private MelonPreferences_Entry<float> _prefInfectionLifespan;
        private MelonPreferences_Entry<bool> _prefKeepVesselAfterBloom;
        private MelonPreferences_Entry<bool> _prefTeleportToVessel;
        private MelonPreferences_Entry<bool> _prefReturnToOgSpot;

        // Visuals & Notices
        private MelonPreferences_Entry<bool> _prefNotifications;
        private MelonPreferences_Entry<bool> _prefVesselAura;
        private MelonPreferences_Entry<float> _prefAuraInterval;
        private MelonPreferences_Entry<bool> _prefProximityHeartbeat;
        private MelonPreferences_Entry<float> _prefProximityRange;

        // Stated form, nicknames & life-cycle
        private MelonPreferences_Entry<SettingsPreset> _prefPreset;
        private MelonPreferences_Entry<ParasiteStyle> _prefStyle;
        private MelonPreferences_Entry<ManeaterTrigger> _prefManeaterTrigger;
        private MelonPreferences_Entry<float> _prefAdultChancePerMin;
        private MelonPreferences_Entry<float> _prefAdultRamp;
        private MelonPreferences_Entry<float> _prefBabyMaxSeconds;
        private MelonPreferences_Entry<float> _prefBabyUpsetPerSec;
        private MelonPreferences_Entry<float> _prefBabyAloneBonus;
        private MelonPreferences_Entry<bool> _prefBabySoothe;
        private MelonPreferences_Entry<float> _prefBabySootheRate;
        private MelonPreferences_Entry<float> _prefBabyCompanyRadius;
        private MelonPreferences_Entry<bool> _prefCryEnabled;
        private MelonPreferences_Entry<string> _prefBabyTag;
        private MelonPreferences_Entry<string> _prefBabyUpsetTag;
        private MelonPreferences_Entry<string> _prefAdultTag;
        private MelonPreferences_Entry<bool> _prefCrowdPressure;
        private MelonPreferences_Entry<int> _prefCrowdThreshold;
        private MelonPreferences_Entry<float> _prefCrowdRadius;
        private MelonPreferences_Entry<float> _prefCrowdFillSeconds;
        private MelonPreferences_Entry<bool> _prefCrowdScaling;
        private MelonPreferences_Entry<float> _prefPassiveBuildMinutes;
        private MelonPreferences_Entry<float> _prefPressureDecayPerMin;
        private MelonPreferences_Entry<bool> _prefCrowdWarn;
        private MelonPreferences_Entry<bool> _prefCoughEnabled;
        private MelonPreferences_Entry<bool> _prefCoughPatches;
        private MelonPreferences_Entry<string> _prefSickTag1;
        private MelonPreferences_Entry<string> _prefSickTag2;
        private MelonPreferences_Entry<string> _prefCadaverTag;
        private MelonPreferences_Entry<bool> _prefPhaseNicknames;
        private MelonPreferences_Entry<NicknameMode> _prefPhaseNameMode;
        private MelonPreferences_Entry<bool> _prefBodyLanguage;
        private MelonPreferences_Entry<float> _prefBodyStrength;
        private MelonPreferences_Entry<bool> _prefExtraParticles;
        private MelonPreferences_Entry<bool> _prefExtraSounds;

        // Disguise & reveal
        private MelonPreferences_Entry<bool> _prefDisguiseStart;
        private MelonPreferences_Entry<bool> _prefMimicAvatar;
        private MelonPreferences_Entry<bool> _prefMimicName;
        private MelonPreferences_Entry<bool> _prefRevealOnGrab;
        private MelonPreferences_Entry<float> _prefAutoRevealSeconds;
        private MelonPreferences_Entry<bool> _prefRevealScream;
        private MelonPreferences_Entry<bool> _prefRevealShockwave;
        private MelonPreferences_Entry<bool> _prefStealth;

        // True forms
        private MelonPreferences_Entry<bool> _prefStages;
        private MelonPreferences_Entry<float> _prefStage2Seconds;
        private MelonPreferences_Entry<float> _prefStage3Seconds;
        private MelonPreferences_Entry<float> _prefForceTurnSeconds;

        // Close contact
        private MelonPreferences_Entry<bool> _prefSporeInfect;
        private MelonPreferences_Entry<float> _prefSporeInfectRadius;
        private MelonPreferences_Entry<float> _prefSporeExposure;

        // Bloom zones
        private MelonPreferences_Entry<bool> _prefBloomZones;
        private MelonPreferences_Entry<float> _prefZoneSeconds;
        private MelonPreferences_Entry<float> _prefZoneRadius;
        private MelonPreferences_Entry<bool> _prefZoneInfects;
        private MelonPreferences_Entry<float> _prefZoneExposure;
        private MelonPreferences_Entry<int> _prefZoneDensity;

        // Dread
        private MelonPreferences_Entry<bool> _prefParanoia;
        private MelonPreferences_Entry<float> _prefParanoiaMin;
        private MelonPreferences_Entry<float> _prefParanoiaMax;
        private MelonPreferences_Entry<float> _prefParanoiaVolume;
		
		//Symptoms
		private MelonPreferences_Entry<bool> _prefSymptoms;
        private MelonPreferences_Entry<float> _prefSymptomMin;
        private MelonPreferences_Entry<float> _prefSymptomMax;
		
		// Stats
		private MelonPreferences_Entry<int> _statBlooms;
        private MelonPreferences_Entry<int> _statInfections;
        private MelonPreferences_Entry<int> _statContagions;
        private MelonPreferences_Entry<float> _statSeconds;

        // --- AUDIO ---
        private MelonPreferences_Entry<bool> _prefPlayPreBloomSound;
        private MelonPreferences_Entry<bool> _prefPlayBloomSound;
        private MelonPreferences_Entry<bool> _prefPlayHeartbeatSound;
        private MelonPreferences_Entry<bool> _prefPlayRoarSound;
        private MelonPreferences_Entry<float> _prefSoundVolume;
        private MelonPreferences_Entry<SpookySoundSource> _prefSoundSource;

        // scare beat when low on health
        private MelonPreferences_Entry<bool> _prefLowHpHeartbeat;

        // --- BONE MENU ---
        private Page _rootPage;
        private Page _vesselPage;
        private FunctionElement _statusElement;
        private FunctionElement _statsElement;
        /// <summary>
        /// Flag that defers a menu rebuild instead of rebuilding immediately.
        /// </summary>
        private bool _menuRebuildPending;

        // Bloom State
        private Vessel _bloomVessel = null;
        /// <summary>
        /// Paired with _bloomVessel; both start empty, with the id at 0 and the vessel null, until
        /// a bloom target is chosen.
        /// </summary>
        private byte _bloomVesselId = 0;
        // scare timers (proximity heartbeat / low-health beat)
        private float _nextLowHpBeatTime;
        private float _nextProxBeatTime;

        // ===================== STATED-FORM STATE =====================
        private bool _babyPhase;            // true while in a baby stage
        private bool _babyAvatarApplied;    // true once the optional avatar outfit was sent
        private float _babyUpset;           // 0..100 upset meter
        private float _babyApplyAt;         // delay the avatar swap so the transform settles first
        private float _babyStartTime;
        private float _nextCryTime;
        private float _nextProxScan;
        private int _nearbyCount;
        private string _currentPhaseTag;

        // ===================== CROWD PRESSURE STATE =====================
        private bool _pressureActive;
        private float _pressure;            // 0..100 infection pressure
        private int _pressureStage;
        private int _crowdCount;
        private bool _wasCrowded;
        private float _nextCrowdScan;
        private float _nextCoughTime;
        private float _nextPressureBeat;
        private float _lastCrowdWarn;
        private int _coughCount;
        private bool _lookWorn;             // true once the sick tag & patch have been applied
        private float _lastNormalNotice;    // rate-limits the "you look sick" honesty notice
        private int _airPounces;            // air-pounces left before landing (reset on bloom/reset)
        private float _lastGroundNotice;    // rate-limits the "not in the air" notice
        private float _convulseUntil;       // >0 while latched-on: the target's limbs shake
        private float _convulseStrength;
        private float _nextConvulseTick;

        // Disguise & reveal
        private bool _isDisguised;
        private float _disguiseStartTime;
        private string _mimicAvatarBarcode;
        private string _mimicName;

        // Infrastructure timers
        private float _nextSporeScan;
        private float _nextZoneScan;
        private float _nextParanoiaTime;
        // hide-and-seek symptom-mimic timer
        private float _nextSymptomTime;

        // Stealth Incubation
        private bool _selfIncubating = false;
        /// <summary>
        /// Explicit initial values that match the C# defaults, so incubation starts inactive with
        /// no time left and no warning sent.
        /// </summary>
        private float _selfIncubationRemaining = 0f;
        private float _nextSelfWarnBeatTime = 0f;
        private bool _sentSelfPreWarning = false;

        // Transformation Timers & Wait States
        private bool _pendingBloom = false;
        /// <summary>
        /// Set together with _pendingBloom to queue a transformation; _bloomExecuteTime holds the
        /// moment it should run.
        /// </summary>
        private bool _pendingIsSelfBloom = false;
        private float _bloomExecuteTime = 0f;
        /// <summary>
        /// Last position recorded for the vessel.
        /// </summary>
        private Vector3 _lastKnownVesselPos;
        
        /// <summary>
        /// Core parasite-form flag; OnDeinitializeMelon checks it to decide whether EndParasiteForm
        /// must run during unload.
        /// </summary>
        private bool _isParasite = false;
        private bool _shouldReturnToOgPos = false;
        private float _parasiteRemainingTime = 0f;
        private float _nextFadeHeartbeatTime = 0f;
        private bool _sentFadeWarning = false;
        private bool _waitingRespawnCleanup = false;
        private float _cooldownEndTime = 0f;
        private float _nextUiRefreshTime = 0f;
        private float _nextTrailTime = 0f;

        /// <summary>
        /// Original position, avatar barcode and nickname captured before a change, so they can be
        /// put back afterwards.
        /// </summary>
        private Vector3 _savedOgPosition;
        private string _savedOgAvatarBarcode;
        private string _savedOgNickname;
        private bool _changedNickname = false;
        private int _tapCount = 0;
        private float _lastTapTime = 0f;
        /// <summary>
        /// Compile-time time window used together with _tapCount and _lastTapTime; because it is a
        /// const and not a preference, changing it needs a rebuild.
        /// </summary>
        private const float TripleTapWindow = 0.65f;

        // Vessel Selection Interaction Logic
        private float _holdATimer = 0f;
        /// <summary>
        /// Lock that keeps a held input from firing again, used alongside the _holdATimer and
        /// _holdXTimer hold timers.
        /// </summary>
        private bool _holdARetriggerLock = false;
        private float _holdXTimer = 0f;

        // --- SOUNDS ---
        private string _soundsRootDir;
        /// <summary>
        /// Filled once in OnInitializeMelon with clips generated by WavLoader rather than loaded
        /// from disk.
        /// </summary>
        private AudioClip _builtinPreBloom;
        private AudioClip _builtinBloom;
        private AudioClip _builtinHeartbeat;
        private AudioClip _builtinCry;
        private AudioClip _builtinCough;

        // --- SPORE TEXTURE ---
        private static Texture2D _sporeTexture;

        /// <summary>
        /// Assigned at the very start of OnInitializeMelon; static callers see null before the mod
        /// has initialized.
        /// </summary>
        public static MonsterParasiteMod Instance { get; private set; }
        /// <summary>
        /// Returns true while the preference entry has not been created yet. Network effects
        /// therefore count as enabled before InitPreferences runs; after that, the saved value is
        /// used.
        /// </summary>
        public bool NetworkFxEnabled =>
            _prefNetworkFx == null || _prefNetworkFx.Value;

        public override void OnInitializeMelon()
        {
            // Set first so any code reached from the init calls below can already use Instance.
            Instance = this;
            // Must come before anything that reads a _pref field, since every entry is null until
            // this call creates it.
            InitPreferences();

            // Sound folders are set up before ReloadCustomSounds runs further down, which happens
            // after the built-in clips exist.
            SetupSoundFolders();
            // Built-in clips are generated in code and stored, so these sounds exist without any
            // files on disk.
            _builtinPreBloom = WavLoader.CreateBuiltinPreBloomClip();
            _builtinBloom = WavLoader.CreateBuiltinBloomClip();
            _builtinHeartbeat = WavLoader.CreateBuiltinHeartbeatClip();
            _builtinCry = WavLoader.CreateBuiltinCryClip();
            _builtinCough = WavLoader.CreateBuiltinCoughClip();
			
            // Static field, so the texture is shared across instances and replaced on each
            // initialization.
            _sporeTexture = CreateSporeTexture();
            ReloadCustomSounds();

            // Hooks are attached only after preferences, sounds and the texture are ready, so
            // handlers fired on level load or grab find that state in place.
            BoneLib.Hooking.OnLevelLoaded += OnLevelLoaded;
            BoneLib.Hooking.OnGrabObject += OnGrabObject;
            BoneLib.Hooking.OnReleaseObject += OnReleaseObject;
            // Runs before SetupBoneMenu, so the bridge has been started by the time the menu is
            // built.
            FusionBridge.TryInit();
            // Built last, after InitPreferences has created the entries the menu works with.
            SetupBoneMenu();
            LoggerInstance.Msg("Monster Parasite v1.9.0 initialized!");
        }

        /// <summary>
        /// Called when MelonLoader unloads the mod. The nickname is restored unconditionally, while
        /// the form cleanup below runs only if a parasite form is still active.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            RestoreOgNicknameIfNeeded();
            if (_isParasite)
            {
                EndParasiteForm(false);
            }
        }
    }
}
