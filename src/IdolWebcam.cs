/*
 * Shows a device camera feed on an assigned material, preferring a front-facing camera, and
 * creates the camera texture only once.
 */
using UnityEngine;

public class IdolWebcam : MonoBehaviour {

    public Material m_webCamMaterial;
    private WebCamTexture m_webCameraTexture;

    public IdolWebcam() {}

    public bool WebcamAvailable() {
        return WebCamTexture.devices != null && WebCamTexture.devices.Length > 0;
    }

    /// <summary>
    /// Initializes first so that Play has a texture even when this is called before Start.
    /// </summary>
    public void Activate() {
        Initialize();
        m_webCameraTexture.Play();
    }

    public void Deactivate() {
        m_webCameraTexture.Stop();
    }

    void Initialize() {
        if (m_webCameraTexture != null) {
            return;
        }
        // Keeps the first front-facing device, or the last device if none faces front; it stays -1
        // only with no devices.
        int webCamIndex = -1;
        for (int index = 0; index < WebCamTexture.devices.Length; ++index) {
            webCamIndex = index;
            if (WebCamTexture.devices[webCamIndex].isFrontFacing) {
                break;
            }
        }
        if (webCamIndex == -1) {
            return;
        }
        // Asks for the screen's size as the capture resolution.
        m_webCameraTexture = new WebCamTexture(WebCamTexture.devices[webCamIndex].name, Screen.width, Screen.height);
        m_webCameraTexture.name = "WebCamTexture";
        m_webCamMaterial.mainTexture = m_webCameraTexture;
    }

    void Start() {
        Initialize();
    }

    void Update() {
    }
}
