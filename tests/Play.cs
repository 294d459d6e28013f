using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DenjiChainsaws;
using GameStandIn;
using UnityEngine;
using Xunit;

// The stand-ins keep Unity's and MelonLoader's state in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DenjiChainsaws.Tests
{
    /// <summary>The game stand-in with the mod loaded as the host loads it, its log captured.</summary>
    internal sealed class Play : IDisposable
    {
        public const string NoStarter = "StarterEnabled = false\n";
        public static readonly string SoundDir = Path.Combine(Path.GetDirectoryName(typeof(Core).Assembly.Location), "DenjiChainsawSounds");

        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private bool _quit;

        /// <summary>Starts with these lines in the preferences file (none: no file), then loads a gameplay scene.</summary>
        public Play(string settings, string scene = "Gameplay", int version = 5)
        {
            PrefsPath = Path.Combine(Path.GetTempPath(), "denji-" + Guid.NewGuid().ToString("N") + ".cfg");
            if (settings != null) File.WriteAllText(PrefsPath, "[DenjiChainsaws]\nConfigVersion = " + version + "\n" + settings);
            Console.SetOut(_log);
            Game = new Game(typeof(Core).Assembly, PrefsPath);
            if (scene != "MainMenuScene") Game.LoadScene(scene);
            Game.Wait(0.1f);
        }

        public Game Game { get; }
        public string PrefsPath { get; }
        public string Log => _log.ToString();

        public static GameObject Saw(string which) => GameObject.Find("Denji" + which + "Saw");

        public void PressB()
        {
            Game.RightController.SecondaryButtonState.Active = true;
            Game.Wait(0.05f);
            Game.RightController.SecondaryButtonState.Active = false;
            Game.Wait(0.05f);
        }

        /// <summary>Puts the right hand on the starter handle with the trigger held; answers where the handle rests.</summary>
        public Vector3 HoldStarter()
        {
            Vector3 rest = GameObject.Find("DenjiStarterHandle").transform.position;
            Game.RightHand.position = rest;
            Game.RightController.TriggerButtonState.Active = true;
            Game.Wait(0.05f);
            return rest;
        }

        /// <summary>Brings the saws out with B and waits until they have slid out.</summary>
        public void Deploy()
        {
            PressB();
            Game.Wait(0.2f);
        }

        /// <summary>Quits the game and answers the saved preferences, by name.</summary>
        public Dictionary<string, string> Quit()
        {
            if (!_quit) Game.Quit();
            _quit = true;
            return File.ReadAllLines(PrefsPath).Where(l => l.Contains(" = ")).ToDictionary(l => l.Split(" = ")[0], l => l.Split(" = ")[1]);
        }

        public void Dispose()
        {
            Quit();
            Console.SetOut(_console);
            File.Delete(PrefsPath);
        }
    }
}
