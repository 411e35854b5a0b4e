// A plain stand-in for Managed DirectX (Microsoft.DirectX, .Direct3D and .AudioVideoPlayback),
// which exists nowhere here. It holds only the types and members the program calls: the device
// keeps the states it is given and draws nothing, and Audio opens its file and plays nothing.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX
{
    public struct Vector2 { }

    public struct Vector3 { }
}

namespace Microsoft.DirectX.Direct3D
{
    [Flags]
    public enum VertexFormats { Position = 0x2, Normal = 0x10, Diffuse = 0x40, Specular = 0x80, Texture1 = 0x100 }

    [Flags]
    public enum CreateFlags { SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40, PureDevice = 0x10 }

    public enum DeviceType { Hardware = 1, Reference = 2, Software = 3 }

    public enum SwapEffect { Discard = 1, Flip = 2, Copy = 3 }

    public enum DepthFormat { Unknown = 0, D16 = 80, D24S8 = 75 }

    public enum Cull { None = 1, Clockwise = 2, CounterClockwise = 3 }

    public enum Blend { SourceAlpha = 5, InvSourceAlpha = 6 }

    public enum TextureFilter { None = 0, Point = 1, Linear = 2 }

    public class DirectXException : Exception { }

    public class Texture { }

    public class VertexBuffer { }

    public class IndexBuffer { }

    public class Mesh { }

    public class AdapterInformation
    {
        public int Adapter { get; internal set; }
    }

    public class AdapterListCollection
    {
        public AdapterInformation Default { get; } = new AdapterInformation();
    }

    /// <summary>What the stand-in can do: it has no hardware, and blends and filters as asked.</summary>
    public class DeviceCaps
    {
        public bool SupportsHardwareTransformAndLight { get { return false; } }
        public bool SupportsPureDevice { get { return false; } }
    }

    public class BlendCaps
    {
        public bool SupportsSourceAlpha { get { return true; } }
        public bool SupportsInverseSourceAlpha { get { return true; } }
    }

    public class FilterCaps
    {
        public bool SupportsMinifyLinear { get { return true; } }
        public bool SupportsMagnifyLinear { get { return true; } }
        public bool SupportsMipMapLinear { get { return true; } }
    }

    public class Caps
    {
        public DeviceCaps DeviceCaps { get; } = new DeviceCaps();
        public BlendCaps SourceBlendCaps { get; } = new BlendCaps();
        public FilterCaps TextureFilterCaps { get; } = new FilterCaps();
    }

    public static class Manager
    {
        public static AdapterListCollection Adapters { get; } = new AdapterListCollection();

        /// <summary>
        /// Returns the same fixed caps for any adapter and device type, where Managed DirectX asks
        /// the driver.
        /// </summary>
        public static Caps GetDeviceCaps(int adapter, DeviceType deviceType)
        {
            return new Caps();
        }
    }

    public class PresentParameters
    {
        public bool Windowed;
        public SwapEffect SwapEffect;
        public bool EnableAutoDepthStencil;
        public DepthFormat AutoDepthStencilFormat;
    }

    public class RenderStateManager
    {
        public Cull CullMode { get; set; }
        public bool Lighting { get; set; }
        public bool ZBufferEnable { get; set; }
        public bool ZBufferWriteEnable { get; set; }
        public Blend SourceBlend { get; set; }
        public Blend DestinationBlend { get; set; }
        public Color Ambient { get; set; }
    }

    public class SamplerStateManager
    {
        public TextureFilter MinFilter { get; set; }
        public TextureFilter MagFilter { get; set; }
        public TextureFilter MipFilter { get; set; }
    }

    /// <summary>A device over a window that keeps its states and draws nothing.</summary>
    public class Device : IDisposable
    {
        /// <summary>
        /// Only the window is checked here; Managed DirectX uses the adapter, device type, flags
        /// and presentation parameters to create the device and throws when it cannot.
        /// </summary>
        public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
            if (renderWindow == null || renderWindow.IsDisposed)
                throw new DirectXException();
            for (int i = 0; i < SamplerState.Length; i++)
                SamplerState[i] = new SamplerStateManager();
        }

        public Caps DeviceCaps { get; } = new Caps();
        public RenderStateManager RenderState { get; } = new RenderStateManager();
        public SamplerStateManager[] SamplerState { get; } = new SamplerStateManager[16];

        public event EventHandler DeviceReset;

        /// <summary>
        /// Frees nothing, unlike the real device, which releases its driver resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Microsoft.DirectX.AudioVideoPlayback
{
    /// <summary>Opens a sound file and plays nothing.</summary>
    public class Audio : IDisposable
    {
        public Audio(string fileName)
        {
            // Only checks that the file opens, where Managed DirectX also loads it for playback
            // and throws if it cannot.
            File.OpenRead(fileName).Dispose();
        }

        public void Play()
        {
        }

        public void Dispose()
        {
        }
    }
}
