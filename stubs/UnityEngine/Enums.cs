// Stand-in for Unity (UnityEngine): the enums the mod uses (only the values it names, plus a default first value).
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic }
    public enum ForceMode { Force = 0, Acceleration = 5 }
    public enum LightType { Spot, Directional, Point }
    public enum MeshTopology { Triangles = 0 }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RenderTextureFormat { ARGB32 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    /// <summary>
    /// Bone4 is 3 here but 4 in Unity, so casting between this enum and an int gives a different
    /// number for that member.
    /// </summary>
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum WrapMode { Default = 0, Once = 1, Loop = 2 }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
}
