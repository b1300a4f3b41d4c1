// Stand-in for the app's native PlayStation emulator core (PhoneDirect3DXamlAppComponent): keeps what it is given, emulates nothing.
using System;
using System.Collections.Generic;
using System.IO;
using PhoneStandIn;

namespace PhoneDirect3DXamlAppComponent
{
    public sealed class Direct3DBackground
    {
        private const string StateHeader = "PSX-STANDIN-STATE";
        private const int FrameWidth = 320;
        private const int FrameHeight = 240;
        private const int FrameStride = 640;

        private static string rom;
        private static byte[] romBytes;
        private static string disk;
        private static bool paused;
        private static int resets;
        private static int lastLoadedState = -1;
        private static int orientation;
        private static float volume;
        private static object[] config;
        private static readonly Dictionary<int, int[]> keys = new Dictionary<int, int[]>();

        public string Rom
        {
            get { return rom; }
        }

        public string Disk
        {
            get { return disk; }
        }

        public bool IsPaused
        {
            get { return paused; }
        }

        public int Resets
        {
            get { return resets; }
        }

        public int LastLoadedState
        {
            get { return lastLoadedState; }
        }

        public int Orientation
        {
            get { return orientation; }
        }

        public float Volume
        {
            get { return volume; }
        }

        public object[] Config
        {
            get { return config; }
        }

        public IReadOnlyDictionary<int, int[]> Keys
        {
            get { return keys; }
        }

        public object CreateContentProvider()
        {
            return new object();
        }

        public int LoadRom(string name, bool autoSave)
        {
            string path = LocalPath(name);
            if (!File.Exists(path))
            {
                return 1;
            }
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] bytes = new byte[(int)Math.Min(stream.Length, FrameWidth * FrameHeight)];
                stream.ReadExactly(bytes);
                romBytes = bytes;
            }
            rom = name;
            disk = name;
            paused = false;
            lastLoadedState = -1;
            string memoryCard = LocalPath(name + ".mcr");
            if (!File.Exists(memoryCard))
            {
                File.WriteAllBytes(memoryCard, new byte[128 * 1024]);
            }
            if (autoSave && File.Exists(StatePath(0)))
            {
                LoadState(0);
            }
            return 0;
        }

        public int ChangeDisk(string name)
        {
            if (!File.Exists(LocalPath(name)))
            {
                return 1;
            }
            disk = name;
            return 0;
        }

        public void SaveState(int slot)
        {
            RequireGame();
            File.WriteAllText(StatePath(slot), StateHeader + "\n" + rom + "\n" + disk + "\n");
        }

        public void LoadState(int slot)
        {
            RequireGame();
            string path = StatePath(slot);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No saved state in slot " + slot, path);
            }
            string[] lines = File.ReadAllLines(path);
            if (lines.Length < 3 || lines[0] != StateHeader)
            {
                throw new InvalidDataException("Not a saved state: " + path);
            }
            disk = lines[2];
            lastLoadedState = slot;
        }

        public void Reset()
        {
            resets++;
        }

        public void Pause()
        {
            paused = true;
        }

        public void Resume()
        {
            paused = false;
        }

        public void Close()
        {
            rom = null;
            romBytes = null;
            disk = null;
        }

        public void Exit()
        {
            Close();
        }

        public void SetOrientation(int orientation)
        {
            Direct3DBackground.orientation = orientation;
        }

        public void setVolume(float volume)
        {
            Direct3DBackground.volume = volume;
        }

        public void setKey(int key, int px, int py, int lx, int ly)
        {
            keys[key] = new[] { px, py, lx, ly };
        }

        public void setConfig(int imageSize, int frameSkip, bool bios, bool sound, int vcTransparency, int cpuSpeed, int cpuBias, bool videoLight, bool videoBlend, bool skin, bool analog, bool soundIrq, bool frameLimit, bool accelerometer)
        {
            config = new object[] { imageSize, frameSkip, bios, sound, vcTransparency, cpuSpeed, cpuBias, videoLight, videoBlend, skin, analog, soundIrq, frameLimit, accelerometer };
        }

        public int[] GetFramebuffer(out int width, out int height)
        {
            RequireGame();
            width = FrameWidth;
            height = FrameHeight;
            int[] pixels = new int[FrameStride * FrameHeight];
            for (int y = 0; y < FrameHeight; y++)
            {
                for (int x = 0; x < FrameWidth; x++)
                {
                    int grey = romBytes.Length == 0 ? 0 : romBytes[(x + FrameWidth * y) % romBytes.Length];
                    pixels[x + FrameStride * y] = unchecked((int)0xFF000000) | grey << 16 | grey << 8 | grey;
                }
            }
            return pixels;
        }

        private static void RequireGame()
        {
            if (rom == null)
            {
                throw new InvalidOperationException("No game is running.");
            }
        }

        private static string LocalPath(string name)
        {
            return Path.Combine(LocalStore.Root, name);
        }

        private static string StatePath(int slot)
        {
            return LocalPath(rom + slot + ".sav");
        }
    }
}
