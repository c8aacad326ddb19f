using UnityEngine;

namespace MonsterParasite
{
    /// <summary>
    /// Who carries the parasite: another player, the local player, or players caught in bloom
    /// zones.
    /// </summary>
    public enum ParasiteMode
    {
        OtherPlayer,
        SelfInfection,
        ParasiteNet
    }

    /// <summary>
    /// How long a self infection incubates before it bursts; ManualOnly leaves it to the tap.
    /// </summary>
    public enum SelfIncubationMode
    {
        Random_3_5_10_Min,
        RandomRange_3_10_Min,
        Fixed_3_Min,
        Fixed_5_Min,
        Fixed_10_Min,
        ManualOnly
    }

    /// <summary>
    /// The button whose triple tap infects, bursts or returns; X and Y are on the left hand.
    /// </summary>
    public enum ParasiteTriggerButton
    {
        A_Right,
        B_Right,
        X_Left,
        Y_Left
    }

    /// <summary>
    /// How long one parasite form lasts.
    /// </summary>
    public enum ParasiteDurationMode
    {
        Random_30_60_120,
        RandomRange_30_120,
        Fixed_30s,
        Fixed_60s,
        Fixed_120s
    }

    /// <summary>
    /// How a tag is put into a nickname: the tag alone, before the name, or after it.
    /// </summary>
    public enum NicknameMode
    {
        Replace,
        Prefix,
        Suffix
    }

    /// <summary>
    /// Which living player a single infection picks.
    /// </summary>
    public enum TargetSelection
    {
        Random,
        Nearest,
        Farthest,
        LowestHealth,
        LookedAt
    }

    /// <summary>
    /// A set of values written over the settings at once; Custom writes nothing.
    /// </summary>
    public enum SettingsPreset
    {
        Custom,
        Gentle,
        Classic,
        TheThing,
        CadaverBloom,
        Maneater,
        Nightmare
    }

    /// <summary>
    /// The self-infection life cycle: a plain timer, a baby that grows up, or crowd pressure.
    /// </summary>
    public enum ParasiteStyle
    {
        Regular,
        Maneater,
        CadaverBloom
    }

    /// <summary>
    /// What lets the Maneater baby's chance to grow up count.
    /// </summary>
    public enum ManeaterTrigger
    {
        Random,
        WhenUpset,
        WhenAlone
    }

    /// <summary>
    /// Which roar and paranoia clips may play: custom .wav files, the game's creature clips, or
    /// both.
    /// </summary>
    public enum SpookySoundSource
    {
        CustomAndGame,
        CustomOnly,
        GameOnly
    }

    /// <summary>
    /// The kind of networked sound, which tells a receiver where to look for the named clip.
    /// </summary>
    public enum ParasiteSoundKind
    {
        Bloom,
        RoarCustom,
        RoarGameClip,
        Pounce,
        Cry,
        Cough
    }

    /// <summary>
    /// Avatar slots; each number is the index of the slot's saved barcode and title.
    /// </summary>
    public enum AvatarSlot
    {
        Regular = 0,
        ManeaterBaby = 1,
        ManeaterAdult = 2,
        CadaverBloom = 3,
        Before = 4,
        CadaverHost = 5,
        ThingForm = 6,
        GentleForm = 7,
        ClassicForm = 8,
        NightmareForm = 9
    }

    /// <summary>
    /// A snapshot of one remote player that could become a vessel.
    /// </summary>
    public struct VesselCandidate
    {
        /// <summary>
        /// The player's Fusion small id.
        /// </summary>
        public byte Id;
        public string Name;
        public float Health;
        public float MaxHealth;
        public Vector3 Pos;
    }
}
