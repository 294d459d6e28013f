// Stand-in for the game and for MelonLoader's part in running a mod. It loads the mod whose class the
// assembly's MelonInfo attribute names, builds the game's scenes (a menu with a camera; elsewhere the
// HexaBody player rig, a shop stand with a display chainsaw) and the Chainsaw prefab asset, and runs
// Unity's frame loop: 60 frames a second, a physics step every 0.02 s of game time, OnFixedUpdate per
// step and OnUpdate per frame, objects destroyed at the end of each.
using System;
using System.Reflection;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Shared;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameStandIn
{
    public sealed class Game
    {
        public const string RigName = "Hexa4Rig26.10.23";
        private const double FrameTime = 1.0 / 60.0;
        private const double FixedStep = 0.02;

        private readonly MelonMod _mod;
        private double _time;
        private double _fixedTime;

        /// <summary>Starts the game: reads the preferences, creates and initialises the mod, opens the menu.</summary>
        public Game(Assembly modAssembly, string preferencesPath)
        {
            UnityEngine.Object.DestroyAll();
            Physics.Reset();
            Time.time = 0f;
            GameObject.activeScene = default(Scene);
            Prefab = BuildPrefab();

            MelonPreferences.Load(preferencesPath);
            MelonInfoAttribute info = modAssembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null) throw new InvalidOperationException(modAssembly.GetName().Name + " has no MelonInfo attribute");
            _mod = (MelonMod)Activator.CreateInstance(info.Type);
            _mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            _mod.OnInitializeMelon();
            LoadScene("MainMenuScene");
        }

        public GameObject Prefab { get; }
        public string SceneName => GameObject.activeScene.name;
        public Transform Head { get; private set; }
        public Transform LeftHand { get; private set; }
        public Transform RightHand { get; private set; }
        public HVRHandGrabber LeftGrabber { get; private set; }
        public HVRHandGrabber RightGrabber { get; private set; }
        public HVRController LeftController { get; private set; }
        public HVRController RightController { get; private set; }

        /// <summary>Unloads the current scene's objects, builds the named one and tells the mod.</summary>
        public void LoadScene(string name)
        {
            foreach (GameObject g in UnityEngine.Object.AllOf<GameObject>())
                if (g.scene.name != null && g.transform.parent == null) UnityEngine.Object.DestroyNow(g);
            UnityEngine.Object.DestroyDue();
            LeftHand = RightHand = null;
            LeftGrabber = RightGrabber = null;
            LeftController = RightController = null;
            GameObject.activeScene = new Scene(name);
            bool menu = name == "MainMenuScene" || name == "IntroScene";
            if (menu)
            {
                Head = NewObject("Main Camera", null, new Vector3(0f, 1.6f, 0f)).transform;
                Head.gameObject.tag = "MainCamera";
                Head.gameObject.AddComponent<Camera>();
            }
            else
            {
                SpawnRig();
                GameObject stand = NewObject("ShopStand", null, new Vector3(2f, 0f, 3f));
                GameObject display = UnityEngine.Object.Instantiate(Prefab);
                display.name = "Chainsaw";
                display.transform.SetParent(stand.transform, false);
                display.transform.localPosition = new Vector3(0f, 1f, 0f);
            }
            _mod.OnSceneWasLoaded(name == "MainMenuScene" ? 0 : name == "IntroScene" ? 1 : 2, name);
        }

        /// <summary>Puts the player rig into the current scene, as the game does on entering play.</summary>
        public void SpawnRig()
        {
            GameObject rig = NewObject(RigName, null, Vector3.zero);
            rig.AddComponent<Collider>();
            HVRHexaBodyInputs inputs = rig.AddComponent<HVRHexaBodyInputs>();
            GameObject body = NewObject("HexaBody", rig.transform, Vector3.zero);
            GameObject pelvis = NewObject("PlayerHexaPelvis", body.transform, new Vector3(0f, 0.95f, 0f));
            pelvis.AddComponent<Collider>();
            pelvis.AddComponent<Rigidbody>();
            LeftHand = Hand("Physics LeftHand", rig.transform, -0.3f, out HVRHandGrabber left);
            RightHand = Hand("Physics RightHand", rig.transform, 0.3f, out HVRHandGrabber right);
            LeftGrabber = left;
            RightGrabber = right;
            LeftController = inputs.LeftController = NewObject("LeftController", rig.transform, Vector3.zero).AddComponent<HVRController>();
            RightController = inputs.RightController = NewObject("RightController", rig.transform, Vector3.zero).AddComponent<HVRController>();
            GameObject cam = NewObject("Camera", rig.transform, new Vector3(0f, 1.65f, 0f));
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>().stereoTargetEye = StereoTargetEyeMask.Both;
            Head = cam.transform;
        }

        private static Transform Hand(string name, Transform rig, float x, out HVRHandGrabber grabber)
        {
            GameObject hand = NewObject(name, rig, new Vector3(x, 1.1f, 0.4f));
            grabber = hand.AddComponent<HVRHandGrabber>();
            hand.AddComponent<Collider>();
            hand.AddComponent<Rigidbody>();
            return hand.transform;
        }

        /// <summary>Runs the frame loop for that many seconds of game time.</summary>
        public void Wait(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int frame = 0; frame < frames; frame++)
            {
                _time += FrameTime;
                Time.deltaTime = (float)FrameTime;
                // During OnFixedUpdate, Time.time here still holds the last frame's value and
                // Time.deltaTime the frame length, unlike Unity, where Time.time read inside
                // FixedUpdate gives the fixed-step time and Time.deltaTime gives fixedDeltaTime.
                while (_fixedTime + FixedStep <= _time + 1e-9)
                {
                    _fixedTime += FixedStep;
                    Time.fixedDeltaTime = (float)FixedStep;
                    _mod.OnFixedUpdate();
                    UnityEngine.Object.DestroyDue();
                }
                Time.time = (float)_time;
                _mod.OnUpdate();
                UnityEngine.Object.DestroyDue();
            }
        }

        /// <summary>Quits: the mod shuts down and the preferences are saved.</summary>
        public void Quit()
        {
            _mod.OnDeinitializeMelon();
            UnityEngine.Object.DestroyDue();
            MelonPreferences.Save();
        }

        private static GameObject NewObject(string name, Transform parent, Vector3 localPosition)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPosition;
            return g;
        }

        /// <summary>The Chainsaw prefab, an asset in no scene, built as the game's is laid out.</summary>
        private static GameObject BuildPrefab()
        {
            GameObject saw = NewObject("Chainsaw", null, Vector3.zero);
            saw.AddComponent<HVRGrabbable>();
            saw.AddComponent<Rigidbody>();
            ChainsawManager mgr = saw.AddComponent<ChainsawManager>();
            mgr.chainsawStartSound = new AudioClip("chainsaw_start", 1.5f);
            mgr.chainsawStopSound = new AudioClip("chainsaw_stop", 1.2f);
            mgr.chainsawIdle = new AudioClip("chainsaw_idle", 2f);
            mgr.chainsawRevved = new AudioClip("chainsaw_revved", 2f);
            mgr.audioSourceA = Source(saw, mgr.chainsawIdle);
            mgr.audioSourceB = Source(saw, mgr.chainsawRevved);
            mgr.smokeParticleSystem = NewObject("Smoke", saw.transform, new Vector3(0f, 0.1f, -0.1f)).AddComponent<ParticleSystem>();
            Part(saw, "Body", new Vector3(0f, 0f, -0.1f));
            Part(saw, "Bar", new Vector3(0f, 0f, 0.25f));
            Part(saw, "ChainsawChain", new Vector3(0f, 0f, 0.25f));
            GameObject handle = NewObject("PullStartHandle", saw.transform, new Vector3(0f, 0.12f, -0.2f));
            handle.AddComponent<HVRGrabbable>();
            handle.AddComponent<Rigidbody>();
            handle.AddComponent<ConfigurableJoint>();
            handle.AddComponent<PullStartHandleManager>();
            handle.AddComponent<Collider>();
            NewObject("CableEndPoint", handle.transform, new Vector3(0f, 0f, 0.02f));
            NewObject("PullStartCable", saw.transform, new Vector3(0f, 0.12f, -0.15f)).AddComponent<LineRenderer>();
            return saw;
        }

        private static AudioSource Source(GameObject saw, AudioClip clip)
        {
            AudioSource source = saw.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            return source;
        }

        private static void Part(GameObject saw, string name, Vector3 localPosition)
        {
            GameObject part = NewObject(name, saw.transform, localPosition);
            part.AddComponent<MeshRenderer>();
            part.AddComponent<Collider>();
        }
    }
}
