// Stand-in for Unity's UnityEngine: Texture, Material and the webcam. There is no camera here:
// WebCamTexture.devices are the cameras that the host declares, none by default.
namespace UnityEngine
{
    public class Texture : Object
    {
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
    }

    public struct WebCamDevice
    {
        public WebCamDevice(string name, bool isFrontFacing)
        {
            this.name = name;
            this.isFrontFacing = isFrontFacing;
        }

        public string name { get; private set; }

        public bool isFrontFacing { get; private set; }
    }

    public class WebCamTexture : Texture
    {
        public static WebCamDevice[] devices { get; set; } = new WebCamDevice[0];

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight)
        {
            this.deviceName = deviceName;
        }

        public string deviceName { get; private set; }

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }
}
