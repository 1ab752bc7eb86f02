// Stand-in for the FathomlessVoidling plugin's mission controller, the soft dependency that the
// plugin looks up by name for the Voidling's phase.
using UnityEngine;

namespace FathomlessVoidling.Controllers
{
    public class FathomlessMissionController : MonoBehaviour
    {
        public static FathomlessMissionController instance { get; private set; }
        // Zero-based, set by the host.
        public int phase;

        private void Awake() { instance = this; }

        public int GetCurrentPhase() { return phase; }
    }
}
