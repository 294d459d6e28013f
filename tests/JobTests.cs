/*
 * Drives the mod end to end through Play, which is built from a config text (null for no config)
 * and sometimes a starting scene, and is disposed after each test. Tests that don't exercise the
 * pull starter begin their config with Play.NoStarter. Each test acts as the player would, by
 * pressing B, pulling the starter handle, moving hands, pressing triggers or loading scenes. It
 * advances time with Game.Wait, then checks the saws found by Play.Saw, the mod's log, its audio
 * and tint objects, or the settings that Quit returns.
 */
using System.IO;
using System.Linq;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Shared;
using UnityEngine;
using Xunit;

namespace DenjiChainsaws.Tests
{
    /// <summary>One test or a few for each job of the mod, driven as the game drives it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The three saw names that Play.Saw accepts; tests loop over them to check every saw at
        /// once.
        /// </summary>
        private static readonly string[] Which = { "Left", "Right", "Head" };

        /// <summary>
        /// Positions match within 2 mm, which leaves room for float error after rotations and
        /// offsets.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 0.002f, "expected " + expected + ", was " + actual);

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects, so a hidden drop still
        /// counts here.
        /// </summary>
        private static GameObject[] Named(string name) =>
            ((GameObject[])Resources.FindObjectsOfTypeAll<GameObject>()).Where(g => g.name == name).ToArray();

        [Fact]
        public void Settings_AnOldConfigIsMigratedStepByStepAndKeepsItsOwnValues()
        {
            using Play p = new Play("HeadOffsetX = 0.3\nStartVolume = 0.5\nStarterDown = 0.9\nStarterOut = 0.9\nStarterDelay = 2.0\n", "MainMenuScene", 3);
            // Quit shuts the mod down and returns the saved settings as key-to-text pairs.
            var saved = p.Quit();
            Assert.Contains("Denji Chainsaws v0.3.0", p.Log);
            // Values from the old config are kept (HeadOffsetX 0.3, StartVolume 0.5), but the
            // starter values are replaced on migration: 0.9 becomes 0.3 and 0.15, and 2.0 becomes
            // 0.35. ConfigVersion ends at 5.
            Assert.Equal(("0.3", "0.5", "0.3", "0.15", "0.35", "5"), (saved["HeadOffsetX"], saved["StartVolume"],
                saved["StarterDown"], saved["StarterOut"], saved["StarterDelay"], saved["ConfigVersion"]));
        }

        [Fact]
        public void Settings_ANewConfigGetsTheDefaultsAndStartVolume08()
        {
            using Play p = new Play(null, "MainMenuScene");
            var saved = p.Quit();
            // A fresh config holds exactly 25 keys.
            Assert.Equal(25, saved.Count);
            Assert.Equal(("0.8", "0.1", "-22.0", "true", "0.22", "5"), (saved["StartVolume"], saved["HeadOffsetZ"],
                saved["HeadPitch"], saved["StarterEnabled"], saved["StarterPull"], saved["ConfigVersion"]));
        }

        [Fact]
        public void Binding_NoRigInTheMenu_ARigThatAppearsLaterIsBoundWithinASecond()
        {
            using Play p = new Play(Play.NoStarter, "MainMenuScene");
            // The menu has no rig, so after 1.5 s nothing may have been bound.
            p.Game.Wait(1.5f);
            Assert.DoesNotContain("rig=", p.Log);
            p.Game.SpawnRig();
            // The late rig gets a different name so the log proves it was found by search after it
            // appeared.
            GameObject.Find(GameStandIn.Game.RigName).name = "HEXA4RIG late";
            p.Game.Wait(1f);
            Assert.Contains("rig=HEXA4RIG late inputs=True L=True R=True", p.Log);
            p.Deploy();
            // With the rig's default hand rotation, the left saw rests 14 cm below and 3 cm behind
            // the hand.
            Near(p.Game.LeftHand.position + new Vector3(0f, -0.14f, -0.03f), Play.Saw("Left").transform.position);
        }

        [Fact]
        public void Binding_WithoutAMainCameraTheStereoCameraIsUsed()
        {
            using Play p = new Play(Play.NoStarter, "MainMenuScene");
            p.Game.LoadScene("Arena");
            // Untagging the head leaves no MainCamera, and its stereo target is cleared, so only
            // the spectator camera renders to both eyes.
            p.Game.Head.gameObject.tag = "Untagged";
            p.Game.Head.GetComponent<Camera>().stereoTargetEye = StereoTargetEyeMask.None;
            new GameObject("Spectator").AddComponent<Camera>().stereoTargetEye = StereoTargetEyeMask.Both;
            p.Deploy();
            Assert.Contains("tint created cam=Spectator", p.Log);
        }

        [Fact]
        public void Starter_AFullPullBringsTheSawsOutAfterTheDelay_AShortOneAndBDoNot()
        {
            using Play p = new Play("");
            // The handle hangs two levels below the pelvis, so it moves with the body.
            Transform handle = GameObject.Find("DenjiStarterHandle").transform;
            Assert.Equal("PlayerHexaPelvis", handle.parent.parent.name);
            // With the starter enabled, B alone brings out no saw.
            p.PressB();
            Assert.Null(Play.Saw("Right"));

            Vector3 rest = p.HoldStarter();
            // A 0.15 m pull is shorter than the default StarterPull of 0.22, so even 0.6 s later
            // nothing comes out, though the handle follows the hand.
            p.Game.RightHand.position = rest + Vector3.forward * 0.15f;
            p.Game.Wait(0.6f);
            Assert.Null(Play.Saw("Right"));
            Near(rest + Vector3.forward * 0.15f, handle.position);

            // A 0.25 m pull passes 0.22. The waits of 0.3 s and then 0.1 s bracket the delay: no
            // saw at 0.3 s, a saw by 0.4 s.
            p.Game.RightHand.position = rest + Vector3.forward * 0.25f;
            p.Game.Wait(0.3f);
            Assert.Null(Play.Saw("Right"));
            p.Game.Wait(0.1f);
            Assert.NotNull(Play.Saw("Right"));
        }

        [Fact]
        public void Deploy_BBringsOutThreeCopiesOfThePrefabShowingAndCollidingOnlyWithBarAndChain()
        {
            using Play p = new Play(Play.NoStarter);
            // The shop display's Body is renamed, so a saw that still has a Body child cannot have
            // been copied from that display.
            GameObject.Find("ShopStand").transform.Find("Chainsaw/Body").gameObject.name = "DisplayBody";
            // While the left hand grabs something, B brings out no left saw.
            p.Game.LeftGrabber.IsGrabbing = true;
            p.PressB();
            Assert.Null(Play.Saw("Left"));

            p.Game.LeftGrabber.IsGrabbing = false;
            p.PressB();
            Vector3 sliding = Play.Saw("Right").transform.position;
            p.Game.Wait(0.2f);
            // Moving more than 5 cm in 0.2 s shows the saw is still sliding out rather than
            // appearing in place.
            Assert.True(Vector3.Distance(sliding, Play.Saw("Right").transform.position) > 0.05f);
            Collider pelvis = GameObject.Find("PlayerHexaPelvis").GetComponent<Collider>();
            foreach (string which in Which)
            {
                GameObject saw = Play.Saw(which);
                Assert.NotNull(saw.transform.Find("Body"));
                string[] cutting = { "Bar", "ChainsawChain" };
                // Only the bar and chain stay visible and colliding, in that order. Their
                // colliders ignore the pelvis, grabbing is off, and the saw counts as running.
                Assert.Equal(cutting, ((Renderer[])saw.GetComponentsInChildren<Renderer>(true)).Where(r => r.enabled).Select(r => r.name));
                Collider[] colliding = ((Collider[])saw.GetComponentsInChildren<Collider>(true)).Where(c => c.enabled).ToArray();
                Assert.Equal(cutting, colliding.Select(c => c.name));
                Assert.All(colliding, c => Assert.True(Physics.GetIgnoreCollision(c, pelvis)));
                Assert.False(saw.GetComponent<HVRGrabbable>().enabled);
                Assert.True(saw.GetComponent<ChainsawManager>().isRunning);
            }
        }

        [Fact]
        public void Deploy_OnViveTheTrackpadDoesWhatBDoes()
        {
            using Play p = new Play(Play.NoStarter);
            p.Game.LeftController.ControllerType = HVRControllerType.Vive;
            // On Vive the secondary button alone does nothing. The trackpad press below deploys.
            p.Game.LeftController.SecondaryButtonState.Active = true;
            p.Game.Wait(0.1f);
            Assert.Null(Play.Saw("Left"));
            p.Game.LeftController.TrackpadButtonState.Active = true;
            p.Game.Wait(0.1f);
            Assert.NotNull(Play.Saw("Left"));
        }

        [Fact]
        public void Deploy_WithoutThePrefabNothingComesOut()
        {
            using Play p = new Play(Play.NoStarter);
            // Object.Destroy takes effect at the end of the frame, hence the short wait before
            // deploying.
            Object.Destroy(p.Game.Prefab);
            p.Game.Wait(0.05f);
            p.Deploy();
            Assert.Contains("Chainsaw prefab not found", p.Log);
            Assert.Null(Play.Saw("Left"));
        }

        [Fact]
        public void Follow_HandSawsFollowTheHands_TheHeadSawTheCameraWithTheHeadSettings()
        {
            using Play p = new Play(Play.NoStarter + "HeadOffsetX = 0.0\nHeadOffsetY = 0.0\nHeadOffsetZ = 0.3\nHeadPitch = 0.0\n"
                + "HeadYaw = 90.0\nHeadRoll = 0.0\nHeadScale = 2.0\nHandScale = 0.1\n");
            p.Deploy();
            Transform hand = p.Game.RightHand;
            hand.position = new Vector3(0.5f, 1.2f, 0.6f);
            hand.rotation = Quaternion.Euler(0f, 90f, 0f);
            p.Game.Head.position = new Vector3(0f, 1.7f, 0.1f);
            p.Game.Wait(0.1f);

            Transform saw = Play.Saw("Right").transform;
            // Hand at (0.5, 1.2, 0.6) turned 90° about Y. The offset (0, 0.06, -0.03) rotates to
            // (-0.03, 0.06, 0), giving (0.47, 1.26, 0.6).
            Near(hand.position + hand.rotation * new Vector3(0f, 0.06f, -0.03f), saw.position);
            Assert.True(Quaternion.Angle(hand.rotation * Quaternion.Euler(0f, 180f, 90f), saw.rotation) < 0.1f);
            Transform head = Play.Saw("Head").transform;
            // HeadOffsetZ 0.3 turned by HeadYaw 90 becomes +0.3 along X, so from the head at (0,
            // 1.7, 0.1) the saw sits at (0.3, 1.7, 0.1).
            Near(new Vector3(0.3f, 1.7f, 0.1f), head.position);
            // HeadScale 2.0 appears directly; HandScale 0.1 shows as a local scale of 0.2.
            Assert.Equal((2f, 0.2f), (head.localScale.x, saw.localScale.x));
        }

        [Fact]
        public void Rev_TheTriggerRevsAllThreeSawsAndLetsThemIdle()
        {
            using Play p = new Play(Play.NoStarter);
            p.Deploy();
            // One hand's trigger revs all three saws, not only that hand's.
            p.Game.LeftController.TriggerButtonState.Active = true;
            p.Game.Wait(0.05f);
            Assert.All(Which, w => Assert.True(Play.Saw(w).GetComponent<ChainsawManager>().isRevved));
            p.Game.LeftController.TriggerButtonState.Active = false;
            p.Game.Wait(0.05f);
            Assert.All(Which, w => Assert.False(Play.Saw(w).GetComponent<ChainsawManager>().isRevved));
        }

        [Fact]
        public void Retract_BSlidesTheSawsBackAndDestroysThem_BAgainBringsThemOut()
        {
            using Play p = new Play(Play.NoStarter);
            p.Deploy();
            Vector3 outAt = Play.Saw("Right").transform.position;
            p.PressB();
            // Right after B the saw has moved over 10 cm back, and within 0.1 s all three are
            // destroyed.
            Assert.True(Vector3.Distance(outAt, Play.Saw("Right").transform.position) > 0.1f);
            p.Game.Wait(0.1f);
            Assert.All(Which, w => Assert.Null(Play.Saw(w)));
            p.Deploy();
            Assert.All(Which, w => Assert.NotNull(Play.Saw(w)));
        }

        [Fact]
        public void Sound_StartClipThenIdleLoopThenRevLoopThenStopClip()
        {
            using Play p = new Play(Play.NoStarter + "StartVolume = 0.7\nIdleVolume = 0.9\nRevVolume = 0.6\nStopVolume = 0.4\n");
            p.PressB();
            AudioSource[] sources = GameObject.Find("DenjiChainsawAudio").GetComponents<AudioSource>();
            // The mod's own audio object carries three sources, in the order idle loop, rev loop,
            // one-shot.
            AudioSource idle = sources[0], rev = sources[1], shot = sources[2];
            Assert.Equal(("chainsaw_start", 0.7f), (shot.oneShots.Single().clip.name, shot.oneShots.Single().volumeScale));
            // Both loops start silent while the start clip plays.
            Assert.Equal((0f, 0f), (idle.volume, rev.volume));
            p.Game.Wait(1.2f);
            Assert.Equal((0.9f, 0f, true), (idle.volume, rev.volume, idle.isPlaying));
            // The saws' own AudioSources stay silent; all sound comes from the mod's audio object.
            Assert.All(Which, w => Assert.All((AudioSource[])Play.Saw(w).GetComponents<AudioSource>(), s => Assert.False(s.isPlaying)));

            p.Game.RightController.TriggerButtonState.Active = true;
            p.Game.Wait(0.5f);
            // While revving, the idle loop is muted and the rev loop plays at RevVolume 0.6.
            Assert.Equal((0f, 0.6f), (idle.volume, rev.volume));
            p.Game.RightController.TriggerButtonState.Active = false;
            p.PressB();
            Assert.Equal((false, false), (idle.isPlaying, rev.isPlaying));
            Assert.Equal(("chainsaw_stop", 0.4f), (shot.oneShots.Single().clip.name, shot.oneShots.Single().volumeScale));
        }

        [Fact]
        public void Voice_TheWavIsUnpackedBesideTheModPlays04SecondsAfterDeployAndIsClosedAtShutdown()
        {
            // Removing the folder first makes the test prove the WAV is unpacked, not left over
            // from an earlier run.
            if (Directory.Exists(Play.SoundDir)) Directory.Delete(Play.SoundDir, true);
            using Play p = new Play(Play.NoStarter);
            p.PressB();
            Assert.True(File.Exists(Path.Combine(Play.SoundDir, "denji_damn.wav")));
            Assert.Contains("movie sounds voice=True", p.Log);
            // The voice has not played yet right after B; it is logged only once the further 0.35
            // s have passed.
            Assert.DoesNotContain("] voice play", p.Log);
            p.Game.Wait(0.35f);
            Assert.Contains("] voice play\n", p.Log);
            p.Quit();
            // After Quit, the voice alias can no longer be played.
            Assert.False(Mci.Play("denji_voice"));
        }

        [Fact]
        public void Voice_AFileThatCannotBeOpenedIsLoggedAndTheSawsStillWork()
        {
            Directory.CreateDirectory(Play.SoundDir);
            // The text is not a WAV but is longer than a header, so opening it fails at the format
            // check.
            File.WriteAllText(Path.Combine(Play.SoundDir, "denji_damn.wav"), "not a wav file at all, but longer than a header");
            try
            {
                using Play p = new Play(Play.NoStarter);
                p.Deploy();
                p.Game.Wait(0.5f);
                Assert.Contains("voice mci failed: The file is not a WAV file", p.Log);
                Assert.DoesNotContain("] voice play", p.Log);
                Assert.NotNull(Play.Saw("Head"));
            }
            finally
            {
                // The bad file is removed so later tests unpack a real WAV.
                Directory.Delete(Play.SoundDir, true);
            }
        }

        [Fact]
        public void Tint_FadesToTheIntensity_HigherWhileRevving_OffAfterRetract()
        {
            using Play p = new Play(Play.NoStarter + "TintIntensity = 0.4\n");
            p.Deploy();
            p.Game.Wait(0.3f);
            GameObject tint = GameObject.Find("DenjiChainsawTint");
            Material material = tint.GetComponent<MeshRenderer>().material;
            Assert.Equal(0.4f, material.color.a, 3);
            p.Game.LeftController.TriggerButtonState.Active = true;
            p.Game.Wait(0.3f);
            // Revving raises the tint from TintIntensity 0.4 to 0.54. After retracting, it fades
            // to 0 and the object is deactivated.
            Assert.Equal(0.54f, material.color.a, 3);
            p.Game.LeftController.TriggerButtonState.Active = false;
            p.PressB();
            p.Game.Wait(0.5f);
            Assert.Equal((0f, false), (material.color.a, tint.activeSelf));
        }

        [Fact]
        public void Blood_ABurstAtEachHandAndTheHead_ClampedAmount_GoneAfter21Seconds()
        {
            using Play p = new Play(Play.NoStarter + "BloodAmount = 5.0\n");
            p.PressB();
            GameObject[] drops = Named("DenjiBloodDrop");
            // Three bursts of 156 make 468. Hand drops start within 5 cm of each hand, and all
            // drops are gone after 2.1 s.
            Assert.Equal(3 * 156, drops.Length);
            Assert.Equal(156, drops.Count(d => Vector3.Distance(d.transform.position, p.Game.LeftHand.position) < 0.05f));
            Assert.Equal(156, drops.Count(d => Vector3.Distance(d.transform.position, p.Game.RightHand.position) < 0.05f));
            p.Game.Wait(2.1f);
            Assert.Empty(Named("DenjiBloodDrop"));
        }

        [Fact]
        public void Cleanup_APullStillCountingDownAtASceneLoadBringsNothingOutInTheNextScene()
        {
            using Play p = new Play("");
            Vector3 rest = p.HoldStarter();
            // A 0.3 m pull starts the countdown, and the scene loads 0.1 s later, before it ends.
            p.Game.RightHand.position = rest + Vector3.forward * 0.3f;
            p.Game.Wait(0.1f);
            p.Game.LoadScene("Arena");
            p.Game.Wait(1f);
            // The handle is rebuilt in the new scene, but the cancelled countdown brings no saw
            // out even 1 s later.
            Assert.NotNull(GameObject.Find("DenjiStarterHandle"));
            Assert.Null(Play.Saw("Right"));
        }

        [Fact]
        public void Cleanup_ASceneLoadResetsAndBindsTheNewRig_ShutdownRemovesAllTheModMade()
        {
            using Play p = new Play(Play.NoStarter);
            p.Deploy();
            p.Game.LoadScene("Arena");
            p.Game.Wait(0.1f);
            // Splitting on the rig name yields one piece more than its count, so 2 means the rig
            // was bound once per scene.
            Assert.Equal(2, p.Log.Split("rig=Hexa4Rig26.10.23").Length - 1);
            p.Deploy();
            Assert.All(Which, w => Assert.NotNull(Play.Saw(w)));
            p.Quit();
            // After shutdown no object named Denji… remains, except blood drops.
            Assert.DoesNotContain((GameObject[])Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name.StartsWith("Denji") && g.name != "DenjiBloodDrop");
        }
    }
}
