/*
 * Shows a Text label whose glyphs fill from the left through a per-label copy of a shader
 * material. SetText measures the text width and left edge into the material and resets the fill,
 * then SetProgress moves the fill.
 */
using UnityEngine;

public class LabelFilledProgress : MonoBehaviour
{
    private UnityEngine.UI.Text label;
    public Material filledTextMaterial;

    public Color fillColor;

    public Canvas parentCanvas;

    private const int REF_RESOLUTION_W = 640;

    void OnEnable()
    {
        if (label == null)
        {
            label = GetComponent<UnityEngine.UI.Text>();
            // A copy is made so each label's fill values don't change other labels sharing the
            // material.
            label.material = new Material(filledTextMaterial);
            label.material.SetColor("_FillColor", fillColor);
        }
    }

    public void SetText(string text)
    {
        label.text = text;
        label.material.SetFloat("_TextWidth", label.cachedTextGenerator.GetPreferredWidth(text, label.GetGenerationSettings(
            label.cachedTextGenerator.rectExtents.size)));
        float posX = 0;
        if (parentCanvas != null)
        {
            // Left edge in canvas units: half the reference width is subtracted, so a 640-wide
            // canvas and anchored x 100 give -220.
            posX = -(parentCanvas.GetComponent<UnityEngine.UI.CanvasScaler>().referenceResolution.x * 0.5f) + GetComponent<RectTransform>().anchoredPosition.x;
        }
        else
        {
            // With no parent canvas a 640-wide reference is assumed.
            posX = -(640 * 0.5f) + GetComponent<RectTransform>().anchoredPosition.x;
        }
        label.material.SetFloat("_LeftAnchorPosition", posX);
        label.material.SetFloat("_FillPercentage", 0);
        
    }

    public void SetProgress(float progress)
    {
        label.material.SetFloat("_FillPercentage", progress);
    }
}
