// Stand-in for the Unity engine's meshes, renderers, colliders, animator and particle systems
// (UnityEngine, UnityEngine.Rendering). Nothing is drawn: a particle system's Play and Stop write
// a console line each, as the screen's stand-in. Not Unity's code; written from what the plug-in
// calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private int[] m_triangles = new int[0];

        public Bounds bounds;
        /// <summary>
        /// In Unity, isReadable is read-only and follows the mesh's import setting; here it is a
        /// plain field that any caller can set.
        /// </summary>
        public bool isReadable = true;
        public Rendering.IndexFormat indexFormat;

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles => (int[])m_triangles.Clone();

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// Unity writes only the triangles of the given submesh and rejects an index outside
        /// subMeshCount; this stub ignores submesh and replaces the whole triangle list.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => m_triangles = inTriangles.ToArray();

        /// <summary>Nothing is lit here, so there are no normals to keep.</summary>
        public void RecalculateNormals()
        {
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default(Bounds); return; }
            bounds = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) bounds.Encapsulate(v);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Bounds localBounds;
        public Transform rootBone;
    }

    public class Collider : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }
    }

    public class CharacterController : Collider
    {
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }

    public enum ParticleSystemShapeType
    {
        Sphere,
        Hemisphere,
        Cone,
        Box,
        Mesh,
        Circle,
        SingleSidedEdge,
        MeshRenderer,
        SkinnedMeshRenderer,
        BoxShell,
        BoxEdge,
        Donut,
        Rectangle,
    }

    public enum ParticleSystemMeshShapeType
    {
        Vertex,
        Edge,
        Triangle,
    }

    public enum ParticleSystemCurveMode
    {
        Constant,
        Curve,
        TwoCurves,
        TwoConstants,
    }

    public sealed class ParticleSystem : Component
    {
        [SerializeField] private float m_duration = 5f;
        [SerializeField] private MinMaxCurve m_startSize = 1f;
        [SerializeField] private bool m_playOnAwake = true;
        [SerializeField] private bool m_emissionEnabled = true;
        [SerializeField] private bool m_shapeEnabled = true;
        [SerializeField] private ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        [SerializeField] private Mesh m_shapeMesh;
        [SerializeField] private ParticleSystemMeshShapeType m_meshShapeType;
        [SerializeField] private MeshRenderer m_shapeMeshRenderer;
        [SerializeField] private SkinnedMeshRenderer m_shapeSkinnedMeshRenderer;
        [SerializeField] private Vector3 m_shapePosition;
        [SerializeField] private Vector3 m_shapeRotation;
        [SerializeField] private Vector3 m_shapeScale = Vector3.one;
        [SerializeField] private float m_shapeRadius = 1f;
        private bool m_playing;
        private bool m_awoken;

        public bool isPlaying => m_playing;
        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>Called by the frame loop when the system first becomes active.</summary>
        internal void Awake()
        {
            if (m_awoken) return;
            m_awoken = true;
            if (m_playOnAwake) m_playing = true;
        }

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.m_playing = true;
                Console.WriteLine("[" + Time.time.ToString("F2", CultureInfo.InvariantCulture) + "] particles " + ps.name + " play");
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps.m_playing = false;
                Console.WriteLine("[" + Time.time.ToString("F2", CultureInfo.InvariantCulture) + "] particles " + ps.name + " stop ("
                    + (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear ? "cleared" : "emitting off") + ")");
            }
        }

        private ParticleSystem[] Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;

            public static implicit operator MinMaxCurve(float constant) =>
                new MinMaxCurve { mode = ParticleSystemCurveMode.Constant, constant = constant, curveMultiplier = 1f };
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }

            /// <summary>
            /// Unity reports an error when duration is set while the system is playing; this setter
            /// stores the value in any state.
            /// </summary>
            public float duration { get => m_system.m_duration; set => m_system.m_duration = value; }
            public MinMaxCurve startSize { get => m_system.m_startSize; set => m_system.m_startSize = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_emissionEnabled; set => m_system.m_emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_system;
            internal ShapeModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get => m_system.m_shapeEnabled; set => m_system.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => m_system.m_shapeType; set => m_system.m_shapeType = value; }
            public Mesh mesh { get => m_system.m_shapeMesh; set => m_system.m_shapeMesh = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => m_system.m_meshShapeType; set => m_system.m_meshShapeType = value; }
            public MeshRenderer meshRenderer { get => m_system.m_shapeMeshRenderer; set => m_system.m_shapeMeshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => m_system.m_shapeSkinnedMeshRenderer; set => m_system.m_shapeSkinnedMeshRenderer = value; }
            public Vector3 position { get => m_system.m_shapePosition; set => m_system.m_shapePosition = value; }
            public Vector3 rotation { get => m_system.m_shapeRotation; set => m_system.m_shapeRotation = value; }
            public Vector3 scale { get => m_system.m_shapeScale; set => m_system.m_shapeScale = value; }
            public float radius { get => m_system.m_shapeRadius; set => m_system.m_shapeRadius = value; }
        }
    }
}
