using UnityEngine;
namespace BuriedTreasures.Bottle
{
    /// <summary>
    /// Reports that a bottle carrying this component has spawned and started.
    /// </summary>
    internal sealed class BottleSighting : MonoBehaviour
    {
        /// <summary>Fired whenever a bottle carrying this component starts.</summary>
        public static event System.Action Seen;
        /// <summary>
        /// This fires on every start of this component, not only on its first spawn.
        /// </summary>
        private void Start()
        {
            Seen?.Invoke();
        }
    }
}
