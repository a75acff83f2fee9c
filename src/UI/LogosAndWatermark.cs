/*
 * Wraps one JSON entry for a logo or watermark and turns its base64 image data into a Texture2D
 * whose longer side fits ImageReference.MAX_LOGO_PIXELSIZE. The imageFile getter decodes on first
 * access and caches a successful result. IsValidData reads that getter, so calling it triggers the
 * decode.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

public class LogosAndWatermark {
    JSONNode _jNode;
    Texture2D _imageFile;

    public string type {
        get {
            return (string)_jNode["Type"];
        }
    }

    public string imageData {
        get {
            return (string)_jNode["ImageData"];
        }
    }

    public string fileName {
        get {
            return (string)_jNode["Filename"];
        }
    }

    public Texture2D imageFile {
        get {
            // A failed decode returns null, which is not cached, so each later access runs the
            // decode again.
            if (_imageFile != null) return _imageFile;
            return _imageFile = GetImage();
        }
    }

    public LogosAndWatermark(JSONNode node) {
        _jNode = node;
    }

    public string GetValue(string key) {
        return _jNode[key];
    }

    public bool IsValidData() {
        return imageFile != null;
    }

    public Texture2D GetImage() {
        try {
            //Decode String
            //Check if data type is prepended
            string imageBase64String = imageData;
            // Strips everything up to and including the first comma, so
            // "data:image/png;base64,AAAA" leaves "AAAA"; with no comma IndexOf gives -1 and
            // nothing is removed.
            imageBase64String = imageBase64String.Remove(0, imageBase64String.IndexOf(',') + 1);

            //Convert Base64 string to texture
            Texture2D loadTexture = new Texture2D(1, 1);
            loadTexture.LoadImage(System.Convert.FromBase64String(imageBase64String));

            // The factor only ever shrinks: a 1000x500 image with a limit of half its width
            // becomes 500x250, and an image within the limit keeps factor 1; the int casts below
            // truncate any fraction.
            float width = loadTexture.width, height = loadTexture.height;
            //Base off Logo size restriction
            float dimensionDifference = 1;
            //Check if there is a need to resize
            if (width > height) {
                if (width > ImageReference.MAX_LOGO_PIXELSIZE) dimensionDifference = ImageReference.MAX_LOGO_PIXELSIZE / width;
            }
            else if (height > ImageReference.MAX_LOGO_PIXELSIZE) {
                dimensionDifference = ImageReference.MAX_LOGO_PIXELSIZE / height;
            }
            width *= dimensionDifference;
            height *= dimensionDifference;

            //Apply size restriction
            RenderTexture scaled = RenderTexture.GetTemporary((int)width, (int)height);
            Graphics.Blit(loadTexture, scaled);
            // ReadPixels copies from the active render texture, so the scaled target is made
            // active for the read and the previous one is restored before the temporary is
            // released.
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture.active = scaled;
            loadTexture.Resize((int)width, (int)height);
            loadTexture.ReadPixels(new Rect(0, 0, (int)width, (int)height), 0, 0);
            RenderTexture.active = previousActive;
            RenderTexture.ReleaseTemporary(scaled);
            loadTexture.Apply();
            return loadTexture;
        }
        catch (System.Exception e) {
            Debug.LogError("Error in converting base64 string to an image. Error: " + e);
        }

        return null;
    }
}
