using UnityEngine;
using UnityEngine.UI;

[RequireComponent (typeof(Text))]
public class LabelLocalizer : MonoBehaviour
{
    /// <summary>
    /// Joined directly to the category to form the lookup key.
    /// </summary>
    public string localizationID;
    public string localizationCategory = Globals.Localization.LocCategories.MENU;

    void Start()
    {
        Refresh();
    }

    /// <summary>
    /// Swaps the label text for its localized string. An empty result or a NullReferenceException
    /// restores the text the label had before, and an empty ID leaves the label untouched.
    /// </summary>
    public void Refresh()
    {
        if (!string.IsNullOrEmpty(localizationID))
        {
            Text text = GetComponent<Text>();
            string beforeChange = text.text;
            try
            {
                text.text = I2.Loc.ScriptLocalization.Get(localizationCategory + localizationID);
                if (string.IsNullOrEmpty(text.text)) text.text = beforeChange;
            }
            catch (System.NullReferenceException ex)
            {
                print("EXCEPTION: " + ex.Message);
                text.text = beforeChange;
            }
        }
    }
}
