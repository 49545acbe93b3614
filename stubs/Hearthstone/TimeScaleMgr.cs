// Stand-in for the Hearthstone client's time-scale manager (Blizzard.T5.Core.Time), written for
// this project. Each frame it sets the engine's time scale from the game's own scale and any
// temporary slow-down asked for (which runs out on unscaled time).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Blizzard.T5.Core.Time
{
    public partial class TimeScaleMgr : MonoBehaviour
    {
        private static TimeScaleMgr s_instance;

        private float m_gameTimeScale = 1f;
        private float m_temporaryTimeScale = 1f;
        private float m_temporaryUntil = -1f;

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

        public float GetGameTimeScale() => m_gameTimeScale;

        public void SetGameTimeScale(float scale)
        {
            m_gameTimeScale = scale;
        }

        /// <summary>A scale for a while (a slow-motion moment), on unscaled time.</summary>
        public void PushTemporaryTimeScale(float scale, float seconds)
        {
            m_temporaryTimeScale = scale;
            m_temporaryUntil = UnityEngine.Time.unscaledTime + seconds;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            float scale = m_gameTimeScale;
            if (m_temporaryUntil >= 0f)
            {
                if (UnityEngine.Time.unscaledTime < m_temporaryUntil) scale *= m_temporaryTimeScale;
                else m_temporaryUntil = -1f;
            }
            UnityEngine.Time.timeScale = scale;
        }
    }
}
