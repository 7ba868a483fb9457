/*
 * Singleton component with two jobs. When a map starts loading, it destroys the previous level's
 * scene-script object; when loading succeeds, it instantiates the SceneScript prefab named after
 * the level. It also runs one named queue of a LevelScript, starting every action of the current
 * step as a coroutine at once. A shared counter tracks the running actions, and when it drops to
 * zero the next larger step is started. The queue, its name, the script and CurrentQueueIndex are
 * shared fields, so starting another queue replaces the one being tracked.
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
    public class ScriptExecutor : SingletonMonoBehaviour<ScriptExecutor> 
    { 
        public TextAsset scriptFile;
        public int CurrentQueueIndex{ get; private set; }

        private LevelScript scriptToExecute;

        public MapRenderer mapEngine;

        string currentQueueName;
        List<ScriptAction> currentQueue;

        SceneScript sceneScript;

        int executingActionCount = 0;

        #region Initialization

        /// <summary>
        /// mapEngine must be assigned before the component is enabled, or these subscriptions fail
        /// with a NullReferenceException.
        /// </summary>
        void OnEnable()
        { 
            mapEngine.OnMapLoadBegin += this.ClearSceneScript;
            mapEngine.OnMapLoadFinish += this.LoadSceneScript;
        }

        void OnDisable()
        { 
            mapEngine.OnMapLoadBegin -= this.ClearSceneScript;
            mapEngine.OnMapLoadFinish -= this.LoadSceneScript;
        }

        /// <summary>
        /// Stops the old scene script's coroutines before destroying it, so none of them keeps
        /// running against the level being replaced.
        /// </summary>
        private void ClearSceneScript(LevelDataClass levelData)
        { 
            if (sceneScript != null)
            { 
                sceneScript.StopAllCoroutines();
                GameObject.Destroy(sceneScript.gameObject);
                sceneScript = null;
            }
        }

        public void LoadSceneScript(LevelDataClass levelData, bool loadSuccess)
        { 
            if (loadSuccess)
            { 
                string sceneScriptName = levelData.levelName;
                // For a level named e1_lc_intro0_carcere this asks Resources for
                // SceneScript_e1_lc_intro0_carcere under the SceneScripts folder; if the prefab is
                // absent, the level simply has no scene script.
                string fullResourcePath = PathNames.UniformSlashes("Prefabs\\Game Logic\\SceneScripts/SceneScript_" + sceneScriptName, '/');
                SceneScript resourceToLoad = Resources.Load<SceneScript>(fullResourcePath);
                if (resourceToLoad != null)
                { 
                    sceneScript = GameObject.Instantiate(resourceToLoad).GetComponent<SceneScript>();
                    sceneScript.gameObject.transform.SetParent(this.transform);
                }
            }
        }
        #endregion

        #region ScriptExecution

        public void ExecuteQueue(LevelScript script, string queueName)
        {
            // Starts at step 0. If no action in the queue has step 0, nothing runs, and because
            // only completion callbacks advance the queue, it never moves on.
            ExecuteAction(script, queueName, 0, true);
        }

        /// <summary>
        /// An unknown queue name only logs an error and leaves the previous queue state unchanged.
        /// stopAtStep limits how far the chaining in the completion callback goes.
        /// </summary>
        public void ExecuteAction(LevelScript script, string queueName, int actionIndex, bool continueQueue, int stopAtStep = int.MaxValue)
        {
            if (script.actionsQueue.ContainsKey(queueName))
            {
                scriptToExecute = script;
                currentQueue = script.actionsQueue[queueName];
                currentQueueName = queueName;
                // Holds a step value, not a list position.
                CurrentQueueIndex = actionIndex;

                for (int i = 0; i < currentQueue.Count; i++)
                {
                    if (actionIndex == currentQueue[i].step)
                    {
                        ExecuteAction(currentQueue[i], continueQueue, stopAtStep);
                    }
                }
            }
            else
            { 
                Debug.LogError("Action Queue not found!!!");
            }
        }

        private void ExecuteAction(ScriptAction action, bool continueQueue, int stopAtStep)
        { 
            // Each action of a step is counted before its coroutine starts, so the step counts as
            // finished only when the count falls back to zero.
            executingActionCount++;
            action.WarmUp();
            StartCoroutine(action.Execute(() =>
            {
                action.Finish();
                executingActionCount--;
                // Example: steps {0, 0, 2, 5} run both step-0 actions, then step 2 after both
                // finish, then step 5; after 5 no larger step exists.
                if (continueQueue && executingActionCount == 0)
                {
                    // The next step is the smallest step value above the current one, so step
                    // numbers may skip values and several actions may share one step.
                    bool hasNextStep = false;
                    int nextStep = 0;
                    for (int i = 0; i < currentQueue.Count; i++)
                    {
                        int step = currentQueue[i].step;
                        if (step > CurrentQueueIndex && (!hasNextStep || step < nextStep))
                        {
                            nextStep = step;
                            hasNextStep = true;
                        }
                    }

                    // With stopAtStep = 2 in that example, finishing step 2 finds step 5, which is
                    // beyond the limit, so the else branch runs and CurrentQueueIndex becomes 3.
                    if (hasNextStep && nextStep <= stopAtStep)
                    {
                        ExecuteAction(scriptToExecute, currentQueueName, nextStep, continueQueue, stopAtStep);
                    }
                    else
                    {
                        // Moves the index one past the last finished step, which marks the queue
                        // as ended.
                        CurrentQueueIndex++;
                    }
                }
            }));
        }

        #endregion

        #region Static
        public static void Log(string message)
        { 
            Debug.Log("[Script Execution] " + message);
        }
        public static void LogError(string message)
        { 
            Debug.LogError("[Script Execution] " + message);
        }
        #endregion
    }
}
