// Stand-in for the Hearthstone client's time-scale manager (Blizzard.T5.Core.Time), written for
// this project. Each frame it sets the engine's time scale to the game's own scale, 1.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Blizzard.T5.Core.Time
{
    public partial class TimeScaleMgr : MonoBehaviour
    {
        private static TimeScaleMgr s_instance;

        /// <summary>The manager lives on a lasting object of its own, made on first use.</summary>
        public static TimeScaleMgr Get()
        {
            if (s_instance == null)
            {
                var go = new GameObject("TimeScaleMgr");
                Object.DontDestroyOnLoad(go);
                s_instance = go.AddComponent<TimeScaleMgr>();
            }
            return s_instance;
        }

        private void Awake()
        {
            s_instance = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            UnityEngine.Time.timeScale = 1f;
        }
    }
}
