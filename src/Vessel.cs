/*
 * A plain mutable record with public fields for one vessel's identity, alive state, timers, last
 * position, avatar barcode and stage, and no methods.
 */
using MelonLoader;
using BoneLib;
using UnityEngine;
using LabFusion.Network;

namespace MonsterParasite
{
    public class Vessel
    {
        /// <summary>
        /// Being a byte, Id can take at most 256 distinct values, from 0 to 255.
        /// </summary>
        public byte Id;
        public string Name;
        public bool WasAlive;
        public float DeadTimer;
        // Aura tracking
        public float InfectedAt;
        public float NextAuraTime;
        public UnityEngine.Vector3 LastPos;
        public string AvatarBarcode;
        public int Stage;
        public float NextAvatarCheck;
    }
}
