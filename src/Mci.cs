using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DenjiChainsaws
{
    /// <summary>
    /// Plays a sound file through Windows' Media Control Interface (winmm), outside Unity's audio.
    /// Each call answers false on failure and leaves MCI's error text, or the exception's message
    /// when winmm can't be called, in LastError.
    /// </summary>
    public static class Mci
    {
        [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnString, int returnLength, IntPtr callback);

        [DllImport("winmm.dll", EntryPoint = "mciGetErrorStringW", CharSet = CharSet.Unicode)]
        private static extern bool mciGetErrorString(int error, StringBuilder text, int length);

        public static string LastError { get; private set; } = "";

        /// <summary>
        /// Opens the file under the alias, closing whatever the alias held, at a volume of 0 to 1.
        /// </summary>
        public static bool Open(string alias, string path, float volume)
        {
            Send("close " + alias);
            int mciVolume = (int)Math.Round(Math.Clamp(volume, 0f, 1f) * 1000f);
            return Send("open \"" + path + "\" type mpegvideo alias " + alias)
                && Send("setaudio " + alias + " volume to " + mciVolume);
        }

        public static bool Play(string alias)
        {
            return Send("play " + alias + " from 0");
        }

        public static bool Close(string alias)
        {
            return Send("close " + alias);
        }

        private static bool Send(string command)
        {
            try
            {
                int error = mciSendString(command, null, 0, IntPtr.Zero);
                if (error == 0) return true;
                StringBuilder text = new StringBuilder(256);
                LastError = mciGetErrorString(error, text, text.Capacity) ? text.ToString() : "MCI error " + error;
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            return false;
        }
    }
}
