// Stand-in for UnityEngine's small settings and device types (Unity is not on this machine): quality
// settings are plain values, the display is the player's 1280x720 screen, SystemInfo describes the real
// machine (there is no graphics device). Also Font and TextMesh as plain data.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum AnisotropicFiltering { ForceEnable = 2 }
    public enum ShadowResolution { Medium = 1, VeryHigh = 3 }
    public enum SkinWeights { FourBones = 4 }
    public enum FullScreenMode { FullScreenWindow = 1 }
    public enum ScreenOrientation { AutoRotation = 5 }
    public enum TextAlignment { Center = 1 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class QualitySettings
    {
        public static AnisotropicFiltering anisotropicFiltering;
        public static ShadowResolution shadowResolution;
        public static SkinWeights skinWeights;
        public static float lodBias = 1;
        public static float shadowDistance = 150;
        public static int antiAliasing;
        public static int globalTextureMipmapLimit;
        public static int shadowCascades = 4;
        public static int vSyncCount = 1;
    }

    public static class SystemInfo
    {
        public static string deviceModel
        {
            get
            {
                try { return File.ReadAllText("/sys/devices/virtual/dmi/id/product_name").Trim(); }
                catch (Exception) { return Environment.MachineName; }
            }
        }
        // Unity's name for running with no graphics device.
        public static string graphicsDeviceName => "Null Device";
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public class Display
    {
        public static Display main = new Display();
        public int systemWidth => 1280;
        public int systemHeight => 720;
    }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public class Font : Object
    {
        public static event Action<Font> textureRebuilt;
        public Material material = new Material();

        // The font atlas is never rebuilt (nothing is drawn), so the event is only kept.
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text;
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Color color = Color.white;
        public float characterSize = 1;
    }

    // Unity's marker for components that bring others with them (TextMesh a MeshRenderer, ParticleSystem a
    // ParticleSystemRenderer); GameObject.AddComponent adds them.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
