/*
 * Shows the webcam image, cropped to its centre square and turned a quarter, in photoBox, and can
 * freeze it as a photo. Update asks GetPhoto each frame, which returns the held photo if there is
 * one and otherwise builds a new texture from the live WebCamTexture. WebcamStop captures that
 * photo and stops the camera, WebcamResume clears it and restarts, and both swap which of the
 * freeze and resume buttons is shown.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class CameraManager : MonoBehaviour
{
    public WebCamTexture wTexture;
    public WebCamDevice wDevice;
    public Button freezeButton;
    public Button resumeButton;
    public RawImage photoBox;
    private Texture2D photo;
    private int numberOfWebcams;

    private void OnEnable()
    {
        wTexture = new WebCamTexture(wDevice.name);
        WebcamResume();
    }

    void OnDisable()
    {
        wTexture.Stop();
        wTexture = null;
    }
    void Start()
    {
        wDevice = WebCamTexture.devices.FirstOrDefault(x => !x.isFrontFacing);
        numberOfWebcams = WebCamTexture.devices.Count();
    }

    private void Update()
    {
        Texture2D texture = GetPhoto();
        if (texture)
        {
            photoBox.texture = texture;
        }
        // While the camera is live a new texture is built every frame, so assets no longer
        // referenced are unloaded here.
        Resources.UnloadUnusedAssets();
    }

    public void WebcamResume()
    {
        wTexture.Play();
        photo = null;
        freezeButton.gameObject.SetActive(true);
        resumeButton.gameObject.SetActive(false);
    }

    public void WebcamChange()
    {
        foreach (var device in WebCamTexture.devices)
        {
            // True when the device faces the other way from the current one; the first such device
            // is taken, and with none nothing changes.
            if ((wDevice.isFrontFacing && !device.isFrontFacing) || (!wDevice.isFrontFacing && device.isFrontFacing))
            {
                wDevice = device;
                wTexture.Stop();
                wTexture = new WebCamTexture(wDevice.name);
                WebcamResume();
                return;
            }
        }
    }

    public void WebcamStop()
    {
        photo = GetPhoto();
        wTexture.Stop();
        freezeButton.gameObject.SetActive(false);
        resumeButton.gameObject.SetActive(true);
    }

    Texture2D RotateTexture(Texture2D originalTexture, bool clockwise)
    {
        Color32[] original = originalTexture.GetPixels32();
        Color32[] rotated = new Color32[original.Length];
        int w = originalTexture.width;
        int h = originalTexture.height;

        int iRotated, iOriginal;

        for (int j = 0; j < h; ++j)
        {
            for (int i = 0; i < w; ++i)
            {
                // The pixel at column i, row j goes to column h-1-j, row i of the h-wide result;
                // with w=h=2, index 0 lands at index 1. With clockwise the source is read from its
                // last pixel back, which turns it a half turn first.
                iRotated = (i + 1) * h - j - 1;
                iOriginal = clockwise ? original.Length - 1 - (j * w + i) : j * w + i;
                rotated[iRotated] = original[iOriginal];
            }
        }

        Texture2D rotatedTexture = new Texture2D(h, w);
        rotatedTexture.SetPixels32(rotated);
        return rotatedTexture;
    }

    private Texture2D CropTexture(WebCamTexture originalTexture)
    {
        int x = 0;
        int y = 0;
        int size = originalTexture.height;

        if (originalTexture.height > originalTexture.width)
        {
            size = originalTexture.width;
            y = (originalTexture.height - originalTexture.width) / 2;
        }
        else if (originalTexture.height < originalTexture.width)
        {
            size = originalTexture.height;
            // Example: 640x480 gives size 480 and x = 80, the centred square.
            x = (originalTexture.width - originalTexture.height) / 2;
        }

        Texture2D croppedTexture = new Texture2D(size, size);
        croppedTexture.SetPixels(originalTexture.GetPixels(x, y, size, size));
        return croppedTexture;
    }

    public Texture2D GetPhoto()
    {
        if (photo)
        {
            return photo;
        }
        if (!wTexture || numberOfWebcams < 1)
        {
            return null;
        }
        Texture2D croppedTexture = CropTexture(wTexture);
        Texture2D rotatedTexture = RotateTexture(croppedTexture, !wDevice.isFrontFacing);
        // SetPixels only changes the CPU copy; Apply uploads it so the texture can be displayed.
        rotatedTexture.Apply();
        return rotatedTexture;
    }
}
