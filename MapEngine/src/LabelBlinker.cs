/*
 * Fades a Text component on the same object in and out along a sine wave, leaving its colour
 * unchanged.
 */
using UnityEngine;

public class LabelBlinker : MonoBehaviour
{
	UnityEngine.UI.Text label;
	public bool dontDisappear;
	public float speed = 1f;
	float elapsed = -1f;
	void Start()
	{
		label = GetComponent<UnityEngine.UI.Text>();
	}

	void Update()
	{
		if (label != null)
		{
			elapsed += Time.deltaTime;
			// With dontDisappear the absolute sine never stays hidden; otherwise negative
			// half-waves clamp to zero, hiding the label half of each cycle.
			label.color = new Color(label.color.r, label.color.g, label.color.b, dontDisappear ? Mathf.Abs(Mathf.Sin(elapsed * speed)) : Mathf.Max(0, Mathf.Sin(elapsed * speed)));
		}
	}
}
