// The example host: it plays MelonLoader's part (creates the mod from its MelonInfo, calls its
// lifecycle) and the game's (a level with a floor, the local rig, avatar crates, creature clips,
// controllers, BoneMenu, hooks and a LabFusion lobby), through the stand-ins in stubs/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace MonsterParasite.Example
{
    /// <summary>
    /// One Host owns one world. The constructor resets the shared static state (menu root, hooks,
    /// lobby, preferences, warehouse, Player), so only the newest Host is live. Calls go:
    /// constructor, Start, then any mix of Frame, Wait and the command methods, then Quit. Frame
    /// calls the mod, so Start must come before any frame.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Game time per frame; one fixed update runs per frame.
        /// </summary>
        public const float FrameTime = 0.05f;

        /// <summary>
        /// Keyed by name ignoring case, so "Bob" and "bob" are one player; joining an existing name
        /// overwrites its entry.
        /// </summary>
        private readonly Dictionary<string, NetworkPlayer> _remotes = new Dictionary<string, NetworkPlayer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same case-insensitive rule applies to props, keyed by the name given to PlaceProp.
        /// </summary>
        private readonly Dictionary<string, GameObject> _props = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// What each hand holds: Grab sets it, and Release reads it and clears it.
        /// </summary>
        private readonly Dictionary<Hand, GameObject> _held = new Dictionary<Hand, GameObject>();

        public MelonMod Mod { get; private set; }
        public RigManager Rig { get; private set; }

        /// <summary>
        /// A new world: the game folder's saved preferences, a floor, the local rig wearing the
        /// first avatar crate, and the game's creature clips.
        /// </summary>
        public Host(string gameDir)
        {
            UnityEngine.Object.ClearScene();
            // Loading a world takes a while: what happened in the last one has settled.
            Time.time += 10f;
            Time.unscaledTime += 10f;
            // Page.Root, the hooks and the lobby are static. Without this reset, a second Host
            // would keep the menu pages, hook handlers and open lobby of the mod instance before
            // it, and old handlers would run alongside new ones.
            Page.Root.RemoveAll();
            Hooking.OnLevelLoaded = null;
            Hooking.OnGrabObject = null;
            Hooking.OnReleaseObject = null;
            if (Lobby.IsOpen) Lobby.Close();
            LocalPlayer.Username = "Player";
            if (LocalPlayer.Nickname != "") LocalPlayer.Nickname = "";
            // This must come before Load, because the preferences file is found under this folder,
            // at gameDir/UserData/MelonPreferences.cfg.
            MelonEnvironment.GameRootDirectory = gameDir;
            MelonPreferences.Load();

            AssetWarehouse.Instance = new AssetWarehouse();
            foreach (string title in new[] { "Human", "Monster", "Baby", "Bloated Host", "Crawler" })
            {
                // Barcodes drop the spaces of the title, so "Bloated Host" gets
                // "Example.Avatar.BloatedHost"; these are the strings BuildRig and SetAvatar are
                // given.
                string id = "Example.Avatar." + title.Replace(" ", "");
                AssetWarehouse.Instance.Crates.Add(new AvatarCrate { Title = title, Barcode = new Barcode(id) });
            }
            // The level's floor: its top is at height 0.
            GameObject floor = new GameObject("Floor");
            // The floor is 200 by 200 m and 1 m thick, centred 0.5 m down, so it spans -100 to 100
            // on x and z.
            floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            foreach (string clip in new[] { "Null_Body_Aggro_01", "Crablet_Attack", "Ford_Hey_Over_Here", "Cultist_Death", "Music_Level", "Wind_Ambience" })
            {
                // 11025 samples at 22050 Hz on one channel make each clip half a second long; the
                // returned clip is not kept here.
                AudioClip.Create(clip, 11025, 1, 22050, false);
            }

            // The local rig stands at the origin in the Human crate. The Player fields are filled
            // only after it is built, since they point into it.
            Rig = BuildRig("Player", Vector3.zero, "Example.Avatar.Human", out Transform head);
            Player.RigManager = Rig;
            Player.PhysicsRig = Rig.physicsRig;
            Player.Head = head;
            Player.LeftController = new BaseController();
            Player.RightController = new BaseController();
        }

        /// <summary>
        /// Builds the rig for both local and remote players. The root sits at the feet with a
        /// PhysicsRig child, and under that are a pelvis 1 m up with a 0.4 by 0.6 by 0.3 box, a
        /// head 1.7 m up, and hands 1.2 m up, 0.3 m to each side and 0.3 m along z. Health starts
        /// at 100 of 100. The head gets neither collider nor body, so selfRbs lists only the pelvis
        /// and the hands.
        /// </summary>
        private static RigManager BuildRig(string name, Vector3 feet, string avatar, out Transform head)
        {
            GameObject root = new GameObject(name);
            root.transform.position = feet;
            RigManager rig = root.AddComponent<RigManager>();
            rig.health = new Health { curr_Health = 100f, max_Health = 100f };
            GameObject physics = Child("PhysicsRig", root, Vector3.zero);
            rig.physicsRig = physics.AddComponent<PhysicsRig>();
            GameObject pelvis = Child("Pelvis", physics, new Vector3(0f, 1f, 0f));
            pelvis.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.6f, 0.3f);
            head = Child("Head", physics, new Vector3(0f, 1.7f, 0f)).transform;
            GameObject left = Child("LeftHand", physics, new Vector3(-0.3f, 1.2f, 0.3f));
            GameObject right = Child("RightHand", physics, new Vector3(0.3f, 1.2f, 0.3f));
            rig.physicsRig.m_pelvis = pelvis.transform;
            rig.physicsRig.leftHand = left.AddComponent<Hand>();
            rig.physicsRig.rightHand = right.AddComponent<Hand>();
            rig.physicsRig.selfRbs = new[] { pelvis.AddComponent<Rigidbody>(), left.AddComponent<Rigidbody>(), right.AddComponent<Rigidbody>() };
            rig.SwapAvatarCrate(new Barcode(avatar));
            return rig;
        }

        /// <summary>
        /// Sets the parent first, then the world position as the parent's position plus the offset
        /// along world axes, ignoring any parent rotation. A parent at (0,0,5) with offset (0,1,0)
        /// puts the child at (0,1,5).
        /// </summary>
        private static GameObject Child(string name, GameObject parent, Vector3 offset)
        {
            GameObject go = new GameObject(name);
            go.transform.parent = parent.transform;
            go.transform.position = parent.transform.position + offset;
            return go;
        }

        /// <summary>
        /// Loads the mod as MelonLoader does, then the first level.
        /// </summary>
        public void Start()
        {
            // Reads the mod assembly's MelonInfo and creates its SystemType with the parameterless
            // constructor. With no such attribute, info is null and the next line throws
            // NullReferenceException.
            MelonInfoAttribute info = typeof(MonsterParasiteMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            // Initialising before the first level lets the mod subscribe to OnLevelLoaded first;
            // raised earlier, the ?. call would reach no handler.
            Mod.OnInitializeMelon();
            LoadLevel("Example Level");
        }

        /// <summary>
        /// The barcode is "Example.Level." plus the title without spaces: "Example Level" gives
        /// "Example.Level.ExampleLevel". With no subscriber, the call does nothing.
        /// </summary>
        public void LoadLevel(string title) => Hooking.OnLevelLoaded?.Invoke(new LevelInfo { title = title, barcode = "Example.Level." + title.Replace(" ", "") });

        /// <summary>
        /// One frame sets both deltas to FrameTime, moves both clocks on by it, then runs exactly
        /// one OnFixedUpdate before OnUpdate. The one-frame Down flags are cleared only after both
        /// have run, so the mod sees each press in one fixed update and one update. AHeld and the
        /// stick are left as set.
        /// </summary>
        public void Frame()
        {
            Time.unscaledDeltaTime = FrameTime;
            Time.fixedDeltaTime = FrameTime;
            Time.time += FrameTime;
            Time.unscaledTime += FrameTime;
            Mod.OnFixedUpdate();
            Mod.OnUpdate();
            foreach (BaseController c in new[] { Player.LeftController, Player.RightController })
            {
                c.ADown = c.BDown = c.StickDown = false;
            }
        }

        public void Wait(float seconds)
        {
            // Runs whole frames until at least the given time has passed, rounding up: Wait(0.12)
            // runs 3 frames (t = 0, 0.05, 0.1), and zero or less runs none. The 1e-4 margin keeps
            // float drift in t from adding a frame, so Wait(1) runs 20 frames, not 21.
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime) Frame();
        }

        /// <summary>
        /// Presses a button for one frame (A, B, X, Y, LS, RS), or holds it for the seconds given.
        /// </summary>
        public void Press(string button, float holdSeconds = 0f)
        {
            string b = button.ToUpperInvariant();
            // X, Y and LS belong to the left controller; everything else, unknown names included,
            // goes to the right. X is read through the same A fields as A.
            BaseController c = b == "X" || b == "Y" || b == "LS" ? Player.LeftController : Player.RightController;
            // Runs at least one frame, otherwise the hold rounded to whole frames: 0.5 s gives 10,
            // while 0.02 s rounds to 0 and becomes 1.
            int frames = Math.Max(1, (int)Math.Round(holdSeconds / FrameTime));
            for (int i = 0; i < frames; i++)
            {
                bool first = i == 0;
                // Down flags are true on the first frame only and AHeld on every frame, so holding
                // A or X reads as a press, then a hold. B, Y and the sticks have no held flag
                // here, so holding them is one press followed by idle frames. An unknown button
                // throws on the first pass, before any frame runs.
                if (b == "A" || b == "X") { c.AHeld = true; c.ADown = first; }
                else if (b == "B" || b == "Y") c.BDown = first;
                else if (b == "LS" || b == "RS") c.StickDown = first;
                else throw new ArgumentException("no button " + button);
                Frame();
            }
            // Cleared after the last frame, so the mod saw A held through every one of them.
            c.AHeld = false;
        }

        /// <summary>
        /// Only the left stick is driven, and the value stays across frames until the next call.
        /// </summary>
        public void Stick(float x, float y) => Player.LeftController.ThumbStick = new Vector2(x, y);

        public void Look(Vector3 direction) => Player.Head.forward = direction;

        public void MoveTo(Vector3 feet) => Rig.transform.position = feet;

        // ---- BoneMenu --------------------------------------------------------------------

        /// <summary>
        /// The element at a path from the "Monster Parasite" page, "Page > Element"; each step is
        /// an exact name or else the first name that starts with it.
        /// </summary>
        public Element Find(string path)
        {
            // Starts at the link named "Monster Parasite" on the root page; if the mod has not
            // created it, First throws InvalidOperationException.
            Page page = ((PageLinkElement)Page.Root.Elements.First(e => e.ElementName == "Monster Parasite")).LinkedPage;
            Element found = null;
            foreach (string step in path.Split('>').Select(s => s.Trim()))
            {
                // page turns null once a step lands on an element that is not a page link, so a
                // later step reports that element. On the first step page is never null, so found
                // is always set before it is read here.
                if (page == null) throw new ArgumentException(found.ElementName + " is not a page");
                // An exact name wins over a prefix. The prefix test is case-sensitive and takes
                // the first match in page order, so "Settings > Sp" picks the first element on
                // Settings whose name starts with "Sp".
                found = page.Elements.FirstOrDefault(e => e.ElementName == step)
                    ?? page.Elements.FirstOrDefault(e => e.ElementName.StartsWith(step, StringComparison.Ordinal))
                    ?? throw new ArgumentException("no element \"" + step + "\" on page " + page.Name);
                page = (found as PageLinkElement)?.LinkedPage;
            }
            return found;
        }

        public void Tap(string path)
        {
            Element e = Find(path);
            e.Press();
            // Printed after Press, so a toggle shows its new value; elements with no shown value
            // print the name alone.
            Console.WriteLine("[Menu] " + e.ElementName + (e.Shown != null ? " = " + e.Shown : ""));
        }

        public void Step(string path, int direction)
        {
            // The cast throws InvalidCastException when the path ends on anything but a number
            // element.
            NumberElement e = (NumberElement)Find(path);
            e.Step(direction);
            Console.WriteLine("[Menu] " + e.ElementName + " = " + e.Shown);
        }

        public string MenuText(string path = null)
        {
            StringBuilder sb = new StringBuilder();
            // With no path, the mod's own page is printed; otherwise the path must end on a page
            // link, or the cast throws InvalidCastException.
            Page page = path == null
                ? ((PageLinkElement)Page.Root.Elements.First(e => e.ElementName == "Monster Parasite")).LinkedPage
                : ((PageLinkElement)Find(path)).LinkedPage;
            AppendPage(sb, page, "");
            return sb.ToString();
        }

        /// <summary>
        /// Works depth-first: each page link prints as its name in brackets, followed by its page's
        /// elements two spaces further in. Other elements print as "name = shown", or as the name
        /// alone.
        /// </summary>
        private static void AppendPage(StringBuilder sb, Page page, string indent)
        {
            foreach (Element e in page.Elements)
            {
                if (e is PageLinkElement link)
                {
                    sb.AppendLine(indent + "[" + e.ElementName + "]");
                    AppendPage(sb, link.LinkedPage, indent + "  ");
                }
                else sb.AppendLine(indent + e.ElementName + (e.Shown != null ? " = " + e.Shown : ""));
            }
        }

        // ---- Lobby -----------------------------------------------------------------------

        public void OpenLobby() => Lobby.Open();

        public NetworkPlayer Join(string name, Vector3 feet)
        {
            // Remote rigs always start in the Human crate, and the head from BuildRig is not
            // needed.
            NetworkPlayer p = Lobby.Join(name, BuildRig(name, feet, "Example.Avatar.Human", out _));
            _remotes[name] = p;
            return p;
        }

        /// <summary>
        /// An unknown name throws ArgumentException, which the command loop prints.
        /// </summary>
        public NetworkPlayer Remote(string name) => _remotes.TryGetValue(name, out NetworkPlayer p) ? p : throw new ArgumentException("no player " + name);

        public void Leave(string name)
        {
            // The name must be joined; otherwise Remote throws before anything changes.
            NetworkPlayer p = Remote(name);
            _remotes.Remove(name);
            Lobby.Leave(p);
            UnityEngine.Object.Destroy(p.RigRefs.RigManager.gameObject);
        }

        public void Move(string name, Vector3 feet) => Remote(name).RigRefs.RigManager.transform.position = feet;

        /// <summary>
        /// Sets a remote player's health, or the local player's for "me".
        /// </summary>
        public void SetHealth(string name, float health)
        {
            // "me" in any case picks the local rig. Health prints in invariant culture with at
            // most one decimal: 57.5 prints as 57.5, and 100 as 100.
            RigManager rig = name.Equals("me", StringComparison.OrdinalIgnoreCase) ? Rig : Remote(name).RigRefs.RigManager;
            rig.health.curr_Health = health;
            Console.WriteLine("[Health] " + rig.name + " " + health.ToString("0.#", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Dresses a remote player, or the local player for "me", in the crate of that barcode.
        /// </summary>
        public void SetAvatar(string name, string barcode)
        {
            RigManager rig = name.Equals("me", StringComparison.OrdinalIgnoreCase) ? Rig : Remote(name).RigRefs.RigManager;
            rig.SwapAvatarCrate(new Barcode(barcode));
        }

        /// <summary>
        /// Hands in an FX message as if the named player (or any other) had sent it.
        /// </summary>
        public void Receive(string from, string text)
        {
            // A joined player's own small id is used, and any other name goes in under the fixed
            // id 200. The text is sent as UTF-8 bytes on the "MonsterParasite.FX" channel.
            byte id = _remotes.TryGetValue(from, out NetworkPlayer p) ? p.PlayerID.SmallID : (byte)200;
            Lobby.Receive(id, "MonsterParasite.FX", Encoding.UTF8.GetBytes(text));
        }

        // ---- Hands and props -------------------------------------------------------------

        public void PlaceProp(string name, Vector3 position)
        {
            GameObject prop = new GameObject(name);
            prop.transform.position = position;
            // A half-metre cube with a body, so Release can throw it.
            prop.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            prop.AddComponent<Rigidbody>();
            _props[name] = prop;
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary.
        /// </summary>
        public Rigidbody PropBody(string name) => _props[name].GetComponent<Rigidbody>();

        /// <summary>
        /// Any side starting with l, in either case ("left", "L"), is the left hand; everything
        /// else is the right.
        /// </summary>
        private Hand HandOf(string side) => side.StartsWith("l", StringComparison.OrdinalIgnoreCase) ? Rig.physicsRig.leftHand : Rig.physicsRig.rightHand;

        /// <summary>
        /// Grabs a prop, or a remote player by the pelvis.
        /// </summary>
        public void Grab(string side, string target)
        {
            // Props are looked up before players, so a prop and a player of the same name resolve
            // to the prop; a player is held by the pelvis object. The hand's entry is recorded
            // before the hook runs, replacing anything it held.
            GameObject obj = _props.TryGetValue(target, out GameObject prop) ? prop : Remote(target).RigRefs.RigManager.physicsRig.m_pelvis.gameObject;
            _held[HandOf(side)] = obj;
            Console.WriteLine("[Hand] " + side + " grabs " + target);
            Hooking.OnGrabObject?.Invoke(obj, HandOf(side));
        }

        /// <summary>
        /// Lets go, throwing what the hand holds at the velocity given.
        /// </summary>
        public void Release(string side, Vector3 throwVelocity)
        {
            Hand hand = HandOf(side);
            // The velocity goes only to a held object with a Rigidbody, a thrown player's pelvis
            // included. The release hook runs even when the hand held nothing.
            if (_held.TryGetValue(hand, out GameObject obj))
            {
                Rigidbody rb = obj.GetComponent<Rigidbody>();
                if (rb != null) rb.velocity = throwVelocity;
                _held.Remove(hand);
            }
            Console.WriteLine("[Hand] " + side + " lets go");
            Hooking.OnReleaseObject?.Invoke(hand);
        }

        public string Status()
        {
            StringBuilder sb = new StringBuilder();
            // Invariant culture keeps decimals with a dot. A rig with no crate, or a crate with no
            // barcode, prints an empty avatar field.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "time {0:0.00} s | me at {1} hp {2:0.#} | avatar {3} | nickname \"{4}\"",
                Time.time, Rig.transform.position, Rig.health.curr_Health, Rig.AvatarCrate?.Barcode?.ID, FusionBridge.GetNickname()));
            // Relies on the pelvis having a Rigidbody, which BuildRig always adds.
            sb.AppendLine("pelvis velocity " + Rig.physicsRig.m_pelvis.GetComponent<Rigidbody>().velocity);
            foreach (var kv in _remotes)
            {
                RigManager r = kv.Value.RigRefs.RigManager;
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} at {1} hp {2:0.#} | velocity {3}", kv.Key, r.transform.position, r.health.curr_Health,
                    r.physicsRig.m_pelvis.GetComponent<Rigidbody>().velocity));
            }
            foreach (var kv in _props) sb.AppendLine("prop " + kv.Key + " at " + kv.Value.transform.position + " | velocity " + kv.Value.GetComponent<Rigidbody>().velocity);
            return sb.ToString();
        }

        /// <summary>
        /// Only calls the mod's OnDeinitializeMelon; nothing is saved or cleared here.
        /// </summary>
        public void Quit() => Mod.OnDeinitializeMelon();
    }
}
