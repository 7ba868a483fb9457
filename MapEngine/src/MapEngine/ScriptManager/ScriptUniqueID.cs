/*
 * Gives a scene object a string identity that scripted actions and FindObjectWithID use to locate
 * it. In the editor, Update copies an edited id through SetUniqueID, which refuses a value already
 * held by another object. In play mode the component disables itself on its first Update, and
 * UniqueID simply reports the cached or inspector value.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

using MapEngine;

namespace MapEngine.ScriptManager
{
    [ExecuteInEditMode]
    public class ScriptUniqueID : MonoBehaviour 
    {
        public string id;

        string _objectUniqueID = string.Empty;
        /// <summary>
        /// The getter fills an empty cache from id lazily. Once filled, later edits to id reach it
        /// only through SetUniqueID or ClearID.
        /// </summary>
        public string UniqueID
        {
            get
            {
                if (string.IsNullOrEmpty(_objectUniqueID))
                {
                    if (!string.IsNullOrEmpty(id))
                    { 
                        _objectUniqueID = id;
                    }
                }
                return _objectUniqueID;
            }
        }

        void Update()
        {
            if (Application.isPlaying)
            {
                this.enabled = false;
            }
            else
            {
                if (this.id != _objectUniqueID)
                { 
                    SetUniqueID(id);
                }
            }
        }

        public void SetUniqueID(string ID)
        {
            bool skip = false;
            ScriptUniqueID[] allIDs = FindObjectsOfType<ScriptUniqueID>();
            for (int i = 0; i < allIDs.Length; i++)
            { 
                // Objects with an empty UniqueID are ignored, so any number of objects may stay
                // blank; a clash logs an error and keeps the old value.
                if (allIDs[i].gameObject != this.gameObject 
                    && (!string.IsNullOrEmpty(allIDs[i].UniqueID) 
                    && ID == allIDs[i].UniqueID))
                {
                    skip = true;
                    Debug.LogError("MULTIPLE MAP OBJECT UNIQUE ID FOUND!!! (" + ID + ")");
                }
            }

            if (!skip)
            {
                _objectUniqueID = ID;
                this.id = ID;
            }
        }

        public void ClearID()
        {
            id = string.Empty; 
            _objectUniqueID = string.Empty;
        }

        /// <summary>
        /// Linear scan over all instances that returns the first match, or null when none has this
        /// ID.
        /// </summary>
        public static GameObject FindObjectWithID(string ID)
        {
            ScriptUniqueID[] allIDs = FindObjectsOfType<ScriptUniqueID>();
            for (int i = 0; i < allIDs.Length; i++)
            { 
                if (allIDs[i].UniqueID == ID)
                {
                    return allIDs[i].gameObject;
                }
            }
            return null;
        }
    }
}
