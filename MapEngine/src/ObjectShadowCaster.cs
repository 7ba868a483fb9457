/*
 * Abstract shadow caster that is bound to a MapObject through Setup, with an optional angle.
 */
using UnityEngine;


public abstract class ObjectShadowCaster : ShadowCaster
{
    public MapObject linkedObject = null;

    #region Public Methods

    public abstract void Setup(MapObject mapObject, float angle = 0f);

    #endregion
}
