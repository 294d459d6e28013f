// The start: loads the DenjiChainsaws mod into the game stand-in as MelonLoader would, then reads
// commands from standard input, one a line ('#' starts a comment), and prints the mod's log as it
// comes. At quit or the end of input the mod shuts down and the preferences are saved.
// An argument, if given, is the preferences file (default UserData/MelonPreferences.cfg).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GameStandIn;
using Il2Cpp;
using Il2CppHurricaneVR.Framework.Shared;
using UnityEngine;

const string Usage = "commands: scene NAME | wait SECONDS | down|up left|right trigger|secondary|menu|trackpad"
    + " | grab left|right on|off | move left|right|head X Y Z | vive on|off | show | quit";

string prefs = args.Length > 0 ? args[0] : Path.Combine("UserData", "MelonPreferences.cfg");
Game game = new Game(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DenjiChainsaws.dll")), prefs);
string line;
while ((line = Console.ReadLine()) != null)
{
    int hash = line.IndexOf('#');
    string[] w = (hash >= 0 ? line.Substring(0, hash) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    if (w[0] == "quit") break;
    try
    {
        if (!Run(game, w)) Console.WriteLine(Usage);
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is NullReferenceException)
    {
        Console.WriteLine(e is NullReferenceException ? "no player rig in this scene" : Usage);
    }
}
game.Quit();

static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

static bool Run(Game game, string[] w)
{
    bool left = w.Length > 1 && w[1] == "left";
    HVRController controller = left ? game.LeftController : game.RightController;
    switch (w[0])
    {
        case "scene": game.LoadScene(w[1]); return true;
        case "wait": game.Wait(Number(w[1])); return true;
        case "down":
        case "up":
            HVRButtonState state = new HVRButtonState { Active = w[0] == "down" };
            if (w[2] == "trigger") controller.TriggerButtonState = state;
            else if (w[2] == "secondary") controller.SecondaryButtonState = state;
            else if (w[2] == "menu") controller.MenuButtonState = state;
            else if (w[2] == "trackpad") controller.TrackpadButtonState = state;
            else return false;
            return true;
        case "grab": (left ? game.LeftGrabber : game.RightGrabber).IsGrabbing = w[2] == "on"; return true;
        case "move":
            Transform part = w[1] == "head" ? game.Head : left ? game.LeftHand : game.RightHand;
            part.position = new Vector3(Number(w[2]), Number(w[3]), Number(w[4]));
            return true;
        case "vive":
            HVRControllerType type = w[1] == "on" ? HVRControllerType.Vive : HVRControllerType.Oculus;
            game.LeftController.ControllerType = type;
            game.RightController.ControllerType = type;
            return true;
        case "show": Show(game); return true;
        default: return false;
    }
}

// What the player would see and hear.
static void Show(Game game)
{
    Console.WriteLine("-- t=" + Time.time.ToString("F2", CultureInfo.InvariantCulture) + "s scene=" + game.SceneName);
    GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
    foreach (GameObject g in all.Where(g => g.name.StartsWith("Denji") && g.name != "DenjiBloodDrop"))
    {
        string text = "  " + g.name + " at " + g.transform.position.ToString("F2") + (g.activeInHierarchy ? "" : " (hidden)");
        ChainsawManager saw = g.GetComponent<ChainsawManager>();
        AudioSource[] sources = g.GetComponents<AudioSource>();
        if (saw != null)
        {
            string shown = string.Join(",", ((Renderer[])g.GetComponentsInChildren<Renderer>(true)).Where(r => r.enabled).Select(r => r.name));
            text += " rot=" + g.transform.rotation.eulerAngles.ToString("F0") + " running=" + saw.isRunning
                + " revved=" + saw.isRevved + " shows=" + shown + " own sound=" + (sources.Any(s => s.isPlaying) ? "on" : "off");
        }
        Material tint = g.GetComponent<MeshRenderer>()?.material;
        if (g.name == "DenjiChainsawTint" && tint != null)
            text += " alpha=" + tint.color.a.ToString("F3", CultureInfo.InvariantCulture);
        Console.WriteLine(text);
        if (saw != null) continue;
        foreach (AudioSource s in sources)
        {
            if (s.clip != null)
                Console.WriteLine("    loop " + s.clip.name + " volume=" + s.volume.ToString("F2", CultureInfo.InvariantCulture)
                    + (s.isPlaying ? " playing" : " stopped"));
            foreach (var shot in s.oneShots.Where(o => Time.time < o.startedAt + o.clip.length))
                Console.WriteLine("    one-shot " + shot.clip.name + " volume=" + shot.volumeScale.ToString("F2", CultureInfo.InvariantCulture));
        }
    }
    int drops = all.Count(g => g.name == "DenjiBloodDrop");
    Console.WriteLine("  blood drops: " + drops);
}
