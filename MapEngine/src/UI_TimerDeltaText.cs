/*
 * Shows a pooled "+value" text that rises 10 units per second and fades by 0.75 alpha per second.
 * It returns itself to the pool at zero alpha, about 1.33 seconds from full. Recycle, also run on
 * enable, restores full alpha and resets the anchored position.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class UI_TimerDeltaText : PooledObject
{
	public enum ScoreType
	{
		Time,
		Points
	}
	
	public Text label;
	const float SPEED = 10;
	const float FADE_SPEED = 0.75f;
	
	private RectTransform rt;
	
	void Start()
	{	
		rt = GetComponent<RectTransform>();
		rt.anchoredPosition = new Vector2(0f, 0f);
	}
	
	void Update()
	{
		transform.Translate(Vector3.up * Time.deltaTime * SPEED);
		label.color = new Color(label.color.r, label.color.g, label.color.b, label.color.a - Time.deltaTime * FADE_SPEED);
		if (label.color.a <= 0f)
		{
			DestroyPooled();
		}
	}
	
	void OnEnable()
	{
		Recycle(null, Vector3.zero);	
	}
	
	public override void Recycle(GameObject owner, Vector3 position) 
	{
		base.Recycle(owner, position);
		label.color = new Color(label.color.r, label.color.g, label.color.b, 1f);
		
		// rt is assigned in Start, so it is null on the first enable and Start does that reset
		// instead.
		if (rt != null)
		{
			rt.anchoredPosition = new Vector2(0f, 0f);
		}
	}
	
	public void SetText( float value, ScoreType mode)
	{
		switch (mode)
		{
		case ScoreType.Time:
			// Time 2.5 shows "+2.50 Sec.", while Points 12 shows "+12 Pts.".
			label.text = string.Format("+{0:0.00} Sec.", value);
			break;
		case ScoreType.Points:
			label.text = string.Format("+{0} Pts.", value);
			break;
		}
	}
}
