using UnityEngine;
using UnityEngine.UI;

public class UI_QuoteBalloon : MonoBehaviour
{
	public RectTransform body;
	public Text label;
	public RectTransform[] pointers;	// 0 - right, 1 - top-right, 2 - top, 3 - top left, 4 - left, 5 - bottom left, 6 - bottom, 7 - bottom-right
	
	private Vector2 lastSourcePos;
	
	// we need to inform if we are pointing to a position beyond the bounds of the balloon, so it can be compensated
	// returns the UI "error"
	public Vector2 SetPointer( Vector2 balloonScreenPosition, Vector2 sourceScreenPosition, float scaleFactor)
	{		
		// Stays zero when nothing moved, so callers apply no correction that frame.
		Vector2 error = Vector2.zero;
		
		if (transform.hasChanged || sourceScreenPosition != lastSourcePos)
		{
			// the screen positions will not take scaling into consideration, we need to work around this
			
			Vector2 property = new Vector2( ((body.sizeDelta.x * scaleFactor)/Screen.width), (body.sizeDelta.y * scaleFactor)/Screen.height);
			
			// define the pointer target screen position starting at the top
			lastSourcePos = sourceScreenPosition;
			Vector2 angle = (sourceScreenPosition - balloonScreenPosition).normalized;
			
			// angle calculation (adapted from http://answers.unity3d.com/questions/185400/unity-2d-signed-angle-between-2-vectors.html)
			float currentAngle = Mathf.Atan2(angle.y, angle.x);
			// Source exactly on the balloon centre is treated as pointing straight down.
			if (angle == Vector2.zero)
			{
				currentAngle = 270 * Mathf.Deg2Rad;
			}
			
			// calculate known angles in relation to center:
			// top left = atan(h/w)
			float horAngle  = Mathf.Atan( body.sizeDelta.y / body.sizeDelta.x);
			
			// Atan2 returns -PI..PI; shift into 0..2PI so the ranges below are contiguous.
			if (currentAngle < 0)
			{
				currentAngle += 360 * Mathf.Deg2Rad;
			}
			
			int type = 0;
			Vector2 pos = Vector2.zero;
			Vector2 offset = Vector2.zero;
			
			// now go through angle ranges and pick the relevant pointer type
			if (currentAngle <= horAngle || currentAngle >= 360 * Mathf.Deg2Rad - horAngle)
			{
				// x = 1; y = from 0 (bottom right) to 1 (top right)
				type = 0;
				pos.x = 1;
				// Source height relative to the balloon bottom, halved to 0..1 along the edge;
				// near the ends it switches to a corner pointer.
				pos.y = (((sourceScreenPosition.y - (balloonScreenPosition.y - property.y)) / property.y) * 0.5f);
				
				// but - do we have to shift pointer from left to right?
				if (pos.y < 0.15f)
				{
					pos = new Vector2(1f, 0f);
					offset = new Vector2( -6, 5);
					type = 7;
					error = new Vector2(-30f, 0f);
				}
				else
				{
					if (pos.y > 0.85f)
					{
						pos = new Vector2(1f, 1f);
						offset = new Vector2(-5, -5);
						type = 1;
						error = new Vector2(-30f, -30f);
					}
				}
			}
			else if (currentAngle > horAngle && currentAngle < Mathf.PI - horAngle)
			{// y = 1; x = 0 to 1 (top left to top right)
				type = 2;
				pos.x = (((sourceScreenPosition.x - (balloonScreenPosition.x - property.x)) / property.x) * 0.5f);
				pos.y = 1;
				offset.y = -3;
				error.y = -50;
				
				if (pos.x < 0.05f) // left
				{
					pos = new Vector2(0f, 1f);
					offset = new Vector2(5, -5);
					type = 3;
					error.x = 30;
				}
				else
				{
					if (pos.x > 0.95f) // right
					{
						pos = new Vector2( 1f, 1f);
						offset = new Vector2(-5, -5);
						type = 1;
						error.x = -30;
					}
				}
				
			}
			else if (currentAngle >= Mathf.PI - horAngle && currentAngle < Mathf.PI + horAngle)
			{
				// x = 0; y = 0 to 1 (bottom left to top left)
				type = 4;
				pos.x = 0;
				offset.x = 3;
				pos.y = (((sourceScreenPosition.y - (balloonScreenPosition.y - property.y))/property.y) * 0.5f);
				if (pos.y < 0.15f)
				{
					pos = new Vector2(0f, 0f);
					offset = new Vector2( 5, 5);
					type = 5;
					error = new Vector2(30, 0f);
				}
				else
				if (pos.y > 0.85f)
				{
					pos = new Vector2(0, 1f);
					offset = new Vector2(5, -5);
					type = 3;
					error.x = 30;
				}
			}
			else if (currentAngle > Mathf.PI + horAngle && currentAngle < 360 * Mathf.Deg2Rad - horAngle)
			{
				// y = 0; x = 0 to 1 (bottom left to bottom right)
				type = 6;
				pos.x = (((sourceScreenPosition.x - (balloonScreenPosition.x - property.x)) / property.x) * 0.5f);
				pos.y = 0;
				offset.y = 2;
				if (pos.x < 0.05f)
				{
					pos = Vector2.zero;
					offset = new Vector2( 5, 5);
					type = 5;
					error = new Vector2(30f, 0f);
				}
				else
				if (pos.x > 0.95f)
				{
					pos = new Vector2(1f, 0);
					offset = new Vector2( -6, 5);
					type = 7;
					error = new Vector2(-30f, 0f);
				}		
			}
			
			// position it!
			for (int i = 0; i<pointers.Length;i++)
			{
				// Only the chosen pointer is shown, but all share the anchor and offset.
				pointers[i].gameObject.SetActive(i == type);
				pointers[i].anchorMax = pos;
				pointers[i].anchorMin = pos;
				pointers[i].anchoredPosition = offset;
			}
		}
		
		return error;
	}
	
	
	// this will look at text that's larger than a certain size and insert a line break at that number of characters (to accoid unwanted text box width changes)
	// we'll support this program only up to 2 lines to maintain the round shape
	// it returns "\n" if needed, so this option needs not be called when the original text is used to set the UI element text
	public string InsertLineBreak(string originalText, int maxLineChars)
	{
		bool singleLine = true;
		int iSpace = -1;
		for (int i = 0; i<originalText.Length; i++) 
		{
			if (originalText[i] == '\n')
			{
				singleLine = false;
			}
			// Only spaces after the limit are candidates; the first one becomes the break, so the
			// first line may run past maxLineChars.
			if ( i > maxLineChars)
			{
				// break line!
				if (originalText[i] == ' ' && iSpace == -1)
				{
					iSpace = i;
				}
			}
		}
		 
		// Text that already contains a newline, or has no space past the limit, is returned
		// unchanged.
		if (singleLine && iSpace > -1)
		{
			char[] chars = originalText.ToCharArray();
			chars[iSpace] = '\n';
			return new string(chars);
		}
		else // either the text has multiple lines already, in which case it assumes it was formatted appropriately
		     // or it didn't have blank spaces withing range
		{
			return originalText;	
		}
	}
}
