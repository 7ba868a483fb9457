/*
 * Shows edge arrows for enemy cars that have fallen behind the left edge of the main camera's
 * orthographic view. Start hides every arrow, then binds CAR_ENEMY-tagged objects that have a
 * CarInput to the arrow slot matching their position in the tag search. Objects past the last slot
 * are skipped. Update shows each bound arrow only while its car is fully off the left edge, moves
 * the arrow to the car's height and labels it with the distance.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Text;

public class UI_CarSceneArrows : MonoBehaviour {

    private const char DISTANCE_SYMBOL = 'm';

    public RectTransform[] arrowElements;

    /// <summary>
    /// Maps an arrow slot index to its car. Slots without an entry are never updated and stay
    /// hidden.
    /// </summary>
    private Dictionary<int, CarInput> linkedObjects = new Dictionary<int, CarInput>();
    private StringBuilder SB = new StringBuilder(6);

    private void Start()
    {
        //Pulizia iniziale
        for (int i = 0; i < arrowElements.Length; i++)
            arrowElements[i].gameObject.SetActive(false);

        //Ricerca delle macchine e assegnazione
        int counter = 0;
        foreach (GameObject obj in GameObject.FindGameObjectsWithTag(Globals.TagDictionary.CAR_ENEMY))
        {
            if ((counter < arrowElements.Length) && (obj.GetComponent<CarInput>() != null))
                LinkToCar(counter, obj.GetComponent<CarInput>());

            counter++;
        }
    }

    private void Update()
    {
        for (int i = 0; i < arrowElements.Length; i++)
        {
            if (linkedObjects.ContainsKey(i))
            {
                //Influenza orizzontale
                float relativeDistance = -GraphicsHelper.OrthographicBounds(Camera.main).extents.x - (linkedObjects[i].transform.position.x + linkedObjects[i].boundaries.GetComponent<SpriteRenderer>().bounds.extents.x);

                if (relativeDistance > 0.0F)
                {
                    if (!arrowElements[i].gameObject.activeSelf)
                        arrowElements[i].gameObject.SetActive(true);

                    //Update delle cose
                    SB.Length = 0;

                    arrowElements[i].transform.position = new Vector3(arrowElements[i].transform.position.x, linkedObjects[i].transform.position.y, arrowElements[i].transform.position.z);
                    // Adding one before truncating shows 2.3 as "3m" and 0.2 as "1m".
                    SB.Append((int)(relativeDistance + 1.0F)).Append(DISTANCE_SYMBOL);
                    arrowElements[i].transform.Find("Label").GetComponent<Text>().text = SB.ToString();

                }
                else if (arrowElements[i].gameObject.activeSelf)
                    arrowElements[i].gameObject.SetActive(false);
            }
        }
    }

    public void LinkToCar(int arrowIndex, CarInput car)
    {
        linkedObjects[arrowIndex] = car; 
        // Shows the arrow at once; Update hides it on the next frame if the car is in view.
        // arrowIndex must be a valid index into arrowElements.
        arrowElements[arrowIndex].gameObject.SetActive(true);
    }
}
