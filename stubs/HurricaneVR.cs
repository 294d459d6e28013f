// Stand-in for HurricaneVR, the VR interaction framework the game is built on (as IL2CPP proxies):
// grabbables, the hand grabber, the controllers with their button states, and the HexaBody rig's
// inputs. The game stand-in sets the states from its commands.
using UnityEngine;

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : Behaviour
    {
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRHandGrabber : Behaviour
    {
        public bool IsGrabbing { get; set; }
    }
}

namespace Il2CppHurricaneVR.Framework.Shared
{
    public enum HVRControllerType { Oculus, Vive }

    public struct HVRButtonState
    {
        public bool Active;
    }

    public class HVRController : Behaviour
    {
        public HVRControllerType ControllerType;
        public HVRButtonState TriggerButtonState;
        public HVRButtonState SecondaryButtonState;
        public HVRButtonState MenuButtonState;
        public HVRButtonState TrackpadButtonState;
    }

    public class HVRHexaBodyInputs : Behaviour
    {
        public HVRController LeftController;
        public HVRController RightController;
    }
}
