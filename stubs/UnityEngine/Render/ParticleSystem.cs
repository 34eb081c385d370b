// Stand-in for Unity (not Unity's code): ParticleSystem keeps its play state and main-module values (no particles are simulated). See README.
using System;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // A view onto the system's values, like Unity's module structs.
        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.m_Duration; set => ps.m_Duration = value; }
            public bool loop { get => ps.m_Loop; set => ps.m_Loop = value; }
            public bool playOnAwake { get => ps.m_PlayOnAwake; set => ps.m_PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.m_StartLifetime; set => ps.m_StartLifetime = value; }
        }

        [SerializeField] private float m_Duration = 5f;
        [SerializeField] private bool m_Loop = true, m_PlayOnAwake = true;
        [SerializeField] private MinMaxCurve m_StartLifetime = 5f;
        [NonSerialized] private bool m_Playing;
        [NonSerialized] private float m_StartTime;

        public MainModule main => new MainModule(this);

        // Playing until the last particle emitted at the end of the duration has lived out its lifetime.
        public bool isPlaying => m_Playing && (m_Loop || Time.time - m_StartTime < m_Duration + m_StartLifetime.constantMax);

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            if (!isPlaying) { m_Playing = true; m_StartTime = Time.time; }
            if (withChildren) foreach (ParticleSystem c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Play(false);
        }

        protected void OnEnable() { if (m_PlayOnAwake) Play(false); }
        protected void OnDisable() => m_Playing = false;
    }
}
