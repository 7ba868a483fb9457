using UnityEngine;

/// <summary>
/// An object handed out by a GameobjectPool: active while in use, inactive while waiting in the
/// pool.
/// </summary>
public class PooledObject : MonoBehaviour
{
    /// <summary>
    /// The object this one was taken for (the shooter of a bullet, the character a balloon
    /// follows); null while pooled.
    /// </summary>
    public GameObject owner;

    /// <summary>
    /// The pool this object returns to; null for an object instantiated outside any pool.
    /// </summary>
    public GameobjectPool Pool { get; set; }

    /// <summary>
    /// Called by the pool right after the object is activated for a new use. Subclasses reset
    /// what their last use changed, and call the base first.
    /// </summary>
    public virtual void Recycle(GameObject owner, Vector3 position)
    {
        this.owner = owner;
        transform.position = position;
    }

    /// <summary>
    /// Returns the object to its pool: it is deactivated and put back under the pool if a caller
    /// had moved it elsewhere. An object of no pool is only deactivated.
    /// </summary>
    public void DestroyPooled()
    {
        owner = null;
        gameObject.SetActive(false);
        if (Pool != null && transform.parent != Pool.transform)
        {
            transform.SetParent(Pool.transform);
        }
    }
}
