/*
 * Builds the preview images (a north point, three logo slots and one watermark) and stores each
 * under a fixed key in the preview structure's imgReference table. Generate sorts the user's saved
 * logo entries by type, then fills each slot with a base64 user image or a bundled resource. Every
 * image goes through GenerateImage, which creates it hidden, centred and selectable. The north
 * point is then placed and shown, and later aspect-ratio changes are passed to the camera
 * controller.
 */
using Walkthrough2D.Sketch;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Preview;

public class CreateLogosAndWatermark : IGenerateWalkthrough2D
{

    /// <summary>
    /// Same object as structure, cast with as, so it is null for any structure that is not a
    /// PreviewStructure; Generate needs a PreviewStructure.
    /// </summary>
    private PreviewStructure previewStruc = null;
    private W2DStructure structure = null;
    public static string SCRIBE_ICON_PATH = "Images/Scribe-RedReversed-Image";
    public static string SCRIBE_LOGO_PATH = "Images/Scribe-Red-Image";
    public static string NORTH_POINT_PATH = "Images/NorthPoint";
    private float NORTH_POINT_SCALE = 5;
    /// <summary>
    /// Creates an image at ratio (0.5, 0.5) with initial scale 5 for the watermark key and 3 for
    /// any other key. Only the first selectable, which pairs a bounds hit test with a highlight,
    /// goes into previewStruc.selectables; the SelectImage selectable is attached to the same
    /// entity. The image comes back inactive, so callers must show it.
    /// </summary>
    private ImageReference GenerateImage(string name, string path, bool isSelectable = true, bool isFromBase64string = false)
    {

        ImageReference logo = ImageReference.Create(previewStruc, name, path, isFromBase64string);
        logo.SetRatioPosition(new Vector2(0.5f, 0.5f));
        logo.SetInitialScale(name.Equals(ImageReference.WATERMARK_STRING) ? 5 : 3);

        if (isSelectable)
        {
            var highlight = new HighlightGameobject(logo.gameObject);
            var touch = new TouchNorthPoint(logo.gameObject, previewStruc.camera.unityCamera);
            var selectable = logo.entity.AddSelectable(touch, highlight);

            logo.entity.AddSelectable(new SelectImage(previewStruc, logo));
            previewStruc.selectables.Add(selectable);

        }
        logo.UpdateTransform();
        logo.SetActive(false);

        return logo;
    }
    /// <summary>
    /// called when setting the sidebar UI back to map overview
    /// </summary>
    public void Generate(W2DStructure structure)
    {
        this.structure = structure;
        previewStruc = structure as PreviewStructure;

        UserPreference pref = MainSystem.userPrefs;
        var logosList = new List<LogosAndWatermark>();

        LogosAndWatermark[] logos = new LogosAndWatermark[0];
        LogosAndWatermark[] watermarks = new LogosAndWatermark[0];
        // Without saved preference data both arrays stay empty, so every slot below takes its
        // bundled default.
        if (MainSystem.userPrefs.hasData)
        {
            logosList = MainSystem.userPrefs.logos.ToList();
            // Matching ignores case, and list order decides the slot: the first three "Logo"
            // entries fill slots one to three, and any further entries are ignored.
            logos = logosList.Where(x => x.type.Equals("Logo", System.StringComparison.OrdinalIgnoreCase)).ToArray();
            watermarks = logosList.Where(x => x.type.Equals("Image-Based Watermark", System.StringComparison.OrdinalIgnoreCase) ||
                                              x.type.Equals("Text-Based Watermark", System.StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        //generate default
        previewStruc.imgReference.Add(ImageReference.NORTH_POINT_STRING, GenerateImage(ImageReference.NORTH_POINT_STRING, NORTH_POINT_PATH));

        // Example: with two valid logos, slots one and two get user images and slot three gets the
        // bundled icon. An entry that fails IsValidData falls back to the icon as well.
        if (pref.hasData && logos.Length >= 1 && logos[0] != null && logos[0].IsValidData())
        {
            previewStruc.imgReference.Add(ImageReference.FIRST_LOGO_STRING, GenerateImage(ImageReference.FIRST_LOGO_STRING, logos[0].imageData, true, isFromBase64string: true));
        }
        else
        {
            previewStruc.imgReference.Add(ImageReference.FIRST_LOGO_STRING, GenerateImage(ImageReference.FIRST_LOGO_STRING, SCRIBE_ICON_PATH));
        }

        if (pref.hasData && logos.Length >= 2 && logos[1] != null && logos[1].IsValidData())
        {
            previewStruc.imgReference.Add(ImageReference.SECOND_LOGO_STRING, GenerateImage(ImageReference.SECOND_LOGO_STRING, logos[1].imageData, true, isFromBase64string: true));
        }
        else
        {
            previewStruc.imgReference.Add(ImageReference.SECOND_LOGO_STRING, GenerateImage(ImageReference.SECOND_LOGO_STRING, SCRIBE_ICON_PATH));
        }

        if (pref.hasData && logos.Length >= 3 && logos[2] != null && logos[2].IsValidData())
        {
            previewStruc.imgReference.Add(ImageReference.THIRD_LOGO_STRING, GenerateImage(ImageReference.THIRD_LOGO_STRING, logos[2].imageData, true, isFromBase64string: true));
        }
        else
        {
            previewStruc.imgReference.Add(ImageReference.THIRD_LOGO_STRING, GenerateImage(ImageReference.THIRD_LOGO_STRING, SCRIBE_ICON_PATH));
        }


        if (pref.hasData && watermarks.Length >= 1 && watermarks[0] != null && watermarks[0].IsValidData())
        {
            previewStruc.imgReference.Add(ImageReference.WATERMARK_STRING, GenerateImage(ImageReference.WATERMARK_STRING, watermarks[0].imageData, true, isFromBase64string: true));
        }
        else
        {
            previewStruc.imgReference.Add(ImageReference.WATERMARK_STRING, GenerateImage(ImageReference.WATERMARK_STRING, SCRIBE_LOGO_PATH));
        }

        // always show dragable widgets for watermark
        previewStruc.imgReference[ImageReference.WATERMARK_STRING].isWidgetsShown = true;
        // These flags are set after the branch above, so they apply to the user watermark and to
        // the default one alike.
        previewStruc.imgReference[ImageReference.WATERMARK_STRING].isMovable = false;

        // Must run after the north point entry is added, because it looks the image up by key. The
        // north point is the only image made visible here.
        SetDefaultNorthPointPosition();

        AspectRatioHandler.OnChangeAspectRatioUpdate += UpdateTransforms;
    }

    void UpdateTransforms()
    {
        CameraController.self.UpdateImageReferences();
    }

    /// <summary>
    /// reset the position of images except for NorthPoint&Watermark
    /// </summary>
    void ResetTransforms()
    {
        // Every image is recentred, the north point and watermark included. The two calls after
        // the loop then restore the watermark at scale 3 and the north point at its default spot.
        foreach (var img in previewStruc.imgReference.Values)
        {
            img.SetRatioPosition(new Vector2(0.5f, 0.5f));
            img.UpdateTransform();
        }

        SetDefaultWatermarkPosition();
        SetDefaultNorthPointPosition();
    }

    /// <summary>
    /// Shows the north point at ratio (0.15, 0.15) and scale 5. The first MeshRenderer on the
    /// object or its children takes the wall line colour, and only that renderer's object follows
    /// the compass preference, so the image itself stays active.
    /// </summary>
    void SetDefaultNorthPointPosition()
    {
        ImageReference northPoint = previewStruc.imgReference[ImageReference.NORTH_POINT_STRING];
        northPoint.SetActive(true);
        northPoint.SetRatioPosition(new Vector2(0.15f, 0.15f));
        northPoint.SetInitialScale(NORTH_POINT_SCALE);
        northPoint.UpdateTransform();

        northPoint.GetGameObject().GetComponentInChildren<MeshRenderer>().material.color = MainSystem.userPrefs.defaultWallLineColour;
        northPoint.GetGameObject().GetComponentInChildren<MeshRenderer>().gameObject.SetActive(MainSystem.userPrefs.showNorthpointCompass);
    }

    /// <summary>
    /// Uses scale 3, not the 5 the watermark received when it was created.
    /// </summary>
    void SetDefaultWatermarkPosition()
    {
        ImageReference watermark = previewStruc.imgReference[ImageReference.WATERMARK_STRING];
        watermark.SetRatioPosition(new Vector2(0.5f, 0.5f));
        watermark.SetInitialScale(3);
        watermark.UpdateTransform();
    }

}
