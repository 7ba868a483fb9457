/*
 * Abstract base for one scripted step that is stored in XML, with each concrete subtype listed by
 * XmlInclude so the serializer can load it. The executor calls WarmUp, then runs Execute as a
 * coroutine, then calls Finish when the action reports back through its OnFinish callback. The
 * objectID constructor links the action to a scene object by matching ScriptUniqueID values.
 */
using UnityEngine;
using System;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;

using MapEngine;
using MapEngine.Serialization;

namespace MapEngine.ScriptManager
{
    [XmlRoot("ScriptAction")]
    [XmlInclude(typeof(SA_Lerp))]
    [XmlInclude(typeof(SA_Anchor))]
    [XmlInclude(typeof(SA_SwitchToScriptedMode))]
    [XmlInclude(typeof(SA_CharacterInput))]
    [XmlInclude(typeof(SA_ShowConvo))]
    [XmlInclude(typeof(SA_GameObjectAction))]
    [XmlInclude(typeof(SA_Audio))]
    public abstract class ScriptAction 
    { 
        /// <summary>
        /// Actions sharing a step value start together, and the executor then moves on to the
        /// smallest larger step, so values may have gaps.
        /// </summary>
        [XmlAttribute("Step")]
        public int step = 0;

        [XmlAttribute("ID")]
        public string objectID = string.Empty;

        /// <summary>
        /// Not serialized, so an action built by the parameterless constructor during XML loading
        /// starts with this null.
        /// </summary>
        [XmlIgnore] public GameObject applyTo;

        protected bool _acceptObjectAssignment = true;
        protected bool _requiresObjectAssignment = true;

        public ScriptAction(){}
        public ScriptAction(string objectID)
        { 
            this.objectID = objectID;
            // The loop does not stop at the first match, so if two objects share the id the last
            // one found wins; with no match applyTo stays null.
            ScriptUniqueID[] allObjects = GameObject.FindObjectsOfType<ScriptUniqueID>();
            for (int i = 0; i < allObjects.Length; i++)
            { 
                if (allObjects[i].UniqueID == objectID)
                { 
                    applyTo = allObjects[i].gameObject;
                }
            }
        }

        public bool AcceptObjectAssignment
        { 
            get
            { 
                return _acceptObjectAssignment;
            }
        }

        public bool RequiresObjectAssignemt
        { 
            get
            { 
                return _requiresObjectAssignment;
            }
        }

        public abstract void WarmUp();
        /// <summary>
        /// OnFinish must be invoked once the action is done, because the executor decrements its
        /// running count only there; without it the queue never advances.
        /// </summary>
        public abstract System.Collections.IEnumerator Execute(Action OnFinish);
        public abstract void Finish();
        public abstract void DrawEditorBox();
        public virtual void DrawGizmos(){}
        public virtual void OnLoad(){}
    }
}
