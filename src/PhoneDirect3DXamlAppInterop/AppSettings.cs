/*
 * Keeps the app's options in the application's isolated-storage settings. Each property reads its
 * own key through GetValueOrDefault, which falls back to that property's default when the key was
 * never written. Each property writes through AddOrUpdateValue, which stores the value and saves
 * at once. Reading never writes a default back, so a setting reads its default until its setter
 * first runs. The int[] properties each hold four numbers for one on-screen key: its position in
 * portrait and its position in landscape.
 */
using System.IO.IsolatedStorage;

namespace PhoneDirect3DXamlAppInterop
{
    public class AppSettings
    {
        /// <summary>
        /// The single store behind every property, with each key spelled like the property's name.
        /// If a key string is changed, values saved under the old key are no longer read and the
        /// property returns its default.
        /// </summary>
        IsolatedStorageSettings settings;

        public AppSettings()
        {
            settings = IsolatedStorageSettings.ApplicationSettings;
        }

        /// <summary>
        /// The indexer adds the key or replaces its value, and Save then writes the store out.
        /// Every setter call is therefore saved on its own, and setting several properties in a row
        /// saves once for each of them.
        /// </summary>
        public void AddOrUpdateValue(string Key, object value)
        {
            settings[Key] = value;
            settings.Save();
        }

        /// <summary>
        /// A stored value is unboxed with a plain cast. A value stored under a different type than
        /// T, such as a long read as int, throws InvalidCastException instead of giving the
        /// default.
        /// </summary>
        public T GetValueOrDefault<T>(string Key, T defaultValue)
        {
            if (settings.Contains(Key))
                return (T)settings[Key];
            return defaultValue;
        }

        /// <summary>
        /// ImageSizeSetting, FrameSkipSetting, CpuSpeedSetting, CpuBiasSetting and OrientSetting
        /// all read 0 until first set.
        /// </summary>
        public int ImageSizeSetting
        {
            get { return GetValueOrDefault<int>("ImageSizeSetting", 0); }
            set { AddOrUpdateValue("ImageSizeSetting", value); }
        }

        public int FrameSkipSetting
        {
            get { return GetValueOrDefault<int>("FrameSkipSetting", 0); }
            set { AddOrUpdateValue("FrameSkipSetting", value); }
        }

        public int VcTransparencySetting
        {
            // Unlike the other int settings, this one reads 128 when unset, and VolumeSetting
            // reads 255.
            get { return GetValueOrDefault<int>("VcTransparencySetting", 128); }
            set { AddOrUpdateValue("VcTransparencySetting", value); }
        }

        public int CpuSpeedSetting
        {
            get { return GetValueOrDefault<int>("CpuSpeedSetting", 0); }
            set { AddOrUpdateValue("CpuSpeedSetting", value); }
        }

        public int CpuBiasSetting
        {
            get { return GetValueOrDefault<int>("CpuBiasSetting", 0); }
            set { AddOrUpdateValue("CpuBiasSetting", value); }
        }

        public int VolumeSetting
        {
            get { return GetValueOrDefault<int>("VolumeSetting", 255); }
            set { AddOrUpdateValue("VolumeSetting", value); }
        }

        public int OrientSetting
        {
            get { return GetValueOrDefault<int>("OrientSetting", 0); }
            set { AddOrUpdateValue("OrientSetting", value); }
        }

        /// <summary>
        /// Bool settings read false when unset, except SoundSetting, FrameLimitSetting and
        /// FirstRunSetting, which read true until a false is stored.
        /// </summary>
        public bool BiosSetting
        {
            get { return GetValueOrDefault<bool>("BiosSetting", false); }
            set { AddOrUpdateValue("BiosSetting", value); }
        }

        public bool SoundSetting
        {
            get { return GetValueOrDefault<bool>("SoundSetting", true); }
            set { AddOrUpdateValue("SoundSetting", value); }
        }

        public bool VideoLightSetting
        {
            get { return GetValueOrDefault<bool>("VideoLightSetting", false); }
            set { AddOrUpdateValue("VideoLightSetting", value); }
        }

        public bool VideoBlendSetting
        {
            get { return GetValueOrDefault<bool>("VideoBlendSetting", false); }
            set { AddOrUpdateValue("VideoBlendSetting", value); }
        }

        public bool SkinSetting
        {
            get { return GetValueOrDefault<bool>("SkinSetting", false); }
            set { AddOrUpdateValue("SkinSetting", value); }
        }

        public bool AnalogSetting
        {
            get { return GetValueOrDefault<bool>("AnalogSetting", false); }
            set { AddOrUpdateValue("AnalogSetting", value); }
        }

        public bool SIrqSetting
        {
            get { return GetValueOrDefault<bool>("SIrqSetting", false); }
            set { AddOrUpdateValue("SIrqSetting", value); }
        }

        public bool FrameLimitSetting
        {
            get { return GetValueOrDefault<bool>("FrameLimitSetting", true); }
            set { AddOrUpdateValue("FrameLimitSetting", value); }
        }

        public bool AccellSetting
        {
            get { return GetValueOrDefault<bool>("AccellSetting", false); }
            set { AddOrUpdateValue("AccellSetting", value); }
        }

        public bool MogaSetting
        {
            get { return GetValueOrDefault<bool>("MogaSetting", false); }
            set { AddOrUpdateValue("MogaSetting", value); }
        }

        public bool ScreenSaverSetting
        {
            get { return GetValueOrDefault<bool>("ScreenSaverSetting", false); }
            set { AddOrUpdateValue("ScreenSaverSetting", value); }
        }

        public bool AutoSaveSetting
        {
            get { return GetValueOrDefault<bool>("AutoSaveSetting", false); }
            set { AddOrUpdateValue("AutoSaveSetting", value); }
        }

        public bool FirstRunSetting
        {
            get { return GetValueOrDefault<bool>("FirstRunSetting", true); }
            set { AddOrUpdateValue("FirstRunSetting", value); }
        }

        // Key positions: portrait x, y, landscape x, y.
        public int[] PadKeyPosSetting
        {
            // Example: with nothing stored, this key sits at (10, 560) in portrait and (10, 250)
            // in landscape. Each read of an unset array property builds a new default array, so
            // changing its items stores nothing. Assign the whole array through the setter to keep
            // a change.
            get { return GetValueOrDefault<int[]>("PadKeyPosSetting", new int[] { 10, 560, 10, 250 }); }
            set { AddOrUpdateValue("PadKeyPosSetting", value); }
        }

        /// <summary>
        /// In portrait, TKeyPosSetting (335, 575) and XKeyPosSetting (335, 710) share an x, while
        /// SKeyPosSetting (270, 645) and CKeyPosSetting (405, 645) share a y that lies between
        /// them. The landscape defaults of all four add 300 to each x and subtract 320 from each y.
        /// </summary>
        public int[] XKeyPosSetting
        {
            get { return GetValueOrDefault<int[]>("XKeyPosSetting", new int[] { 335, 710, 635, 390 }); }
            set { AddOrUpdateValue("XKeyPosSetting", value); }
        }

        public int[] CKeyPosSetting
        {
            get { return GetValueOrDefault<int[]>("CKeyPosSetting", new int[] { 405, 645, 705, 325 }); }
            set { AddOrUpdateValue("CKeyPosSetting", value); }
        }

        public int[] TKeyPosSetting
        {
            get { return GetValueOrDefault<int[]>("TKeyPosSetting", new int[] { 335, 575, 635, 255 }); }
            set { AddOrUpdateValue("TKeyPosSetting", value); }
        }

        public int[] SKeyPosSetting
        {
            get { return GetValueOrDefault<int[]>("SKeyPosSetting", new int[] { 270, 645, 570, 325 }); }
            set { AddOrUpdateValue("SKeyPosSetting", value); }
        }

        public int[] L1KeyPosSetting
        {
            // In portrait, L1, R1, L2 and R2 all default to y 10. In landscape, L1 and R1 sit at y
            // 20, and L2 and R2 sit at y 70 under them, at the same x values of 20 and 716.
            get { return GetValueOrDefault<int[]>("L1KeyPosSetting", new int[] { 20, 10, 20, 20 }); }
            set { AddOrUpdateValue("L1KeyPosSetting", value); }
        }

        public int[] R1KeyPosSetting
        {
            get { return GetValueOrDefault<int[]>("R1KeyPosSetting", new int[] { 390, 10, 716, 20 }); }
            set { AddOrUpdateValue("R1KeyPosSetting", value); }
        }

        public int[] L2KeyPosSetting
        {
            get { return GetValueOrDefault<int[]>("L2KeyPosSetting", new int[] { 150, 10, 20, 70 }); }
            set { AddOrUpdateValue("L2KeyPosSetting", value); }
        }

        public int[] R2KeyPosSetting
        {
            get { return GetValueOrDefault<int[]>("R2KeyPosSetting", new int[] { 250, 10, 716, 70 }); }
            set { AddOrUpdateValue("R2KeyPosSetting", value); }
        }

        public int[] StKeyPosSetting
        {
            // The default is (265, 450) in portrait and (406, 20) in landscape, beside
            // SlKeyPosSetting's (175, 450) and (330, 20).
            get { return GetValueOrDefault<int[]>("StKeyPosSetting", new int[] { 265, 450, 406, 20 }); }
            set { AddOrUpdateValue("StKeyPosSetting", value); }
        }

        public int[] SlKeyPosSetting
        {
            get { return GetValueOrDefault<int[]>("SlKeyPosSetting", new int[] { 175, 450, 330, 20 }); }
            set { AddOrUpdateValue("SlKeyPosSetting", value); }
        }
    }
}
