/*
 * A base component that calls OnIslandSceneLoaded for each scene loaded additively while it
 * exists. Subclasses that override Awake or OnDestroy must call the base versions, or the handler
 * won't be hooked up or removed.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BuriedTreasures.Islands
{
    /// <summary>
    /// A component that reacts whenever a scene is loaded additively.
    /// </summary>
    internal abstract class IslandSceneWatcher : MonoBehaviour
    {
        protected virtual void Awake()
        {
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        protected virtual void OnDestroy()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Additive)
                OnIslandSceneLoaded(scene);
        }

        protected abstract void OnIslandSceneLoaded(Scene scene);
    }
}
