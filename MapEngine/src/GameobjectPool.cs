using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// A pool of copies of one PooledObject prefab, kept as children of this object. Items are
/// reused once returned with DestroyPooled; when none is free a new copy is made.
/// </summary>
public class GameobjectPool : MonoBehaviour
{
    public PooledObject prefab;
    public int initialObjectsCount;

    private List<PooledObject> items;

    private List<PooledObject> Items
    {
        get
        {
            if (items == null)
            {
                CollectItems();
            }
            return items;
        }
    }

    private void Awake()
    {
        if (items == null)
        {
            CollectItems();
        }
    }

    /// <summary>
    /// Runs on Awake, or on first use if the pool is called before it wakes: takes the
    /// PooledObject children already placed under the pool, then makes copies up to
    /// initialObjectsCount.
    /// </summary>
    private void CollectItems()
    {
        items = new List<PooledObject>();
        foreach (Transform child in transform)
        {
            PooledObject item = child.GetComponent<PooledObject>();
            if (item != null)
            {
                item.Pool = this;
                items.Add(item);
            }
        }
        while (items.Count < initialObjectsCount && prefab != null)
        {
            CreateItem();
        }
    }

    /// <summary>
    /// Takes a free item (making one if all are in use), activates it and recycles it for the
    /// owner at the position. Returns null only when the pool is empty and has no prefab.
    /// </summary>
    public PooledObject GetItem(GameObject owner, Vector3 position)
    {
        PooledObject item = null;
        // Items destroyed together with an object they were moved under are dropped.
        Items.RemoveAll(i => i == null);
        foreach (PooledObject i in items)
        {
            if (!i.gameObject.activeSelf)
            {
                item = i;
                break;
            }
        }
        if (item == null && prefab != null)
        {
            item = CreateItem();
        }
        if (item != null)
        {
            // Activated first, so a Recycle called from OnEnable runs before the owner is set.
            item.gameObject.SetActive(true);
            item.Recycle(owner, position);
        }
        return item;
    }

    /// <summary>
    /// The first item in use that was taken for the owner, or null.
    /// </summary>
    public PooledObject GetObjectByOwner(GameObject owner)
    {
        foreach (PooledObject item in Items)
        {
            if (item != null && item.gameObject.activeSelf && item.owner == owner)
            {
                return item;
            }
        }
        return null;
    }

    public int GetActiveInstances()
    {
        int count = 0;
        foreach (PooledObject item in Items)
        {
            if (item != null && item.gameObject.activeSelf)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns every item in use to the pool.
    /// </summary>
    public void ClearAll()
    {
        foreach (PooledObject item in Items)
        {
            if (item != null && item.gameObject.activeSelf)
            {
                item.DestroyPooled();
            }
        }
    }

    /// <summary>
    /// Destroys all items and fills the pool again with initialObjectsCount copies of a new
    /// prefab.
    /// </summary>
    public void RecreatePool(PooledObject prefab, int initialObjectsCount)
    {
        foreach (PooledObject item in Items)
        {
            if (item != null)
            {
                Destroy(item.gameObject);
            }
        }
        items.Clear();
        this.prefab = prefab;
        this.initialObjectsCount = initialObjectsCount;
        while (items.Count < initialObjectsCount)
        {
            CreateItem();
        }
    }

    private PooledObject CreateItem()
    {
        PooledObject item = Instantiate(prefab, transform);
        item.gameObject.SetActive(false);
        item.Pool = this;
        items.Add(item);
        return item;
    }
}
