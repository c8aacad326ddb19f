/*
 * Sets up the mod's saved settings, its custom sound folders and clip lists, notification popups
 * and the root BoneMenu page. InitPreferences registers every setting in one MelonPreferences
 * category and keeps each entry in a field that the rest of the class reads. SetupSoundFolders
 * assigns _soundsRootDir, which ReloadCustomSounds needs: Path.Combine throws on a null path, so
 * the folders must be set up before sounds are reloaded. ReloadCustomSounds refills six clip lists
 * from WAV files. Notify checks two settings before sending a popup, and SetupBoneMenu creates the
 * root page and then calls PopulateMenu.
 */
using MelonLoader;
using MelonLoader.Utils;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace MonsterParasite
{
    public partial class MonsterParasiteMod : MelonMod
    {
        /// <summary>
        /// Each CreateEntry call binds an identifier in the "MonsterParasite" category to a typed
        /// entry. A value already saved under that identifier takes the place of the default given
        /// here. The identifier strings are the keys in the saved file, so renaming one leaves the
        /// stored value behind and the entry starts again from its default.
        /// </summary>
        private void InitPreferences()
        {
            // The first argument is the category key used in the saved file, and the second is the
            // name shown to the user.
            _prefs = MelonPreferences.CreateCategory("MonsterParasite", "Monster Parasite");
            _prefEnabled = _prefs.CreateEntry("Enabled", true);
            // Enum-typed entries take their type from the default argument, so each enum setting
            // is declared by passing one member of that enum.
            _prefMode = _prefs.CreateEntry("ParasiteMode", ParasiteMode.OtherPlayer);
            _prefSelfIncubationMode = _prefs.CreateEntry("SelfIncubationMode", SelfIncubationMode.Random_3_5_10_Min);
            _prefSelfPreWarnSeconds = _prefs.CreateEntry("SelfPreBurstWarningSeconds", 10f);
            _prefInfectButton = _prefs.CreateEntry("TriggerButton", ParasiteTriggerButton.A_Right);
            _prefDurationMode = _prefs.CreateEntry("DurationMode", ParasiteDurationMode.Random_30_60_120);
            _prefPreBloomDelay = _prefs.CreateEntry("PreBloomDelaySeconds", 1.25f);
            _prefWarningSeconds = _prefs.CreateEntry("FadeWarningSeconds", 8f);
            _prefReinfectCooldown = _prefs.CreateEntry("CooldownSeconds", 10f);
            _prefSpeedMultiplier = _prefs.CreateEntry("ParasiteSpeedMultiplier", 1.45f);
            _prefPounceForce = _prefs.CreateEntry("PounceForce", 14.5f);
            _prefPounceCooldown = _prefs.CreateEntry("PounceCooldownSeconds", 4f);
            _prefPounceAirCharges = _prefs.CreateEntry("PounceAirCharges", 0);
            _prefPhaseStartDelay = _prefs.CreateEntry("SelfPhaseStartDelaySeconds", 15f);
            _prefSlamCooldown = _prefs.CreateEntry("SlamCooldownSeconds", 2.5f);
            _prefThrowBoost = _prefs.CreateEntry("ParasiteThrowBoost", 2.2f);
            _prefPlayerThrowBoost = _prefs.CreateEntry("PlayerThrowFlingMultiplier", 2.6f);
            _prefShockwaveRadius = _prefs.CreateEntry("BloomShockwaveRadius", 5.5f);
            _prefShockwaveForce = _prefs.CreateEntry("BloomShockwaveForce", 14f);
            _prefRegenPerSec = _prefs.CreateEntry("ParasiteRegenPerSecond", 0f);
            _prefSporeTrail = _prefs.CreateEntry("SporeTrail", true);
            _prefContagionOnGrab = _prefs.CreateEntry("ContagionInfectOnGrab", true);
            _prefContagionHoldTime = _prefs.CreateEntry("ContagionGrabHoldSeconds", 1.5f);
            _prefSwapFusionName = _prefs.CreateEntry("SwapFusionNameToParasite", true);
            _prefParasiteName = _prefs.CreateEntry("ParasiteNameText", "PARASITE");
            _prefNameMode = _prefs.CreateEntry("ParasiteNameMode", NicknameMode.Replace);
            _prefNetworkFx = _prefs.CreateEntry("BroadcastFxToOthers", true);
            _prefAutoInfectNext = _prefs.CreateEntry("AutoInfectAfterReturn", false);
            _prefAllowEarlyReturn = _prefs.CreateEntry("AllowReturnWhenever", true);
            _prefStyle = _prefs.CreateEntry("Style", ParasiteStyle.Regular);
            // The ten numbered slots each pair a barcode entry with a title entry whose key names
            // match, at the same index in _slotBarcode and _slotTitle. Both arrays need at least
            // ten elements, or these assignments throw IndexOutOfRangeException.
            _slotBarcode[0] = _prefs.CreateEntry("AvatarV2_Regular_Barcode", "");
            _slotTitle[0] = _prefs.CreateEntry("AvatarV2_Regular_Title", "None");
            _slotBarcode[1] = _prefs.CreateEntry("AvatarV2_ManeaterBaby_Barcode", "");
            _slotTitle[1] = _prefs.CreateEntry("AvatarV2_ManeaterBaby_Title", "None");
            _slotBarcode[2] = _prefs.CreateEntry("AvatarV2_ManeaterAdult_Barcode", "");
            _slotTitle[2] = _prefs.CreateEntry("AvatarV2_ManeaterAdult_Title", "None");
            _slotBarcode[3] = _prefs.CreateEntry("AvatarV2_CadaverBloom_Barcode", "");
            _slotTitle[3] = _prefs.CreateEntry("AvatarV2_CadaverBloom_Title", "None");
            _slotBarcode[4] = _prefs.CreateEntry("AvatarV2_Before_Barcode", "");
            _slotTitle[4] = _prefs.CreateEntry("AvatarV2_Before_Title", "None");
            _slotBarcode[5] = _prefs.CreateEntry("AvatarV2_CadaverHost_Barcode", "");
            _slotTitle[5] = _prefs.CreateEntry("AvatarV2_CadaverHost_Title", "None");
            _slotBarcode[6] = _prefs.CreateEntry("AvatarV2_TheThing_Barcode", "");
            _slotTitle[6] = _prefs.CreateEntry("AvatarV2_TheThing_Title", "None");
            _slotBarcode[7] = _prefs.CreateEntry("AvatarV2_Gentle_Barcode", "");
            _slotTitle[7] = _prefs.CreateEntry("AvatarV2_Gentle_Title", "None");
            _slotBarcode[8] = _prefs.CreateEntry("AvatarV2_Classic_Barcode", "");
            _slotTitle[8] = _prefs.CreateEntry("AvatarV2_Classic_Title", "None");
            _slotBarcode[9] = _prefs.CreateEntry("AvatarV2_Nightmare_Barcode", "");
            _slotTitle[9] = _prefs.CreateEntry("AvatarV2_Nightmare_Title", "None");
            // From here the entries are plain typed settings again, stored in individual fields
            // rather than in the slot arrays.
            _prefTargetSelection = _prefs.CreateEntry("TargetSelection", TargetSelection.Random);
            _prefMaxVessels = _prefs.CreateEntry("MaxSimultaneousVessels", 1);
            _prefInfectByGrab = _prefs.CreateEntry("InfectByGrabbingPlayer", true);
            _prefGrabInfectTime = _prefs.CreateEntry("GrabInfectHoldSeconds", 2.0f);
            _prefInfectionLifespan = _prefs.CreateEntry("InfectionLifespanSeconds", 0f);
            _prefKeepVesselAfterBloom = _prefs.CreateEntry("KeepVesselInfectedAfterBloom", false);
            _prefTeleportToVessel = _prefs.CreateEntry("TeleportToDeadVessel", true);
            _prefReturnToOgSpot = _prefs.CreateEntry("ReturnToOriginalSpot", true);
            _prefNotifications = _prefs.CreateEntry("ShowNotifications", true);
            _prefVesselAura = _prefs.CreateEntry("VesselSporeAura", true);
            _prefAuraInterval = _prefs.CreateEntry("VesselAuraIntervalSeconds", 2.5f);
            _prefProximityHeartbeat = _prefs.CreateEntry("ProximityHeartbeat", true);
            _prefProximityRange = _prefs.CreateEntry("ProximityHeartbeatRange", 18f);
            _prefPreset = _prefs.CreateEntry("Preset", SettingsPreset.Custom);
            // The entries prefixed "Maneater_", "Cadaver_", "Thing_", "Paranoia_" and
            // "HostSymptoms_" group settings under a shared prefix in the saved file. The field
            // names do not always repeat that prefix.
            _prefManeaterTrigger = _prefs.CreateEntry("Maneater_AdultTrigger", ManeaterTrigger.Random);
            _prefAdultChancePerMin = _prefs.CreateEntry("Maneater_AdultChancePerMinute", 10f);
            _prefAdultRamp = _prefs.CreateEntry("Maneater_ChanceRampPerMinute", 0.5f);
            _prefBabyMaxSeconds = _prefs.CreateEntry("Maneater_MaxBabySeconds", 900f);
            _prefBabyUpsetPerSec = _prefs.CreateEntry("Maneater_UpsetPerSecond", 0.008f);
            _prefBabyAloneBonus = _prefs.CreateEntry("Maneater_UpsetWhenAlonePerSecond", 0.012f);
            _prefBabySoothe = _prefs.CreateEntry("Maneater_SoothedByPlayers", true);
            _prefBabySootheRate = _prefs.CreateEntry("Maneater_SootheRatePerSecond", 0.03f);
            _prefBabyCompanyRadius = _prefs.CreateEntry("Maneater_CompanyRadius", 6f);
            _prefCryEnabled = _prefs.CreateEntry("Maneater_Cry", true);
            // The tag and name-text entries are free strings, so a user can put any text in them
            // through the saved file.
            _prefBabyTag = _prefs.CreateEntry("Maneater_BabyTag", "Baby");
            _prefBabyUpsetTag = _prefs.CreateEntry("Maneater_UpsetBabyTag", "Crying Baby");
            _prefAdultTag = _prefs.CreateEntry("Maneater_AdultTag", "Maneater");
            _prefCrowdPressure = _prefs.CreateEntry("Cadaver_CrowdPressure", true);
            _prefCrowdThreshold = _prefs.CreateEntry("Cadaver_CrowdMoreThan", 3);
            _prefCrowdRadius = _prefs.CreateEntry("Cadaver_CrowdRadius", 8f);
            _prefCrowdFillSeconds = _prefs.CreateEntry("Cadaver_CrowdedFillSeconds", 40f);
            _prefCrowdScaling = _prefs.CreateEntry("Cadaver_MorePeopleFaster", true);
            _prefPassiveBuildMinutes = _prefs.CreateEntry("Cadaver_PassiveBuildMinutes", 15f);
            _prefPressureDecayPerMin = _prefs.CreateEntry("Cadaver_PressureDecayPerMinute", 0f);
            _prefCrowdWarn = _prefs.CreateEntry("Cadaver_CrowdWarning", true);
            _prefCoughEnabled = _prefs.CreateEntry("Cadaver_Coughing", true);
            _prefCoughPatches = _prefs.CreateEntry("Cadaver_CoughLeavesPatches", false);
            _prefSickTag1 = _prefs.CreateEntry("Cadaver_SickTag1", "Coughing");
            _prefSickTag2 = _prefs.CreateEntry("Cadaver_SickTag2", "Swollen");
            _prefCadaverTag = _prefs.CreateEntry("Cadaver_FormTag", "Cadaver Bloom");
            _prefPhaseNicknames = _prefs.CreateEntry("Visible_PhaseNicknames", true);
            _prefPhaseNameMode = _prefs.CreateEntry("Visible_PhaseNameStyle", NicknameMode.Suffix);
            _prefBodyLanguage = _prefs.CreateEntry("Visible_BodyLanguage", true);
            _prefBodyStrength = _prefs.CreateEntry("Visible_BodyLanguageStrength", 1.0f);
            _prefExtraParticles = _prefs.CreateEntry("Extras_ParticlesAndGlow", true);
            _prefExtraSounds = _prefs.CreateEntry("Extras_CrySoundsCoughParanoia", true);
            _prefDisguiseStart = _prefs.CreateEntry("Thing_StartDisguised", false);
            _prefMimicAvatar = _prefs.CreateEntry("Thing_MimicVictimAvatar", true);
            _prefMimicName = _prefs.CreateEntry("Thing_MimicVictimName", true);
            _prefRevealOnGrab = _prefs.CreateEntry("Thing_RevealOnGrab", true);
            _prefAutoRevealSeconds = _prefs.CreateEntry("Thing_AutoRevealSeconds", 0f);
            _prefRevealScream = _prefs.CreateEntry("Thing_RevealScream", true);
            _prefRevealShockwave = _prefs.CreateEntry("Thing_RevealShockwave", true);
            _prefStealth = _prefs.CreateEntry("Thing_StealthMode", false);
            _prefStages = _prefs.CreateEntry("Thing_InfectionStages", false);
            _prefStage2Seconds = _prefs.CreateEntry("Thing_Stage2Seconds", 45f);
            _prefStage3Seconds = _prefs.CreateEntry("Thing_Stage3Seconds", 100f);
            _prefForceTurnSeconds = _prefs.CreateEntry("Thing_ForceTurnSeconds", 0f);
            _prefSporeInfect = _prefs.CreateEntry("Thing_AssimilateByProximity", false);
            _prefSporeInfectRadius = _prefs.CreateEntry("Thing_AssimilationRadius", 2.5f);
            _prefSporeExposure = _prefs.CreateEntry("Thing_AssimilationExposureSeconds", 3f);
            _prefBloomZones = _prefs.CreateEntry("Cadaver_LingeringBloomZones", false);
            _prefZoneSeconds = _prefs.CreateEntry("Cadaver_ZoneSeconds", 90f);
            _prefZoneRadius = _prefs.CreateEntry("Cadaver_ZoneRadius", 4f);
            _prefZoneInfects = _prefs.CreateEntry("Cadaver_ZoneInfectsPlayers", true);
            _prefZoneExposure = _prefs.CreateEntry("Cadaver_ZoneExposureSeconds", 4f);
            _prefZoneDensity = _prefs.CreateEntry("Cadaver_ZoneParticleDensity", 14);
            _prefParanoia = _prefs.CreateEntry("Paranoia_Enabled", false);
            _prefParanoiaMin = _prefs.CreateEntry("Paranoia_MinSeconds", 20f);
            _prefParanoiaMax = _prefs.CreateEntry("Paranoia_MaxSeconds", 60f);
            _prefParanoiaVolume = _prefs.CreateEntry("Paranoia_Volume", 0.35f);
            _prefSymptoms = _prefs.CreateEntry("HostSymptoms_Enabled", false);
            _prefSymptomMin = _prefs.CreateEntry("HostSymptoms_MinSeconds", 25f);
            _prefSymptomMax = _prefs.CreateEntry("HostSymptoms_MaxSeconds", 70f);
            // The Stat entries are counters held as preference entries, so they are saved in the
            // same file as the settings and kept between sessions. Their defaults are zero,
            // matching the int and float types of the values.
            _statBlooms = _prefs.CreateEntry("StatBlooms", 0);
            _statInfections = _prefs.CreateEntry("StatInfections", 0);
            _statContagions = _prefs.CreateEntry("StatContagions", 0);
            _statSeconds = _prefs.CreateEntry("StatParasiteSeconds", 0f);
            _prefPlayPreBloomSound = _prefs.CreateEntry("PlayPreBloomSound", true);
            _prefPlayBloomSound = _prefs.CreateEntry("PlayBloomSound", true);
            _prefPlayHeartbeatSound = _prefs.CreateEntry("PlayHeartbeatSound", true);
            _prefPlayRoarSound = _prefs.CreateEntry("PlayRoarSound", true);
            _prefSoundVolume = _prefs.CreateEntry("SoundVolume", 1.0f);
            // SoundSource is the last enum-typed setting, and LowHpVesselHeartbeat below is the
            // final entry in the category.
            _prefSoundSource = _prefs.CreateEntry("SoundSource", SpookySoundSource.CustomAndGame);
            _prefLowHpHeartbeat = _prefs.CreateEntry("LowHpVesselHeartbeat", true);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders and does nothing when
        /// the folder already exists, so this can run on every start. The six subfolder names must
        /// match the ones ReloadCustomSounds reads.
        /// </summary>
        private void SetupSoundFolders()
        {
            // The root path is built as UserData/MonsterParasite/Sounds under MelonLoader's user
            // data directory.
            _soundsRootDir = Path.Combine(MelonEnvironment.UserDataDirectory, "MonsterParasite", "Sounds");
            Directory.CreateDirectory(Path.Combine(_soundsRootDir, "PreBloom"));
            Directory.CreateDirectory(Path.Combine(_soundsRootDir, "Bloom"));
            Directory.CreateDirectory(Path.Combine(_soundsRootDir, "Heartbeat"));
            Directory.CreateDirectory(Path.Combine(_soundsRootDir, "Roars"));
            Directory.CreateDirectory(Path.Combine(_soundsRootDir, "Cry"));
            Directory.CreateDirectory(Path.Combine(_soundsRootDir, "Cough"));
        }

        /// <summary>
        /// Each call clears and refills the six lists, so running it again picks up WAV files that
        /// were added or removed without duplicating clips already loaded.
        /// </summary>
        private void ReloadCustomSounds()
        {
            LoadFolderWavs(Path.Combine(_soundsRootDir, "PreBloom"), _customPreBloom);
            LoadFolderWavs(Path.Combine(_soundsRootDir, "Bloom"), _customBloom);
            LoadFolderWavs(Path.Combine(_soundsRootDir, "Heartbeat"), _customHeartbeat);
            LoadFolderWavs(Path.Combine(_soundsRootDir, "Roars"), _customRoars);
            LoadFolderWavs(Path.Combine(_soundsRootDir, "Cry"), _customCry);
            LoadFolderWavs(Path.Combine(_soundsRootDir, "Cough"), _customCough);
        }

        /// <summary>
        /// Fills target with one AudioClip per readable .wav file directly inside folder.
        /// Subfolders are not searched, and a file the loader cannot read is dropped, so the list
        /// can end up shorter than the file count.
        /// </summary>
        private static void LoadFolderWavs(string folder, List<AudioClip> target)
        {
            // The list is cleared before the existence check, so a missing folder leaves it empty
            // rather than holding clips from an earlier load.
            target.Clear();
            if (!Directory.Exists(folder))
            {
                return;
            }
            // Directory.GetFiles does not guarantee sorted order, so clip order within a list need
            // not follow file names.
            foreach (string path in Directory.GetFiles(folder, "*.wav", SearchOption.TopDirectoryOnly))
            {
                AudioClip clip = WavLoader.LoadWavFromFile(path);
                // WavLoader signals a failed load with null here, and that file is skipped instead
                // of being added.
                if (clip != null)
                {
                    target.Add(clip);
                }
            }
        }

        // Sends a BoneLib notification, unless notifications are turned off, or
        // (with stealthHide) stealth mode is on.
        private void Notify(string title, string message, NotificationType type = NotificationType.Information,
            float length = 2f, bool stealthHide = false)
        {
            // Both settings are null-checked, so a call made before InitPreferences still sends
            // the popup instead of throwing. Example: with ShowNotifications off, every call
            // returns here, stealthHide or not.
            if (_prefNotifications != null && !_prefNotifications.Value)
            {
                return;
            }
            // Stealth mode only hides popups whose caller passed stealthHide true. Other popups
            // still show while stealth is on.
            if (stealthHide && _prefStealth != null && _prefStealth.Value)
            {
                return;
            }
            // The length argument becomes PopupLength, and the title is also shown on the popup
            // itself.
            Notifier.Send(new Notification
            {
                Title = title,
                Message = message,
                Type = type,
                ShowTitleOnPopup = true,
                PopupLength = length
            });
        }

        /// <summary>
        /// Creates the mod's top-level page under BoneMenu's root with a red tint (RGB 0.85, 0.25,
        /// 0.25). It stores the page in _rootPage before calling PopulateMenu, so the field is
        /// already set when that method runs.
        /// </summary>
        private void SetupBoneMenu()
        {
            _rootPage = Page.Root.CreatePage("Monster Parasite", new Color(0.85f, 0.25f, 0.25f));
            PopulateMenu();
        }
    }
}
