/*
 * Keeps one component of type T, found in the scene on first access or on Awake when
 * createInstanceOnAwake is set. If an instance already exists, its own deletion mode decides:
 * DeleteCurrent destroys it and searches again, and DeleteNew destroys every other T. A newly
 * found instance may be kept across scene loads.
 */
using UnityEngine;
public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour {
    protected static T _instance;
    public enum DeletionMode { DeleteCurrent = 0, DeleteNew = 1 };	
	public DeletionMode deletionMode = DeletionMode.DeleteNew;
	public bool dontDestroyOnLoad = true;
	public bool createInstanceOnAwake = true;
    public static T instance {			
        get {
            if (_instance == null) {
                CreateInstance ();
            }
            return _instance;
        }
        	
    }
    void Awake() {   
		if(createInstanceOnAwake) {
		    CreateInstance ();
		}		
    }
	protected static void CreateInstance() {
		SingletonMonoBehaviour<T> setting1 = null;
		if (_instance != null) {		
			setting1 = (SingletonMonoBehaviour<T>)(object)_instance;	       		
			// The mode is read from the existing instance, not from the object now awakening.
			switch (setting1.deletionMode) {
				case SingletonMonoBehaviour<T>.DeletionMode.DeleteCurrent: {
					GameObject.Destroy (_instance.gameObject);
					_instance = null;
					break;
				}
				case SingletonMonoBehaviour<T>.DeletionMode.DeleteNew: {
					T[] lInstance = GameObject.FindObjectsOfType<T> ();
					foreach (T current in lInstance) {
						if (current != (T)_instance) {
							GameObject.Destroy(current.gameObject);
						}
					}
					return; 
				}
			}		
		}
		_instance = GameObject.FindObjectOfType<T>();
		setting1 = (SingletonMonoBehaviour<T>)(object)_instance;	       		
		// FindObjectOfType gives null when no T is in the scene, so this check is needed.
		if((object)setting1 != null && setting1.dontDestroyOnLoad) {
			GameObject.DontDestroyOnLoad (_instance.gameObject);
		}
	}
}
