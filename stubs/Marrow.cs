// Stand-in for the game's Marrow SDK: the player rig (RigManager, Health, PhysicsRig, Hand), the
// controllers whose buttons the host sets, and the asset warehouse of avatar crates.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Health
    {
        public float curr_Health;
        public float max_Health;
    }

    public class Hand : Component
    {
    }

    public class PhysicsRig : Component
    {
        public Transform m_pelvis;
        public Hand leftHand;
        public Hand rightHand;
        public Rigidbody[] selfRbs = new Rigidbody[0];
    }

    public class RigManager : Component
    {
        public Health health;
        public PhysicsRig physicsRig;
        public AvatarCrateReference AvatarCrate { get; private set; }

        /// <summary>
        /// Moves the whole rig so that its feet, the rig's own position, stand at the position given;
        /// with zeroVelocity the rig's own bodies stop.
        /// </summary>
        public void Teleport(Vector3 position, bool zeroVelocity)
        {
            transform.position = position;
            if (zeroVelocity && physicsRig != null)
            {
                foreach (Rigidbody rb in physicsRig.selfRbs)
                {
                    rb.velocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
            }
            Console.WriteLine("[Teleport] " + name + " to " + position);
        }

        /// <summary>
        /// Wears the warehouse's avatar crate of that barcode.
        /// </summary>
        public void SwapAvatarCrate(Barcode barcode, bool useBodyLog = false, Action<bool> callback = null)
        {
            AvatarCrate crate = AssetWarehouse.Instance?.Find(barcode.ID);
            AvatarCrate = new AvatarCrateReference(barcode, crate);
            Console.WriteLine("[Avatar] " + name + " wears " + (crate != null ? crate.Title : "unknown crate") + " (" + barcode.ID + ")");
            callback?.Invoke(crate != null);
        }
    }

    /// <summary>
    /// A controller whose stick and buttons the host sets; "Down" is true for the frame of the
    /// press only.
    /// </summary>
    public class BaseController
    {
        public Vector2 ThumbStick;
        public bool AHeld, ADown, BDown, StickDown;

        public Vector2 GetThumbStickAxis() => ThumbStick;

        public bool GetThumbStickDown() => StickDown;

        public bool GetAButton() => AHeld;

        public bool GetAButtonDown() => ADown;

        public bool GetBButtonDown() => BDown;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id)
        {
            ID = id;
        }

        public string ID { get; }
    }

    public class AvatarCrate
    {
        public string Title { get; set; }
        public Barcode Barcode { get; set; }
    }

    public class AvatarCrateReference
    {
        public AvatarCrateReference(Barcode barcode, AvatarCrate crate)
        {
            Barcode = barcode;
            Crate = crate;
        }

        public Barcode Barcode { get; }
        public AvatarCrate Crate { get; }
    }

    public class AssetWarehouse
    {
        public static AssetWarehouse Instance { get; set; }

        public List<AvatarCrate> Crates { get; } = new List<AvatarCrate>();

        public List<T> GetCrates<T>() where T : AvatarCrate => Crates.FindAll(c => c is T).ConvertAll(c => (T)c);

        internal AvatarCrate Find(string id) => Crates.Find(c => c.Barcode.ID == id);
    }
}
