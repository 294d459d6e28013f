/*
 * Turns a button press or a pulled chest starter into three working chainsaws: copies of an
 * in-game chainsaw prefab slide out along each hand and in front of the camera, then follow those
 * anchors until they are put away. OnSceneWasLoaded clears everything and binds the player rig.
 * OnUpdate retries binding and the prefab search, reads controller input, fades audio and a red
 * camera overlay, and drives the starter. OnFixedUpdate moves the saws. A single mode field (off,
 * on, retracting) is shared by all of these: SpawnAll sets it to on, RetractAll sets it to
 * retracting, and OnFixedUpdate returns it to off once all three saws have been destroyed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

[assembly: MelonInfo(typeof(DenjiChainsaws.Core), "Denji Chainsaws", "0.3.0", null)]

namespace DenjiChainsaws
{
    /// <summary>
    /// MelonLoader calls the overrides below. All state is in instance fields, except the static
    /// _dumpedProbe flag.
    /// </summary>
    public class Core : MelonMod
    {
        /// <summary>
        /// Bind first looks up this exact object name. If that fails, FindRigByPrefix accepts any
        /// transform whose name begins with "Hexa4Rig", ignoring case.
        /// </summary>
        private const string RigName = "Hexa4Rig26.10.23";
        /// <summary>
        /// These are exact object names, and FindDeep searches for them at any depth under the rig,
        /// including inactive children.
        /// </summary>
        private const string LeftHandPath = "Physics LeftHand";
        private const string RightHandPath = "Physics RightHand";
        /// <summary>
        /// SoundDir puts this subfolder beside the mod assembly, or under
        /// Application.persistentDataPath if the assembly location is unavailable.
        /// </summary>
        private const string SoundFolder = "DenjiChainsawSounds";

        /// <summary>
        /// The hand offsets are in the anchor's local space and are applied as anchorRotation *
        /// offset. The rotations are multiplied onto the anchor rotation. The head saw reuses
        /// RotRight but takes its offset from the HeadOffset preferences.
        /// </summary>
        private static readonly Vector3 OffsetRight = new Vector3(0f, 0.06f, -0.03f);
        private static readonly Vector3 OffsetLeft = new Vector3(0f, -0.14f, -0.03f);
        private static readonly Quaternion RotRight = Quaternion.Euler(0f, 180f, 90f);
        private static readonly Quaternion RotLeft = Quaternion.Euler(0f, 180f, -90f);
        /// <summary>
        /// Each saw starts 0.4 m behind its target along the anchor's forward axis and closes that
        /// gap over 0.15 s. With a 0.02 s fixed step, progress rises by 0.02 / 0.15 ≈ 0.133 per
        /// step, so a saw is fully out after 8 steps.
        /// </summary>
        private const float DeployDistance = 0.4f;
        private const float DeployDuration = 0.15f;
        /// <summary>
        /// UpdateSaw uses LerpSpeed * dt as the interpolation factor. At dt 0.02 that is 1.68,
        /// which Lerp and Slerp clamp to 1, so the saw reaches the goal every step unless a cap
        /// applies. The caps are MaxSpeed * dt = 1.68 m and MaxAngularSpeed * dt = 108 degrees per
        /// step.
        /// </summary>
        private const float LerpSpeed = 84f;
        private const float MaxSpeed = 84f;
        private const float MaxAngularSpeed = 5400f;
        /// <summary>
        /// While no prefab is known, FindPrefab runs again every 2 s.
        /// </summary>
        private const float SearchInterval = 2f;

        /// <summary>
        /// Off means no saws exist. On means the saws follow their anchors. Retract means the saws
        /// slide back and each one is destroyed when its progress reaches 0; after that,
        /// OnFixedUpdate switches to Off.
        /// </summary>
        private const int ModeOff = 0;
        private const int ModeOn = 1;
        private const int ModeRetract = 2;

        /// <summary>
        /// OnInitializeMelon creates these entries, and every read goes through .Value. _cfgVer
        /// records which migration steps have already overwritten the stored values.
        /// </summary>
        private MelonPreferences_Category _cfg;
        private MelonPreferences_Entry<float> _volIdle;
        private MelonPreferences_Entry<float> _volRev;
        private MelonPreferences_Entry<float> _volStart;
        private MelonPreferences_Entry<float> _volStop;
        private MelonPreferences_Entry<float> _headX;
        private MelonPreferences_Entry<float> _headY;
        private MelonPreferences_Entry<float> _headZ;
        private MelonPreferences_Entry<float> _headPitch;
        private MelonPreferences_Entry<float> _headYaw;
        private MelonPreferences_Entry<float> _headRoll;
        private MelonPreferences_Entry<float> _headScale;
        private MelonPreferences_Entry<float> _handScale;
        private MelonPreferences_Entry<bool> _movieSounds;
        private MelonPreferences_Entry<float> _voiceVolume;
        private MelonPreferences_Entry<bool> _starterEnabled;
        private MelonPreferences_Entry<float> _starterOut;
        private MelonPreferences_Entry<float> _starterDown;
        private MelonPreferences_Entry<float> _starterPull;
        private MelonPreferences_Entry<float> _starterScale;
        private MelonPreferences_Entry<float> _starterDelay;
        private MelonPreferences_Entry<bool> _tintEnabled;
        private MelonPreferences_Entry<bool> _bloodEnabled;
        private MelonPreferences_Entry<float> _bloodAmount;
        private MelonPreferences_Entry<float> _tintIntensity;
        private MelonPreferences_Entry<int> _cfgVer;

        /// <summary>
        /// Bind fills these rig references and CleanupAll clears them. Code that uses them checks
        /// each one for null, so a rig that is found without hands or inputs turns those features
        /// off and nothing else.
        /// </summary>
        private Transform _rig;
        private HVRHexaBodyInputs _inputs;
        private HVRHandGrabber _leftGrabber;
        private HVRHandGrabber _rightGrabber;
        private Transform _leftHand;
        private Transform _rightHand;
        private Camera _cam;

        /// <summary>
        /// FindPrefab sets this. The object is the template for every saw and also supplies the
        /// PullStartHandle and PullStartCable children used to build the starter.
        /// </summary>
        private GameObject _prefab;
        private Saw _leftSaw;
        private Saw _rightSaw;
        private Saw _headSaw;

        /// <summary>
        /// _rev holds the trigger state last pushed to the saws, so a state is only applied when it
        /// changes. _wasTogglePressed holds last frame's button state for edge detection. The three
        /// timers count down in seconds and trigger a retry when they reach zero.
        /// </summary>
        private int _mode;
        private bool _rev;
        private bool _wasTogglePressed;
        private float _bindTimer;
        private float _searchTimer;
        private float _camTimer;

        /// <summary>
        /// Three AudioSources share one GameObject: a looping idle source, a looping rev source,
        /// and a one-shot source for the start and stop clips. CleanupAll does not reset
        /// _movieLoaded or _voiceReady, so the voice is set up once per mod lifetime.
        /// </summary>
        private GameObject _audioGo;
        private AudioSource _idleAudio;
        private AudioSource _revAudio;
        private AudioSource _oneShot;
        private AudioClip _startClip;
        private AudioClip _stopClip;
        private bool _voiceReady;
        private bool _movieLoaded;
        /// <summary>
        /// This is the chest starter's state. _starterGrip stores the handle's rotation relative to
        /// the holding hand at the moment of the grab. _starterTried limits building to one attempt
        /// per scene. _pulled and _pullTimer turn a long enough pull into one deploy after a delay.
        /// </summary>
        private Transform _starterAnchor;
        private Transform _starterHandle;
        private Transform _cableStart;
        private Rigidbody _starterRb;
        private HVRGrabbable _starterGrab;
        private LineRenderer _starterCable;
        private Transform _cableEnd;
        private Transform _starterHand;
        private Quaternion _starterGrip;
        private bool _starterTried;
        private bool _starterHeld;
        private bool _pulled;
        private float _pullTimer;
        private Quaternion _starterBaseRot;
        private Vector3 _starterBasePos;
        /// <summary>
        /// UpdateAudio counts both delays down. The voice plays when _voiceDelay crosses zero, and
        /// the engine loops stay silent while _engineDelay is above zero.
        /// </summary>
        private float _voiceDelay;
        private float _engineDelay;
        /// <summary>
        /// CacheRigColliders refills this list just before saws are spawned and before the starter
        /// is built. IgnoreRigCollisions and BuildStarter read it to keep those objects from
        /// colliding with the player's body.
        /// </summary>
        private readonly List<Collider> _rigColliders = new List<Collider>();

        /// <summary>
        /// This is the red overlay: a quad parented to the camera whose material alpha is eased
        /// toward a target every frame.
        /// </summary>
        private GameObject _tintGo;
        private MeshRenderer _tintRenderer;
        private Material _tintMat;
        private Material _bloodMat;
        private float _tintAlpha;
        /// <summary>
        /// Because this flag is static and never reset, DumpProbe logs only once per process,
        /// whatever happens to scenes.
        /// </summary>
        private static bool _dumpedProbe;
        public override void OnInitializeMelon()
        {
            _cfg = MelonPreferences.CreateCategory("DenjiChainsaws", "Denji Chainsaws");
            _volIdle = _cfg.CreateEntry("IdleVolume", 1.0f, "Громкость холостого хода");
            _volRev = _cfg.CreateEntry("RevVolume", 0.6f, "Громкость газа");
            _volStart = _cfg.CreateEntry("StartVolume", 0.5f, "Громкость запуска пилы");
            _volStop = _cfg.CreateEntry("StopVolume", 0.8f, "Громкость остановки");
            _headX = _cfg.CreateEntry("HeadOffsetX", 0f, "Пила на голове: сдвиг вправо");
            _headY = _cfg.CreateEntry("HeadOffsetY", 0.05f, "Пила на голове: сдвиг вверх");
            _headZ = _cfg.CreateEntry("HeadOffsetZ", 0.10f, "Пила на голове: сдвиг вперёд");
            _headPitch = _cfg.CreateEntry("HeadPitch", -22f, "Пила на голове: наклон вверх, градусы");
            _headYaw = _cfg.CreateEntry("HeadYaw", 0f, "Пила на голове: поворот, градусы");
            _headRoll = _cfg.CreateEntry("HeadRoll", 90f, "Пила на голове: крен, градусы");
            _headScale = _cfg.CreateEntry("HeadScale", 1f, "Размер пилы на голове");
            _handScale = _cfg.CreateEntry("HandScale", 1f, "Размер пил на руках");
            _movieSounds = _cfg.CreateEntry("MovieSounds", true, "Фраза Денджи");
            _voiceVolume = _cfg.CreateEntry("VoiceVolume", 0.95f, "Громкость фразы Денджи");
            _starterEnabled = _cfg.CreateEntry("StarterEnabled", true, "Стартер на груди (B только убирает пилы)");
            _starterOut = _cfg.CreateEntry("StarterOut", 0.15f, "Стартер: вынос от тела");
            _starterDown = _cfg.CreateEntry("StarterDown", 0.30f, "Стартер: высота от таза");
            _starterPull = _cfg.CreateEntry("StarterPull", 0.22f, "Стартер: длина выдергивания");
            _starterScale = _cfg.CreateEntry("StarterScale", 1f, "Стартер: размер");
            _starterDelay = _cfg.CreateEntry("StarterDelay", 0.35f, "Стартер: задержка перед выпуском пил");
            _tintEnabled = _cfg.CreateEntry("TintEnabled", true, "Красный экран при включении");
            _bloodEnabled = _cfg.CreateEntry("BloodEnabled", true, "Кровь из рук и головы при выпуске");
            _bloodAmount = _cfg.CreateEntry("BloodAmount", 1f, "Количество крови (множитель)");
            _tintIntensity = _cfg.CreateEntry("TintIntensity", 0.2f, "Красный экран: сила 0-1");
            _cfgVer = _cfg.CreateEntry("ConfigVersion", 1, "Версия конфига");
            // ConfigVersion defaults to 1. Each block runs only when the stored version is below
            // its number; it overwrites the listed values and then raises the version. A new
            // config passes through all four blocks and ends at version 5 with StartVolume 0.8. A
            // config already at 4 only gets the StarterDelay reset.
            if (_cfgVer.Value < 2)
            {
                _headX.Value = 0f;
                _headY.Value = 0.05f;
                _headZ.Value = 0.10f;
                _headPitch.Value = -22f;
                _headRoll.Value = 90f;
                _volStart.Value = 0.5f;
                _cfgVer.Value = 2;
            }
            if (_cfgVer.Value < 3)
            {
                _volStart.Value = 0.8f;
                _cfgVer.Value = 3;
            }
            if (_cfgVer.Value < 4)
            {
                _starterDown.Value = 0.30f;
                _starterOut.Value = 0.15f;
                _cfgVer.Value = 4;
            }
            if (_cfgVer.Value < 5)
            {
                _starterDelay.Value = 0.35f;
                _cfgVer.Value = 5;
            }
            LoggerInstance.Msg("========================================");
            LoggerInstance.Msg("Denji Chainsaws v0.3.0");
            LoggerInstance.Msg("Стартер на груди - выпустить, B / Menu - убрать");
            LoggerInstance.Msg("Курок - дать газу");
            LoggerInstance.Msg("========================================");
        }

        /// <summary>
        /// CleanupAll runs first so that no saw, overlay or starter survives into the new scene.
        /// The menu and intro scenes skip the immediate Bind, but OnUpdate keeps retrying once a
        /// second for as long as _rig is null.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            CleanupAll();
            if (sceneName == "MainMenuScene" || sceneName == "IntroScene") return;
            _bindTimer = 0f;
            Bind();
        }

        public override void OnDeinitializeMelon()
        {
            CleanupAll();
            Mci.Close("denji_voice");
        }

        /// <summary>
        /// The camera is looked up before anything else because the overlay, the audio parent and
        /// the head anchor all use it. The bind retry runs at most once per second. Everything
        /// after the rig check needs a bound rig, and HandleToggle runs before HandleRev so that a
        /// frame that puts the saws away does not push throttle to them.
        /// </summary>
        public override void OnUpdate()
        {
            float dt = Time.deltaTime;
            UpdateCamera();
            if (_rig == null)
            {
                _bindTimer -= dt;
                if (_bindTimer <= 0f)
                {
                    _bindTimer = 1.0f;
                    Bind();
                }
            }
            if (_rig == null) return;
            _searchTimer -= dt;
            if (_prefab == null && _searchTimer <= 0f) { _searchTimer = SearchInterval; FindPrefab(); }
            HandleToggle();
            HandleRev();
            UpdateAudio(dt);
            UpdateTint(dt);
            EnsureStarter();
            UpdateStarter();
        }

        /// <summary>
        /// Saws are moved in the physics step because UpdateSaw drives kinematic rigidbodies with
        /// MovePosition and MoveRotation. UpdateSaw may destroy a saw and clear its field, which is
        /// what the all-null check below depends on.
        /// </summary>
        public override void OnFixedUpdate()
        {
            if (_mode == ModeOff) return;

            float dt = Time.fixedDeltaTime;
            UpdateSaw(_leftSaw, dt);
            UpdateSaw(_rightSaw, dt);
            UpdateSaw(_headSaw, dt);

            if (_mode == ModeRetract && _leftSaw == null && _rightSaw == null && _headSaw == null)
            {
                _mode = ModeOff;
                _rev = false;
            }
        }

        /// <summary>
        /// Bind sets _rig as soon as a rig object is found, even if the inputs, hands or grabbers
        /// are missing. That stops the once-a-second retry in OnUpdate. If the rig has no inputs
        /// component, any instance in the scene is used instead.
        /// </summary>
        private void Bind()
        {
            GameObject rigGo = GameObject.Find(RigName);
            if (rigGo == null)
                rigGo = FindRigByPrefix();
            if (rigGo == null) return;

            _rig = rigGo.transform;
            _inputs = rigGo.GetComponentInChildren<HVRHexaBodyInputs>();
            if (_inputs == null)
                _inputs = UnityEngine.Object.FindObjectOfType<HVRHexaBodyInputs>();

            _leftHand = FindDeep(_rig, LeftHandPath);
            _rightHand = FindDeep(_rig, RightHandPath);
            _leftGrabber = _leftHand != null ? _leftHand.GetComponent<HVRHandGrabber>() : null;
            if (_leftGrabber == null && _leftHand != null)
                _leftGrabber = _leftHand.GetComponentInChildren<HVRHandGrabber>();
            _rightGrabber = _rightHand != null ? _rightHand.GetComponent<HVRHandGrabber>() : null;
            if (_rightGrabber == null && _rightHand != null)
                _rightGrabber = _rightHand.GetComponentInChildren<HVRHandGrabber>();

            LoggerInstance.Msg("rig=" + rigGo.name + " inputs=" + (_inputs != null)
                + " L=" + (_leftHand != null) + " R=" + (_rightHand != null));
        }

        /// <summary>
        /// Runs at most once per second until a camera is cached. It prefers Camera.main, then the
        /// first camera rendering to both eyes, then the first camera of any kind. Unity's
        /// overloaded null check means a destroyed camera starts a new search.
        /// </summary>
        private void UpdateCamera()
        {
            if (_cam != null) return;
            _camTimer -= Time.deltaTime;
            if (_camTimer > 0f) return;
            _camTimer = 1.0f;

            _cam = Camera.main;
            if (_cam != null) return;
            Il2CppArrayBase<Camera> cams = Camera.allCameras;
            if (cams == null) return;
            for (int i = 0; i < cams.Length; i++)
            {
                if (cams[i] == null) continue;
                if (cams[i].stereoTargetEye == StereoTargetEyeMask.Both)
                {
                    _cam = cams[i];
                    break;
                }
            }
            if (_cam == null && cams.Length > 0)
                _cam = cams[0];
        }

        private void HandleToggle()
        {
            if (_inputs == null) return;

            HVRController left = _inputs.LeftController;
            HVRController right = _inputs.RightController;

            bool pressed = IsTogglePressed(left) || IsTogglePressed(right);
            // The action fires only on the press edge; _wasTogglePressed is updated every frame, so
            // holding the button does not repeat it. With the chest starter enabled and built, the
            // button can only put the saws away, and the starter brings them out.
            if (pressed && !_wasTogglePressed)
            {
                if (_starterEnabled.Value && _starterHandle != null)
                {
                    if (_mode == ModeOn)
                        Toggle();
                }
                else
                {
                    Toggle();
                }
            }
            _wasTogglePressed = pressed;
        }

        /// <summary>
        /// Vive controllers use the trackpad or menu button; every other controller type uses the
        /// secondary button. Any exception thrown by the interop layer counts as not pressed.
        /// </summary>
        private static bool IsTogglePressed(HVRController controller)
        {
            if (controller == null) return false;
            try
            {
                if (controller.ControllerType == HVRControllerType.Vive)
                    return controller.TrackpadButtonState.Active || controller.MenuButtonState.Active;
                return controller.SecondaryButtonState.Active;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Input is ignored while the saws are retracting. When on, the saws are put away. When
        /// off, spawning is refused while either hand is holding something.
        /// </summary>
        private void Toggle()
        {
            if (_mode == ModeRetract) return;

            if (_mode == ModeOn)
            {
                RetractAll();
                return;
            }

            bool grabbing =
                (_leftGrabber != null && _leftGrabber.IsGrabbing) ||
                (_rightGrabber != null && _rightGrabber.IsGrabbing);
            if (grabbing) return;

            SpawnAll();
        }

        /// <summary>
        /// Throttle applies only while the saws are on. Either trigger revs all three saws, and the
        /// managers are updated only when the combined state changes.
        /// </summary>
        private void HandleRev()
        {
            if (_mode != ModeOn) return;
            if (_inputs == null) return;

            HVRController left = _inputs.LeftController;
            HVRController right = _inputs.RightController;
            bool revved =
                (left != null && left.TriggerButtonState.Active) ||
                (right != null && right.TriggerButtonState.Active);

            if (revved == _rev) return;
            _rev = revved;
            ApplyRev(revved);
        }

        private void ApplyRev(bool revved)
        {
            SetRev(_leftSaw, revved);
            SetRev(_rightSaw, revved);
            SetRev(_headSaw, revved);
        }

        /// <summary>
        /// The drop count is round(clamp(BloodAmount, 0.2, 3) * 52). The default of 1 gives 52
        /// drops, 0.2 gives 10, and 3 gives 156. The drops have no colliders, fall under gravity,
        /// and are destroyed after 1.3 to 2.1 s. If an exception occurs, it is logged and the rest
        /// of the loop is skipped.
        /// </summary>
        private void SpawnBloodBurst(Vector3 pos)
        {
            try
            {
                int n = Mathf.RoundToInt(Mathf.Clamp(_bloodAmount.Value, 0.2f, 3f) * 52f);
                Material mat = GetBloodMaterial();
                for (int i = 0; i < n; i++)
                {
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    g.name = "DenjiBloodDrop";
                    Collider sc = g.GetComponent<Collider>();
                    if (sc != null) UnityEngine.Object.Destroy(sc);

                    // Indices divisible by 3 (0, 3, 6, …) get the small size range, so about a
                    // third of the drops are small.
                    float s = (i % 3 != 0) ? UnityEngine.Random.Range(0.022f, 0.048f) : UnityEngine.Random.Range(0.010f, 0.022f);
                    g.transform.position = pos + UnityEngine.Random.insideUnitSphere * 0.04f;
                    g.transform.localScale = new Vector3(s, s * UnityEngine.Random.Range(0.85f, 1.2f), s);
                    g.transform.rotation = UnityEngine.Random.rotation;

                    Renderer mr = g.GetComponent<Renderer>();
                    if (mr != null) mr.sharedMaterial = mat;

                    Rigidbody rb = g.AddComponent<Rigidbody>();
                    rb.mass = 0.02f;
                    rb.useGravity = true;
                    rb.drag = 0.7f;
                    rb.angularDrag = 2f;
                    Vector3 dir = UnityEngine.Random.onUnitSphere;
                    // After this step the vertical component is at least 0.3 before normalizing,
                    // so every drop is thrown upward.
                    dir.y = Mathf.Abs(dir.y) * 0.9f + 0.3f;
                    dir = dir.normalized;
                    rb.velocity = dir * UnityEngine.Random.Range(0.9f, 3.6f);
                    rb.angularVelocity = UnityEngine.Random.onUnitSphere * 8f;

                    UnityEngine.Object.Destroy(g, UnityEngine.Random.Range(1.3f, 2.1f));
                }
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("blood failed: " + e.Message);
            }
        }

        /// <summary>
        /// The material is created once and cached. The shader lookup tries URP Unlit, then
        /// Unlit/Color, then Standard. The colour is written to both _BaseColor and _Color so that
        /// whichever of those shaders was found shows red.
        /// </summary>
        private Material GetBloodMaterial()
        {
            if (_bloodMat != null) return _bloodMat;
            Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            if (sh == null) sh = Shader.Find("Standard");
            _bloodMat = new Material(sh);
            Color c = new Color(0.78f, 0.05f, 0.05f, 1f);
            if (_bloodMat.HasProperty("_BaseColor")) _bloodMat.SetColor("_BaseColor", c);
            if (_bloodMat.HasProperty("_Color")) _bloodMat.SetColor("_Color", c);
            if (_bloodMat.HasProperty("_Smoothness")) _bloodMat.SetFloat("_Smoothness", 0.75f);
            return _bloodMat;
        }

        /// <summary>
        /// A null saw or manager is skipped, and interop exceptions are swallowed.
        /// </summary>
        private static void SetRev(Saw s, bool revved)
        {
            if (s == null || s.mgr == null) return;
            try { s.mgr.isRevved = revved; } catch { }
        }

        /// <summary>
        /// Either all three saws are spawned or none are: if any one fails, the others are
        /// destroyed and the mode stays off. Rig colliders are cached first because SpawnSaw passes
        /// each new saw to IgnoreRigCollisions.
        /// </summary>
        private void SpawnAll()
        {
            if (_prefab == null) FindPrefab();
            if (_prefab == null)
            {
                LoggerInstance.Warning("Chainsaw prefab not found");
                return;
            }

            CacheRigColliders();

            Saw right = SpawnSaw(false, false);
            Saw left = SpawnSaw(true, false);
            Saw head = SpawnSaw(false, true);
            if (right == null || left == null || head == null)
            {
                DestroySaw(right);
                DestroySaw(left);
                DestroySaw(head);
                LoggerInstance.Warning("Failed to spawn all chainsaws");
                return;
            }

            _leftSaw = left;
            _rightSaw = right;
            _headSaw = head;
            _mode = ModeOn;
            _rev = false;

            if (_bloodEnabled.Value)
            {
                if (_leftHand != null) SpawnBloodBurst(_leftHand.position);
                if (_rightHand != null) SpawnBloodBurst(_rightHand.position);
                if (head != null && head.go != null) SpawnBloodBurst(head.go.transform.position);
            }

            // The right saw's manager provides the start, stop, idle and rev clips. If the manager
            // has no idle or rev clip, the clips on its audio sources are used instead.
            ChainsawManager proto = right.mgr;
            if (proto != null)
            {
                _startClip = proto.chainsawStartSound;
                _stopClip = proto.chainsawStopSound;
            }
            EnsureMovieSounds();

            AudioClip idle = proto != null ? proto.chainsawIdle : null;
            AudioClip rev = proto != null ? proto.chainsawRevved : null;
            if (idle == null && proto != null && proto.audioSourceA != null) idle = proto.audioSourceA.clip;
            if (rev == null && proto != null && proto.audioSourceB != null) rev = proto.audioSourceB.clip;
            SetupAudio(idle, rev);
            ApplyRev(false);
            _voiceDelay = 0f;
            // The engine loops wait for about half of the start clip. A 2 s start clip gives 1.1
            // s; the result is clamped to the range 0.25 to 2.5 s. With no start clip there is no
            // wait.
            _engineDelay = _startClip != null ? Mathf.Clamp(_startClip.length * 0.55f, 0.25f, 2.5f) : 0f;
            if (_oneShot != null)
            {
                if (_startClip != null)
                {
                    try { _oneShot.PlayOneShot(_startClip, Mathf.Max(0f, _volStart.Value)); } catch { }
                }
                if (_movieSounds.Value && _voiceReady)
                    _voiceDelay = 0.4f;
            }
            EnsureTint();
            LoggerInstance.Msg("Denji saws out");
        }

        /// <summary>
        /// Builds one saw from the prefab and returns it, or returns null with nothing left behind.
        /// Socket components are destroyed, and grab and impact behaviours are disabled by type
        /// name so the game does not treat the saw as a held item. Only the bar and chain stay
        /// visible and collidable. The object is activated at the end, after its pose and collision
        /// ignores are set.
        /// </summary>
        private Saw SpawnSaw(bool left, bool head)
        {
            GameObject go;
            try
            {
                go = UnityEngine.Object.Instantiate(_prefab);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("instantiate failed: " + e.Message);
                return null;
            }
            if (go == null) return null;

            go.name = head ? "DenjiHeadSaw" : (left ? "DenjiLeftSaw" : "DenjiRightSaw");
            go.transform.SetParent(null, false);
            // Scale comes from HeadScale or HandScale and never drops below 0.2.
            go.transform.localScale = Vector3.one * Mathf.Max(0.2f, head ? _headScale.Value : _handScale.Value);
            DestroyComponentByName(go, "HVRTagSocketable");
            DestroyComponentByName(go, "HVRStringSocketable");
            DisableComponentByName(go, "HVRGrabbable");
            DisableComponentByName(go, "HVRGrabbableImpactHaptics");
            DisableComponentByName(go, "StabilizerGrabbable");
            DisableComponentByName(go, "ImpactObjectRigidbody");
            DisableComponentByName(go, "ImpactCollisionTrigger3D");
            DisableComponentByName(go, "ImpactSlideAndRollTrigger3D");

            // A copy without a ChainsawManager cannot rev or run, so it is destroyed.
            ChainsawManager mgr = go.GetComponent<ChainsawManager>();
            if (mgr == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            try
            {
                // The smoke system named by the manager is stopped and deactivated. Any child
                // particle system whose name contains "smoke" is also stopped, in case the manager
                // reference is missing.
                ParticleSystem smoke = mgr.smokeParticleSystem;
                if (smoke != null)
                {
                    smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    smoke.gameObject.SetActive(false);
                }
            }
            catch { }
            try
            {
                ParticleSystem[] ps = go.GetComponentsInChildren<ParticleSystem>(true);
                if (ps != null)
                {
                    for (int i = 0; i < ps.Length; i++)
                    {
                        ParticleSystem p = ps[i];
                        if (p == null) continue;
                        if (p.gameObject.name.ToLower().Contains("smoke"))
                        {
                            try { p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); p.gameObject.SetActive(false); } catch { }
                        }
                    }
                }
            }
            catch { }
            try
            {
                // If StartChainsaw throws, the manager is at least marked as running so that rev
                // changes still take effect.
                mgr.StartChainsaw();
            }
            catch
            {
                try { mgr.isRunning = true; } catch { }
            }

            // The rigidbody is kinematic and interpolated. UpdateSaw positions it directly, and it
            // still collides with other bodies.
            Rigidbody rb = go.GetComponent<Rigidbody>();
            if (rb == null) rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            rb.detectCollisions = true;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.mass = 1.5f;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;

            // The copy's own audio sources are silenced because the mod plays idle, rev, start and
            // stop from its shared sources.
            AudioSource[] owned = go.GetComponents<AudioSource>();
            if (owned != null)
            {
                for (int i = 0; i < owned.Length; i++)
                {
                    if (owned[i] == null) continue;
                    try { owned[i].Stop(); } catch { }
                    try { owned[i].enabled = false; } catch { }
                }
            }

            Saw s = new Saw();
            s.isHead = head;
            s.isLeft = left;
            s.hand = left ? _leftHand : _rightHand;
            s.go = go;
            s.rb = rb;
            s.mgr = mgr;
            // The hand reference is captured here. GetAnchor falls back to the current hand field
            // only if this captured reference is null.
            s.offset = head ? new Vector3(_headX.Value, _headY.Value, _headZ.Value) : (left ? OffsetLeft : OffsetRight);
            s.grip = head ? RotRight : (left ? RotLeft : RotRight);
            s.deployDistance = DeployDistance;

            Vector3 apos; Quaternion arot;
            if (!GetAnchor(s, out apos, out arot))
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // The start pose is the target pulled back deployDistance along the anchor's forward
            // axis. With progress at 0, this is exactly the first goal UpdateSaw computes, so the
            // saw does not jump.
            Vector3 target = apos + arot * s.offset;
            Quaternion targetRot = arot * s.grip;
            s.pos = target - arot * Vector3.forward * s.deployDistance;
            s.rot = targetRot;
            go.transform.SetPositionAndRotation(s.pos, s.rot);

            // Colliders under the bar or chain are kept, and those enabled at this moment are
            // recorded for the rig ignores. All other colliders are disabled.
            Collider[] cols = go.GetComponentsInChildren<Collider>(true);
            if (cols != null)
            {
                for (int i = 0; i < cols.Length; i++)
                {
                    if (cols[i] == null) continue;
                    if (IsCuttingPart(cols[i].transform))
                    {
                        if (cols[i].enabled) s.colliders.Add(cols[i]);
                    }
                    else
                    {
                        try { cols[i].enabled = false; } catch { }
                    }
                }
            }

            Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
            if (rends != null)
            {
                for (int i = 0; i < rends.Length; i++)
                {
                    if (rends[i] == null) continue;
                    if (!IsCuttingPart(rends[i].transform))
                    {
                        try { rends[i].enabled = false; } catch { }
                    }
                }
            }

            // For the head saw, logs its pose and the combined bounds of the renderers still
            // enabled, which helps when tuning the HeadOffset and HeadPitch preferences.
            if (head)
            {
                Bounds bb = new Bounds(go.transform.position, Vector3.zero);
                bool bbInit = false;
                if (rends != null)
                {
                    for (int i = 0; i < rends.Length; i++)
                    {
                        Renderer r = rends[i];
                        if (r == null || !r.enabled) continue;
                        if (!bbInit) { bb = r.bounds; bbInit = true; }
                        else bb.Encapsulate(r.bounds);
                    }
                }
                LoggerInstance.Msg("head saw pos=" + go.transform.position.ToString("F2")
                    + " rot=" + go.transform.rotation.eulerAngles.ToString("F0")
                    + " size=" + (bbInit ? bb.size.ToString("F2") : "none")
                    + " cam=" + (_cam != null ? _cam.transform.position.ToString("F2") : "none"));
            }

            IgnoreRigCollisions(s);

            go.SetActive(true);
            return s;
        }

        /// <summary>
        /// Advances one saw by one physics step. If the saw object is gone, if the anchor cannot be
        /// found, or if the saw is retracting and progress has reached 0, the saw is destroyed and
        /// its field is cleared.
        /// </summary>
        private void UpdateSaw(Saw s, float dt)
        {
            if (s == null) return;
            if (s.go == null)
            {
                DestroySaw(s);
                return;
            }

            Vector3 apos; Quaternion arot;
            if (!GetAnchor(s, out apos, out arot))
            {
                DestroySaw(s);
                return;
            }

            float dur = Mathf.Max(0.02f, DeployDuration);
            if (_mode == ModeRetract)
            {
                // Retraction runs the same 0.15 s curve in reverse, starting from whatever
                // progress the saw had reached.
                s.progress -= dt / dur;
                if (s.progress <= 0f) { DestroySaw(s); return; }
            }
            else
            {
                s.progress = Mathf.Min(1f, s.progress + dt / dur);
            }

            // This is smoothstep easing, e = k²(3 − 2k). At k = 0.25, e = 0.15625, so the saw is
            // still 0.4 * 0.84375 = 0.3375 m behind its target. At k = 0.5, e = 0.5 and the gap is
            // 0.2 m.
            float k = Mathf.Clamp01(s.progress);
            float e = k * k * (3f - 2f * k);
            Vector3 target = apos + arot * s.offset;
            Quaternion targetRot = arot * s.grip;
            Vector3 goal = target - arot * Vector3.forward * (s.deployDistance * (1f - e));

            // The next position is the interpolated goal, limited to MaxSpeed * dt along the same
            // direction. The rotation below is limited the same way to MaxAngularSpeed * dt.
            Vector3 newPos = Vector3.Lerp(s.pos, goal, LerpSpeed * dt);
            float pdelta = Vector3.Distance(s.pos, newPos);
            float pmax = MaxSpeed * dt;
            if (pdelta > pmax) newPos = s.pos + (newPos - s.pos).normalized * pmax;
            s.pos = newPos;

            Quaternion newRot = Quaternion.Slerp(s.rot, targetRot, LerpSpeed * dt);
            float rdelta = Quaternion.Angle(s.rot, newRot);
            float rmax = MaxAngularSpeed * dt;
            if (rdelta > rmax) newRot = Quaternion.RotateTowards(s.rot, newRot, rmax);
            s.rot = newRot;

            // MovePosition and MoveRotation let the physics engine interpolate the kinematic body.
            // If there is no rigidbody, the transform is set directly.
            if (s.rb != null)
            {
                s.rb.MovePosition(s.pos);
                s.rb.MoveRotation(s.rot);
            }
            else
            {
                s.go.transform.SetPositionAndRotation(s.pos, s.rot);
            }
        }

        /// <summary>
        /// The head anchor is the camera's pose. Without a camera it is the rig's pose raised by
        /// 1.55 m, and without a rig it fails. HeadPitch, HeadYaw and HeadRoll are multiplied on
        /// the right, so they rotate in the camera's local frame. Hand saws use their stored hand,
        /// falling back to the current left or right hand.
        /// </summary>
        private bool GetAnchor(Saw s, out Vector3 pos, out Quaternion rot)
        {
            if (s.isHead)
            {
                UpdateCamera();
                if (_cam != null)
                {
                    pos = _cam.transform.position;
                    rot = _cam.transform.rotation;
                }
                else if (_rig != null)
                {
                    pos = _rig.position + Vector3.up * 1.55f;
                    rot = _rig.rotation;
                }
                else
                {
                    pos = Vector3.zero;
                    rot = Quaternion.identity;
                    return false;
                }
                rot = rot * Quaternion.Euler(_headPitch.Value, _headYaw.Value, _headRoll.Value);
                return true;
            }
            Transform hand = s.hand;
            if (hand == null) hand = s.isLeft ? _leftHand : _rightHand;
            if (hand == null) { pos = Vector3.zero; rot = Quaternion.identity; return false; }
            pos = hand.position;
            rot = hand.rotation;
            return true;
        }

        /// <summary>
        /// Only acts while the saws are on. The mode changes to Retract so that OnFixedUpdate
        /// slides the saws back and destroys them. Throttle and pending voice and engine delays are
        /// cleared, and StopAudio plays the stop clip.
        /// </summary>
        private void RetractAll()
        {
            if (_mode != ModeOn) return;
            if (_bloodEnabled.Value)
            {
                if (_leftHand != null) SpawnBloodBurst(_leftHand.position);
                if (_rightHand != null) SpawnBloodBurst(_rightHand.position);
                if (_headSaw != null && _headSaw.go != null) SpawnBloodBurst(_headSaw.go.transform.position);
            }
            _mode = ModeRetract;
            _rev = false;
            _voiceDelay = 0f;
            _engineDelay = 0f;
            ApplyRev(false);
            StopAudio();
        }

        /// <summary>
        /// Returns immediately on null. Each saw field that refers to this object is cleared, which
        /// the all-null check in OnFixedUpdate needs.
        /// </summary>
        private void DestroySaw(Saw s)
        {
            if (s == null) return;
            if (s.mgr != null)
            {
                try { s.mgr.isRevved = false; } catch { }
                try { s.mgr.StopChainsaw(); } catch { }
            }
            if (s.go != null)
            {
                try { UnityEngine.Object.Destroy(s.go); } catch { }
            }
            if (ReferenceEquals(s, _leftSaw)) _leftSaw = null;
            if (ReferenceEquals(s, _rightSaw)) _rightSaw = null;
            if (ReferenceEquals(s, _headSaw)) _headSaw = null;
        }

        private void EnsureMovieSounds()
        {
            // The flag is set before MovieSounds is checked, so that preference is read only on
            // the first spawn of the mod's lifetime.
            if (_movieLoaded) return;
            _movieLoaded = true;
            if (!_movieSounds.Value) return;

            string dir = SoundDir;
            try { Directory.CreateDirectory(dir); }
            catch (Exception e) { LoggerInstance.Warning("sounds dir failed: " + e.Message); }
            LoggerInstance.Msg("sounds dir=" + dir);
            string voicePath = Path.Combine(dir, "denji_damn.wav");
            // The voice is ready only if the WAV file exists or can be unpacked, and Mci.Open
            // reports success for the "denji_voice" alias.
            _voiceReady = EnsureSoundFile(dir, "denji_damn.wav") && Mci.Open("denji_voice", voicePath, _voiceVolume.Value);
            if (!_voiceReady) LoggerInstance.Warning("voice mci failed: " + Mci.LastError);
            LoggerInstance.Msg("movie sounds voice=" + _voiceReady);
        }

        /// <summary>
        /// A file already on disk is used as it is. Otherwise the embedded resource whose name ends
        /// with the file name is written out. Data shorter than 44 bytes, the size of a canonical
        /// PCM WAV header, is rejected.
        /// </summary>
        private bool EnsureSoundFile(string dir, string file)
        {
            string path = Path.Combine(dir, file);
            if (File.Exists(path)) return true;

            byte[] data = ReadEmbedded(file);
            if (data == null || data.Length < 44) { LoggerInstance.Warning("wav " + file + " missing in " + dir); return false; }
            try
            {
                File.WriteAllBytes(path, data);
                LoggerInstance.Msg("wav " + file + " unpacked");
                return true;
            }
            catch (Exception e) { LoggerInstance.Warning("wav write " + file + " failed: " + e.Message); return false; }
        }

        /// <summary>
        /// Uses the folder of the executing assembly. If its location is empty or throws,
        /// persistentDataPath is used instead.
        /// </summary>
        private static string SoundDir
        {
            get
            {
                try
                {
                    string asmPath = Assembly.GetExecutingAssembly().Location;
                    if (!string.IsNullOrEmpty(asmPath))
                    {
                        string modDir = Path.GetDirectoryName(asmPath);
                        if (!string.IsNullOrEmpty(modDir))
                            return Path.Combine(modDir, SoundFolder);
                    }
                }
                catch {}
                return Path.Combine(Application.persistentDataPath, SoundFolder);
            }
        }

        /// <summary>
        /// Finds the first manifest resource whose name ends with the given text, ignoring case,
        /// and returns its bytes. Only that first match is tried, and null is returned if the
        /// stream is missing, empty, too large, or shorter than its reported length.
        /// </summary>
        private static byte[] ReadEmbedded(string endsWith)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] names = asm.GetManifestResourceNames();
            if (names == null) return null;
            for (int n = 0; n < names.Length; n++)
            {
                string r = names[n];
                if (r == null || r.Length < endsWith.Length) continue;
                bool match = true;
                int off = r.Length - endsWith.Length;
                for (int i = 0; i < endsWith.Length; i++)
                {
                    char rc = char.ToLowerInvariant(r[off + i]);
                    char ec = char.ToLowerInvariant(endsWith[i]);
                    if (rc != ec) { match = false; break; }
                }
                if (!match) continue;
                Stream stm = null;
                try
                {
                    stm = asm.GetManifestResourceStream(r);
                    if (stm == null) return null;
                    long len = stm.Length;
                    if (len <= 0 || len > int.MaxValue) return null;
                    byte[] buf = new byte[(int)len];
                    int total = 0;
                    // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                    // until the buffer is full or the stream ends.
                    while (total < buf.Length)
                    {
                        int read = stm.Read(buf, total, buf.Length - total);
                        if (read <= 0) break;
                        total += read;
                    }
                    return total == buf.Length ? buf : null;
                }
                finally { if (stm != null) { try { stm.Close(); } catch { } } }
            }
            return null;
        }

        /// <summary>
        /// The audio object is created once, 0.25 m below the camera (or the rig) in its local
        /// space. The three sources are added once and reused on later spawns. The loops start
        /// playing at volume 0 so that UpdateAudio can fade them in.
        /// </summary>
        private void SetupAudio(AudioClip idleClip, AudioClip revClip)
        {
            if (_audioGo == null)
            {
                _audioGo = new GameObject("DenjiChainsawAudio");
                Transform parent = _cam != null ? _cam.transform : _rig;
                if (parent != null) _audioGo.transform.SetParent(parent, false);
                _audioGo.transform.localPosition = new Vector3(0f, -0.25f, 0f);
            }

            if (_idleAudio == null) _idleAudio = _audioGo.AddComponent<AudioSource>();
            if (_revAudio == null) _revAudio = _audioGo.AddComponent<AudioSource>();
            if (_oneShot == null) _oneShot = _audioGo.AddComponent<AudioSource>();

            ConfigureSource(_idleAudio, idleClip, true);
            ConfigureSource(_revAudio, revClip, true);
            ConfigureSource(_oneShot, null, false);

            _idleAudio.volume = 0f;
            _revAudio.volume = 0f;

            if (idleClip != null)
            {
                try { _idleAudio.Play(); } catch (Exception e) { LoggerInstance.Warning("idle play failed: " + e.Message); }
            }
            if (revClip != null)
            {
                try { _revAudio.Play(); } catch (Exception e) { LoggerInstance.Warning("rev play failed: " + e.Message); }
            }

            LoggerInstance.Msg("audio idle=" + (idleClip != null) + " rev=" + (revClip != null)
                + " start=" + (_startClip != null) + " stop=" + (_stopClip != null)
                + " idlePlaying=" + (_idleAudio != null && _idleAudio.isPlaying)
                + " revPlaying=" + (_revAudio != null && _revAudio.isPlaying)
                + " cam=" + (_cam != null) + " parent=" + (_audioGo != null && _audioGo.transform.parent != null));
        }

        /// <summary>
        /// A spatial blend of 0.25 keeps the sound mostly 2D with a slight positional cue, and the
        /// volume falls off linearly between 0.3 and 25 m.
        /// </summary>
        private static void ConfigureSource(AudioSource src, AudioClip clip, bool loop)
        {
            if (src == null) return;
            src.clip = clip;
            src.loop = loop;
            src.playOnAwake = false;
            src.spatialBlend = 0.25f;
            src.minDistance = 0.3f;
            src.maxDistance = 25f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.pitch = 1f;
        }

        private void UpdateAudio(float dt)
        {
            // The voice plays only if the countdown crosses zero while the saws are still on.
            // RetractAll clears the delay, so putting the saws away before then cancels it.
            if (_voiceDelay > 0f)
            {
                _voiceDelay -= dt;
                if (_voiceDelay <= 0f && _mode == ModeOn && _voiceReady)
                {
                    if (Mci.Play("denji_voice"))
                        LoggerInstance.Msg("voice play");
                    else
                        LoggerInstance.Warning("voice play failed: " + Mci.LastError);
                }
            }
            if (_engineDelay > 0f)
                _engineDelay = Mathf.Max(0f, _engineDelay - dt);

            if (_idleAudio == null || _revAudio == null) return;

            float idleTarget = 0f;
            float revTarget = 0f;
            // At most one loop has a non-zero target: rev while a trigger is held, idle otherwise.
            // Both stay at 0 during the engine delay and whenever the saws are not on.
            if (_mode == ModeOn && _engineDelay <= 0f)
            {
                if (_rev) revTarget = Mathf.Max(0f, _volRev.Value);
                else idleTarget = Mathf.Max(0f, _volIdle.Value);
            }

            // Volumes move by 3 per second, so a fade from 0 to 1 takes about 0.33 s.
            _idleAudio.volume = Mathf.MoveTowards(_idleAudio.volume, idleTarget, dt * 3.0f);
            _revAudio.volume = Mathf.MoveTowards(_revAudio.volume, revTarget, dt * 3.0f);

            // An audio object created without a camera or rig is attached to the rig, 1.35 m up,
            // once a rig is bound.
            if (_audioGo != null && _audioGo.transform.parent == null && _rig != null)
            {
                _audioGo.transform.SetParent(_rig, false);
                _audioGo.transform.localPosition = new Vector3(0f, 1.35f, 0f);
            }
        }

        /// <summary>
        /// Builds the overlay at most once per scene: a quad 0.35 m in front of the camera, scaled
        /// 1.4, using Sprites/Default with alpha 0, and inactive until it is faded in. It needs a
        /// cached camera. On failure, everything partly built is destroyed and the fields are
        /// cleared, so UpdateTint tries again on a later frame.
        /// </summary>
        private void EnsureTint()
        {
            if (_tintGo != null) return;
            if (_cam == null) return;
            try
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null) throw new Exception("Sprites/Default not found");

                _tintGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                _tintGo.name = "DenjiChainsawTint";
                Collider col = _tintGo.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);

                _tintRenderer = _tintGo.GetComponent<MeshRenderer>();
                if (_tintRenderer == null) throw new Exception("quad renderer missing");

                _tintMat = new Material(sh);
                _tintMat.color = new Color(0.70f, 0.02f, 0.04f, 0f);
                _tintRenderer.material = _tintMat;
                _tintRenderer.shadowCastingMode = ShadowCastingMode.Off;
                _tintRenderer.receiveShadows = false;

                _tintGo.transform.SetParent(_cam.transform, false);
                _tintGo.transform.localPosition = new Vector3(0f, 0f, 0.35f);
                _tintGo.transform.localRotation = Quaternion.identity;
                _tintGo.transform.localScale = new Vector3(1.4f, 1.4f, 1f);
                _tintGo.SetActive(false);
                LoggerInstance.Msg("tint created cam=" + _cam.name + " shader=" + sh.name);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("tint failed: " + e);
                if (_tintGo != null)
                {
                    try { UnityEngine.Object.Destroy(_tintGo); } catch { }
                }
                _tintGo = null;
                _tintRenderer = null;
                _tintMat = null;
            }
        }

        /// <summary>
        /// While the saws are not off, the overlay is built if missing. Without it, the stored
        /// alpha is reset to 0.
        /// </summary>
        private void UpdateTint(float dt)
        {
            if (_mode != ModeOff) EnsureTint();
            if (_tintGo == null || _tintRenderer == null || _tintMat == null)
            {
                _tintAlpha = 0f;
                return;
            }

            float target = 0f;
            if (_mode == ModeOn && _tintEnabled.Value)
            {
                // The default intensity of 0.2 becomes 0.27 while revving (0.2 * 1.35). The result
                // is capped at 1.
                target = Mathf.Clamp01(_tintIntensity.Value);
                if (_rev) target = Mathf.Clamp01(target * 1.35f);
            }
            // Alpha moves by 1.2 per second, so reaching 0.2 from 0 takes about 0.17 s. The quad
            // is deactivated once alpha is 0.002 or less.
            _tintAlpha = Mathf.MoveTowards(_tintAlpha, target, dt * 1.2f);

            Color c = _tintMat.color;
            c.a = _tintAlpha;
            _tintMat.color = c;

            bool show = _tintAlpha > 0.002f;
            if (_tintGo.activeSelf != show) _tintGo.SetActive(show);
        }

        /// <summary>
        /// All three sources are stopped first, which also cuts off a start clip still playing. The
        /// stop clip is then played on the one-shot source.
        /// </summary>
        private void StopAudio()
        {
            if (_idleAudio != null) { try { _idleAudio.Stop(); } catch { } }
            if (_revAudio != null) { try { _revAudio.Stop(); } catch { } }
            if (_oneShot != null) { try { _oneShot.Stop(); } catch { } }
            if (_oneShot != null && _stopClip != null)
            {
                try { _oneShot.PlayOneShot(_stopClip, Mathf.Max(0f, _volStop.Value)); } catch { }
            }
        }

        /// <summary>
        /// Collects every collider under the rig, inactive ones included, replacing the previous
        /// contents.
        /// </summary>
        private void CacheRigColliders()
        {
            _rigColliders.Clear();
            if (_rig == null) return;
            Collider[] cols = _rig.GetComponentsInChildren<Collider>(true);
            if (cols == null) return;
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null) _rigColliders.Add(cols[i]);
            }
        }

        /// <summary>
        /// Ignores collisions for every pair of a saw collider and a rig collider, so 4 saw
        /// colliders and 50 rig colliders make 200 calls.
        /// </summary>
        private void IgnoreRigCollisions(Saw s)
        {
            if (s == null || s.colliders.Count == 0) return;
            for (int i = 0; i < s.colliders.Count; i++)
            {
                Collider sc = s.colliders[i];
                if (sc == null) continue;
                for (int r = 0; r < _rigColliders.Count; r++)
                {
                    Collider rc = _rigColliders[r];
                    if (rc == null) continue;
                    try { Physics.IgnoreCollision(sc, rc, true); } catch { }
                }
            }
        }

        private void EnsureStarter()
        {
            if (!_starterEnabled.Value) return;
            // Runs every frame but gives up quickly once a handle exists or one build has been
            // attempted. _starterTried is set only after the prefab handle and a pelvis bone are
            // found, so a missing prefab or pelvis keeps the search going.
            if (_starterHandle != null || _starterTried) return;
            if (_rig == null) return;
            if (_prefab == null) FindPrefab();
            if (_prefab == null) return;
            Transform src = _prefab.transform.Find("PullStartHandle");
            if (src == null) return;
            // The first pelvis path is tried, then the second. A starter is built only under one
            // of these two bones.
            Transform chest = _rig.Find("HexaBody/PlayerHexaPelvis");
            if (chest == null) chest = _rig.Find("PhysicalUpperBody2/Body/Pelvis");
            if (chest == null) return;

            _starterTried = true;
            try
            {
                BuildStarter(src, chest);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("starter build failed: " + e);
            }
        }

        private void BuildStarter(Transform handleSrc, Transform chest)
        {
            CacheRigColliders();

            GameObject anchorGo = new GameObject("DenjiStarterAnchor");
            anchorGo.transform.SetParent(chest, false);
            // The anchor sits at (0, StarterDown, StarterOut) in the pelvis's local space: 0.30 m
            // along its Y axis and 0.15 m along Z by default. A kinematic rigidbody keeps the
            // anchor out of the physics simulation.
            anchorGo.transform.localPosition = new Vector3(0f, _starterDown.Value, _starterOut.Value);
            anchorGo.transform.localRotation = Quaternion.identity;
            _starterAnchor = anchorGo.transform;

            Rigidbody arb = anchorGo.AddComponent<Rigidbody>();
            arb.isKinematic = true;
            arb.useGravity = false;

            // The handle copy is a child of the anchor with a 10.7 degree tilt. Its local pose is
            // saved as the rest pose that UpdateStarter springs back to.
            GameObject handleGo = UnityEngine.Object.Instantiate(handleSrc.gameObject);
            handleGo.name = "DenjiStarterHandle";
            handleGo.transform.SetParent(_starterAnchor, false);
            handleGo.transform.localPosition = Vector3.zero;
            handleGo.transform.localRotation = Quaternion.Euler(10.7f, 0f, 0f);
            handleGo.transform.localScale = Vector3.one * _starterScale.Value;
            _starterBaseRot = handleGo.transform.localRotation;
            _starterBasePos = handleGo.transform.localPosition;
            _starterHandle = handleGo.transform;

            _starterGrab = handleGo.GetComponent<HVRGrabbable>();
            _starterRb = handleGo.GetComponent<Rigidbody>();
            if (_starterRb == null)
            {
                _starterRb = handleGo.AddComponent<Rigidbody>();
                _starterRb.mass = 0.3f;
            }
            // The grabbable, the handle's manager and its joint are disabled or removed, and the
            // rigidbody is made kinematic. UpdateStarter then moves the handle itself through its
            // local transform.
            if (_starterGrab != null) _starterGrab.enabled = false;

            Transform cableEnd = handleGo.transform.Find("CableEndPoint");
            _cableEnd = cableEnd != null ? cableEnd : handleGo.transform;

            // The cable's fixed end is a sibling of the anchor under the pelvis, at (0,
            // StarterDown + 0.06, StarterOut * 0.5). With the defaults that is (0, 0.36, 0.075).
            GameObject csGo = new GameObject("DenjiStarterCableStart");
            csGo.transform.SetParent(_starterAnchor.parent, false);
            csGo.transform.localPosition = new Vector3(0f, _starterDown.Value + 0.06f, _starterOut.Value * 0.5f);
            _cableStart = csGo.transform;

            PullStartHandleManager mgr = handleGo.GetComponent<PullStartHandleManager>();
            if (mgr != null) mgr.enabled = false;

            if (_starterRb != null)
            {
                _starterRb.useGravity = false;
                _starterRb.drag = 2f;
                _starterRb.angularDrag = 8f;
                _starterRb.interpolation = RigidbodyInterpolation.Interpolate;
                _starterRb.isKinematic = true;
            }

            ConfigurableJoint oldJoint = handleGo.GetComponent<ConfigurableJoint>();
            if (oldJoint != null) UnityEngine.Object.Destroy(oldJoint);

            Transform cableSrc = _prefab.transform.Find("PullStartCable");
            if (cableSrc != null)
            {
                GameObject cableGo = UnityEngine.Object.Instantiate(cableSrc.gameObject);
                cableGo.name = "DenjiStarterCable";
                cableGo.transform.SetParent(_starterAnchor, false);
                cableGo.transform.localPosition = Vector3.zero;
                cableGo.transform.localRotation = Quaternion.identity;
                _starterCable = cableGo.GetComponent<LineRenderer>();
                if (_starterCable != null)
                {
                    // The cable copy becomes a two-point world-space line. UpdateStarter sets
                    // those points to the cable start and the handle's CableEndPoint (or the
                    // handle itself) every frame.
                    _starterCable.useWorldSpace = true;
                    _starterCable.positionCount = 2;
                }
            }

            // Handle colliders ignore every rig collider so that the player's own body cannot push
            // the handle.
            if (_starterRb != null)
            {
                Collider[] cols = handleGo.GetComponentsInChildren<Collider>(true);
                if (cols != null)
                {
                    for (int i = 0; i < cols.Length; i++)
                    {
                        if (cols[i] == null) continue;
                        for (int r = 0; r < _rigColliders.Count; r++)
                        {
                            Collider rc = _rigColliders[r];
                            if (rc == null) continue;
                            try { Physics.IgnoreCollision(cols[i], rc, true); } catch { }
                        }
                    }
                }
            }

            LoggerInstance.Msg("starter built at " + PathOf(_starterAnchor) + " world="
                + _starterAnchor.position.ToString("F3")
                + " rb=" + (_starterRb != null)
                + " grab=" + (_starterGrab != null)
                + " joint=" + (oldJoint != null)
                + " cable=" + (_starterCable != null));
        }

        /// <summary>
        /// When the starter is idle and the saws are off, a trigger pressed within 0.2 m of the
        /// handle starts a hold; the left hand is checked first, and a hand already holding
        /// something cannot start one. While held, the handle follows the hand, and the hold ends
        /// when that hand's trigger is released or the saws come out. A pull longer than
        /// StarterPull starts a StarterDelay countdown, which calls Toggle when it expires.
        /// </summary>
        private void UpdateStarter()
        {
            if (_starterAnchor == null || _starterHandle == null) return;
            float dt = Time.deltaTime;

            if (_starterCable != null && _cableStart != null && _cableEnd != null)
            {
                _starterCable.SetPosition(0, _cableStart.position);
                _starterCable.SetPosition(1, _cableEnd.position);
            }

            HVRController leftCtrl = _inputs != null ? _inputs.LeftController : null;
            HVRController rightCtrl = _inputs != null ? _inputs.RightController : null;
            bool leftTrigger = IsTrigger(leftCtrl);
            bool rightTrigger = IsTrigger(rightCtrl);

            if (!_starterHeld)
            {
                float dl = _leftHand != null ? Vector3.Distance(_leftHand.position, _starterHandle.position) : 99f;
                float dr = _rightHand != null ? Vector3.Distance(_rightHand.position, _starterHandle.position) : 99f;
                if (_mode == ModeOff)
                {
                    if (leftTrigger && _leftHand != null && !IsGrabbing(_leftGrabber) && dl < 0.2f)
                        BeginHold(_leftHand);
                    else if (rightTrigger && _rightHand != null && !IsGrabbing(_rightGrabber) && dr < 0.2f)
                        BeginHold(_rightHand);
                }

                // The handle springs back with a factor of dt * 14 per frame. At 90 frames per
                // second that covers about 16% of the remaining distance each frame.
                _starterHandle.localPosition = Vector3.Lerp(_starterHandle.localPosition, _starterBasePos, dt * 14f);
                _starterHandle.localRotation = Quaternion.Slerp(_starterHandle.localRotation, _starterBaseRot, dt * 14f);
            }
            else if (_mode != ModeOff)
            {
                EndHold();
            }
            else
            {
                if (_starterHand != null)
                {
                    // The hand's world position is converted into the anchor's space, and the
                    // saved grip keeps the handle at the same angle to the hand as at the moment
                    // of the grab.
                    _starterHandle.localPosition = _starterAnchor.InverseTransformPoint(_starterHand.position);
                    _starterHandle.rotation = _starterHand.rotation * _starterGrip;
                }
                if (!(_starterHand == _leftHand ? leftTrigger : rightTrigger) || _starterHand == null)
                    EndHold();
            }

            // The pull distance is measured from the rest position in anchor space. With the
            // defaults, pulling 0.22 m arms a deploy that happens 0.35 s later, even if the handle
            // is released in that time.
            float off = (_starterHandle.localPosition - _starterBasePos).magnitude;
            if (_starterHeld && !_pulled && off >= _starterPull.Value && _mode == ModeOff)
            {
                _pulled = true;
                _pullTimer = _starterDelay.Value;
            }
            if (_pullTimer > 0f)
            {
                _pullTimer -= dt;
                // The deploy happens only if the saws are still off. Toggle may still refuse it if
                // a hand is grabbing something.
                if (_pullTimer <= 0f && _mode == ModeOff) Toggle();
            }
            // A new pull can arm the starter again only after the handle is released and has
            // sprung back to within 0.05 m of rest.
            if (!_starterHeld && off < 0.05f) _pulled = false;
        }

        private bool IsHandCollider(Collider c)
        {
            Transform t = c.transform;
            while (t != null && t != _rig)
            {
                string n = t.name;
                if (n == LeftHandPath || n == RightHandPath) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Exceptions thrown by the interop layer count as not pressed, as in IsTogglePressed.
        /// </summary>
        private static bool IsTrigger(HVRController c)
        {
            if (c == null) return false;
            try { return c.TriggerButtonState.Active; }
            catch { return false; }
        }

        /// <summary>
        /// A null grabber or an exception counts as not grabbing.
        /// </summary>
        private static bool IsGrabbing(HVRHandGrabber g)
        {
            try { return g != null && g.IsGrabbing; } catch { return false; }
        }

        private void BeginHold(Transform hand)
        {
            _starterHeld = true;
            _starterHand = hand;
            // Since hand.rotation * grip equals the handle's current rotation, UpdateStarter can
            // later apply the same product to keep their relative orientation.
            _starterGrip = Quaternion.Inverse(hand.rotation) * _starterHandle.rotation;
            _pulled = false;
            _pullTimer = 0f;
            SetHandCollision(hand, true);
            LoggerInstance.Msg("hold start " + hand.name);
        }

        /// <summary>
        /// Clears the hold. On the next frame UpdateStarter springs the handle back to rest.
        /// </summary>
        private void EndHold()
        {
            _starterHeld = false;
            _starterHand = null;
            LoggerInstance.Msg("hold end");
        }

        /// <summary>
        /// Sets the ignore flag for every pair of a handle collider and a hand collider, inactive
        /// ones included.
        /// </summary>
        private void SetHandCollision(Transform hand, bool ignore)
        {
            if (hand == null || _starterHandle == null) return;
            Collider[] hs = _starterHandle.GetComponentsInChildren<Collider>(true);
            Collider[] ha = hand.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < hs.Length; i++)
            {
                if (hs[i] == null) continue;
                for (int j = 0; j < ha.Length; j++)
                {
                    if (ha[j] == null) continue;
                    try { Physics.IgnoreCollision(hs[i], ha[j], ignore); } catch { }
                }
            }
        }

        /// <summary>
        /// Scans every loaded GameObject, including assets that are not in any scene, for one named
        /// "Chainsaw" or "Chainsaw(Clone)" that has a ChainsawManager and is not displayed in a
        /// shop, wall rack or item tab. The first root-level object with an empty scene name wins
        /// at once. Otherwise the first root-level match found in a scene is used.
        /// </summary>
        private void FindPrefab()
        {
            try
            {
                GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
                if (all == null) return;

                GameObject best = null;
                GameObject fallback = null;
                for (int i = 0; i < all.Length; i++)
                {
                    GameObject g = all[i];
                    if (g == null) continue;
                    string name = g.name;
                    if (name != "Chainsaw" && name != "Chainsaw(Clone)") continue;

                    string sceneName = "";
                    try { sceneName = g.scene.name ?? ""; } catch { }
                    string parentName = g.transform.parent != null ? g.transform.parent.name : "ROOT";
                    string rootName = g.transform.root != null ? g.transform.root.name : "?";

                    if (g.GetComponent<ChainsawManager>() == null) continue;
                    if (IsChildOfShopStand(g.transform)) continue;
                    if (parentName.Contains("Variant")) continue;
                    if (parentName.Contains("itemTab")) continue;

                    bool atRoot = parentName == "ROOT";
                    bool cloneRoot = atRoot && rootName == name;

                    if (string.IsNullOrEmpty(sceneName) && atRoot) { best = g; break; }
                    // For a root-level object the root is the object itself, so this records the
                    // first root-level match in a scene, checked only when no scene-less match
                    // came earlier.
                    if (fallback == null && atRoot && cloneRoot) fallback = g;
                }

                if (best != null) _prefab = best;
                else if (fallback != null) _prefab = fallback;

                if (_prefab != null)
                    LoggerInstance.Msg("chainsaw prefab=" + _prefab.name);

                DumpProbe();
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("prefab search failed: " + e.Message);
            }
        }

        private void DumpRigNames(Transform t, int depth)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                string n = c.name.ToLower();
                if (n.Contains("chest") || n.Contains("spine") || n.Contains("torso")
                    || n.Contains("neck") || n.Contains("hip") || n.Contains("pelvis"))
                {
                    LoggerInstance.Msg("rigbone " + PathOf(c) + " pos=" + c.position.ToString("F3"));
                }
                if (depth < 2) DumpRigNames(c, depth + 1);
            }
        }

        private void DumpProbe()
        {
            // Logs the prefab name and warns if the starter handle is missing, once per process.
            if (_dumpedProbe) return;
            _dumpedProbe = true;
            if (_prefab == null) return;
            LoggerInstance.Msg("chainsaw prefab=" + _prefab.name);
            Transform handle = _prefab.transform.Find("PullStartHandle");
            if (handle == null) LoggerInstance.Warning("PullStartHandle missing in prefab");
        }

        /// <summary>
        /// Builds the slash-separated path from the scene root down to t, for log messages.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string p = t.name;
            Transform cur = t.parent;
            while (cur != null)
            {
                p = cur.name + "/" + p;
                cur = cur.parent;
            }
            return p;
        }

        private void DumpT(Transform t, int depth)
        {
        }

        /// <summary>
        /// Walks from t upward through at most 20 transforms, t included. It returns true if any of
        /// their lowercased names is exactly "bar" or contains "chainsawchain".
        /// </summary>
        private static bool IsCuttingPart(Transform t)
        {
            Transform cur = t;
            int guard = 0;
            while (cur != null && guard < 20)
            {
                string n = cur.name.ToLower();
                if (n == "bar" || n.Contains("chainsawchain")) return true;
                cur = cur.parent;
                guard++;
            }
            return false;
        }

        /// <summary>
        /// Walks from t upward through at most 20 transforms, using case-sensitive substring
        /// checks. FindPrefab uses it to skip chainsaws on display stands and walls.
        /// </summary>
        private static bool IsChildOfShopStand(Transform t)
        {
            Transform cur = t;
            int guard = 0;
            while (cur != null && guard < 20)
            {
                string n = cur.name;
                if (n.Contains("ShopStand") || n.Contains("WallSocket") || n.Contains("WeaponWall")
                    || n.Contains("MeleeWall") || n.Contains("itemTab") || n.Contains("modItemTab"))
                    return true;
                cur = cur.parent;
                guard++;
            }
            return false;
        }

        /// <summary>
        /// Destroys the saws, the audio object, the overlay and the starter, then resets all
        /// per-scene state. The cable start is a sibling of the anchor, so it is destroyed
        /// separately; the handle and the cable line go with the anchor. _prefab is cleared so that
        /// each scene searches again.
        /// </summary>
        private void CleanupAll()
        {
            DestroySaw(_leftSaw);
            DestroySaw(_rightSaw);
            DestroySaw(_headSaw);
            _leftSaw = null;
            _rightSaw = null;
            _headSaw = null;

            if (_audioGo != null)
            {
                try { UnityEngine.Object.Destroy(_audioGo); } catch { }
            }
            if (_tintGo != null)
            {
                try { UnityEngine.Object.Destroy(_tintGo); } catch { }
            }
            if (_starterAnchor != null)
            {
                try { UnityEngine.Object.Destroy(_starterAnchor.gameObject); } catch { }
            }
            if (_cableStart != null)
            {
                try { UnityEngine.Object.Destroy(_cableStart.gameObject); } catch { }
            }
            _starterAnchor = null;
            _starterHandle = null;
            _cableStart = null;
            _cableEnd = null;
            _starterHand = null;
            _starterHeld = false;
            _starterRb = null;
            _starterGrab = null;
            _starterCable = null;
            _starterTried = false;
            _pulled = false;
            _pullTimer = 0f;
            _audioGo = null;
            _idleAudio = null;
            _revAudio = null;
            _oneShot = null;
            _startClip = null;
            _stopClip = null;
            _tintGo = null;
            _tintRenderer = null;
            _tintMat = null;
            _tintAlpha = 0f;

            _mode = ModeOff;
            _rev = false;
            _wasTogglePressed = false;
            _voiceDelay = 0f;
            _engineDelay = 0f;
            _prefab = null;
            _rig = null;
            _inputs = null;
            _leftGrabber = null;
            _rightGrabber = null;
            _leftHand = null;
            _rightHand = null;
            _cam = null;
            _camTimer = 0f;
            _searchTimer = 0f;
            _bindTimer = 0f;
            _rigColliders.Clear();
        }

        private static void DestroyComponentByName(GameObject obj, string componentName)
        {
            try
            {
                Component[] cs = obj.GetComponents<Component>();
                if (cs == null) return;
                for (int i = 0; i < cs.Length; i++)
                {
                    Component c = cs[i];
                    if (c == null) continue;
                    string typeName = "";
                    // The IL2CPP type name is compared first, and the managed type name is used
                    // when that is null. Every component with a matching name is destroyed.
                    try { typeName = c.GetIl2CppType()?.Name ?? c.GetType().Name; } catch { }
                    if (typeName != componentName) continue;
                    try { UnityEngine.Object.Destroy(c); } catch { }
                }
            }
            catch { }
        }

        private static void DisableComponentByName(GameObject obj, string componentName)
        {
            try
            {
                Component[] cs = obj.GetComponents<Component>();
                if (cs == null) return;
                for (int i = 0; i < cs.Length; i++)
                {
                    Component c = cs[i];
                    if (c == null) continue;
                    string typeName = "";
                    try { typeName = c.GetIl2CppType()?.Name ?? c.GetType().Name; } catch { }
                    if (typeName != componentName) continue;
                    try
                    {
                        // Only components that cast to Behaviour can be disabled; other matches
                        // are left unchanged.
                        Behaviour b = c.TryCast<Behaviour>();
                        if (b != null) b.enabled = false;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Searches all transforms, inactive ones included, and returns the first whose name starts
        /// with "Hexa4Rig", in FindObjectsOfType order.
        /// </summary>
        private static GameObject FindRigByPrefix()
        {
            Transform[] all = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                Transform t = all[i];
                if (t == null) continue;
                if (!t.name.StartsWith("Hexa4Rig", StringComparison.OrdinalIgnoreCase)) continue;
                return t.gameObject;
            }
            return null;
        }

        private static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            // The root is checked first; after that the first match in GetComponentsInChildren
            // order wins, inactive objects included.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                if (all[i].name == name) return all[i];
            }
            return null;
        }

        /// <summary>
        /// Holds one spawned saw and its motion state. progress runs from 0 (fully back) to 1
        /// (fully out). pos and rot are the last pose sent to the body and the starting point for
        /// the next step's smoothing. colliders holds only the cutting colliders that were enabled
        /// at spawn.
        /// </summary>
        private sealed class Saw
        {
            public bool isHead;
            public bool isLeft;
            public Transform hand;
            public GameObject go;
            public Rigidbody rb;
            public ChainsawManager mgr;
            public List<Collider> colliders = new List<Collider>();
            public Vector3 offset;
            public Quaternion grip;
            public float deployDistance;
            public float progress;
            public Vector3 pos;
            public Quaternion rot;
        }
    }
}
