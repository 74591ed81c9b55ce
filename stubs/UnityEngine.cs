// Stand-in for the Unity engine (UnityEngine), which is not served as a package: only the members the
// plug-in, the start and the tests call. Objects live in a plain scene graph; there is no renderer and
// no player loop, so Time.Step advances a frame and Object.Destroy acts at once. Setting a Transform's
// parent keeps its local values. The math is handed to System.Numerics.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine;

public class Object
{
  private bool destroyed;
  public string name { get; set; }

  private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
  public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
  public static bool operator !=(Object a, Object b) => !(a == b);

  /// Marks the object destroyed, running a behaviour's OnDestroy; a GameObject takes its components
  /// and children along.
  public static void Destroy(Object obj)
  {
    if (IsNull(obj)) return;
    obj.destroyed = true;
    if (obj is GameObject go)
    {
      foreach (var c in go.components) Destroy(c);
      foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
    }
    else if (obj is MonoBehaviour mb) mb.Run("OnDestroy");
  }
}

public sealed class GameObject : Object
{
  internal readonly List<Component> components = new();
  public Transform transform { get; }

  public GameObject(string name)
  {
    this.name = name;
    transform = AddComponent<Transform>();
  }

  /// As the engine does, a behaviour's Awake runs as it is added.
  public T AddComponent<T>() where T : Component, new()
  {
    var c = new T { gameObject = this };
    components.Add(c);
    (c as MonoBehaviour)?.Run("Awake");
    return c;
  }
}

public class Component : Object
{
  public GameObject gameObject { get; internal set; }
  public Transform transform => gameObject.transform;
  public new string name { get => gameObject.name; set => gameObject.name = value; }

  /// <summary>
  /// includeInactive is ignored, as nothing in this stub is ever inactive. Children are popped from
  /// a stack, so siblings come out last first, while Unity lists them in hierarchy order.
  /// </summary>
  public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
  {
    var found = new List<T>();
    var open = new Stack<Transform>();
    open.Push(transform);
    while (open.Count > 0)
    {
      var t = open.Pop();
      foreach (var c in t.gameObject.components) if (c is T match && c != null) found.Add(match);
      foreach (var child in t.children) open.Push(child);
    }
    return found.ToArray();
  }
}

public class Behaviour : Component { }

public class MonoBehaviour : Behaviour
{
  internal void Run(string message) =>
    GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
}

public sealed class Transform : Component
{
  private Transform parentTransform;
  internal readonly List<Transform> children = new();

  public Vector3 localPosition { get; set; }
  public Quaternion localRotation { get; set; } = Quaternion.identity;
  public Vector3 localScale { get; set; } = Vector3.one;

  public Transform parent
  {
    get => parentTransform;
    set
    {
      parentTransform?.children.Remove(this);
      parentTransform = value;
      value?.children.Add(this);
    }
  }

  public int childCount => children.Count;
  public Transform GetChild(int index) => children[index];

  public Matrix4x4 localToWorldMatrix
  {
    get
    {
      var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
      return parent == null ? local : parent.localToWorldMatrix * local;
    }
  }
  public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
  /// <summary>
  /// position can only be read in this stub; in Unity it can also be set.
  /// </summary>
  public Vector3 position => localToWorldMatrix.GetColumn(3);
  public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
  public Vector3 lossyScale
  {
    get
    {
      var s = localScale;
      if (parent == null) return s;
      var p = parent.lossyScale;
      return new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
    }
  }

  public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
}

public sealed class Animator : Behaviour
{
  /// The humanoid bone map; in the engine the avatar gives it, here the scene does.
  public readonly Dictionary<HumanBodyBones, Transform> humanBones = new();
  public Transform GetBoneTransform(HumanBodyBones bone) => humanBones.TryGetValue(bone, out var t) ? t : null;
}

public sealed class Mesh : Object
{
  public Matrix4x4[] bindposes { get; set; }
}

public sealed class SkinnedMeshRenderer : Behaviour
{
  public Transform[] bones { get; set; }
  public Mesh sharedMesh { get; set; }
}

public enum HumanBodyBones
{
  Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
  LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
  LeftToes, RightToes
}

public static class Time
{
  public static float time { get; private set; }
  public static int frameCount { get; private set; }

  /// Stand-in for the engine's player loop: ends this frame and starts the next, seconds later.
  public static void Step(float seconds)
  {
    frameCount++;
    time += seconds;
  }
}

public static class Mathf
{
  public static float Abs(float f) => Math.Abs(f);
  public static float Min(float a, float b) => Math.Min(a, b);
  public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
  public static float Clamp01(float value) => Clamp(value, 0f, 1f);
}

public struct Vector3
{
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

  public static Vector3 zero => new(0, 0, 0);
  public static Vector3 one => new(1, 1, 1);
  public static Vector3 up => new(0, 1, 0);
  public static Vector3 down => new(0, -1, 0);
  public static Vector3 right => new(1, 0, 0);
  public static Vector3 left => new(-1, 0, 0);
  public static Vector3 forward => new(0, 0, 1);

  internal N.Vector3 Sys => new(x, y, z);
  internal static Vector3 From(N.Vector3 v) => new(v.X, v.Y, v.Z);

  public float sqrMagnitude => Sys.LengthSquared();
  /// <summary>
  /// Only vectors shorter than about 1e-10 give zero here, while Unity already returns zero below a
  /// length of 1e-5.
  /// </summary>
  public Vector3 normalized => sqrMagnitude > 1e-20f ? From(N.Vector3.Normalize(Sys)) : zero;
  public void Normalize() => this = normalized;

  public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a.Sys, b.Sys);
  public static Vector3 Cross(Vector3 a, Vector3 b) => From(N.Vector3.Cross(a.Sys, b.Sys));
  public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) =>
    normal.sqrMagnitude < 1e-20f ? v : v - normal * (Dot(v, normal) / normal.sqrMagnitude);
  public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => From(N.Vector3.Lerp(a.Sys, b.Sys, Mathf.Clamp01(t)));

  public static Vector3 operator +(Vector3 a, Vector3 b) => From(a.Sys + b.Sys);
  public static Vector3 operator -(Vector3 a, Vector3 b) => From(a.Sys - b.Sys);
  public static Vector3 operator -(Vector3 a) => From(-a.Sys);
  public static Vector3 operator *(Vector3 a, float d) => From(a.Sys * d);
  public static Vector3 operator *(float d, Vector3 a) => From(a.Sys * d);
  public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);

  public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Vector4
{
  public float x, y, z, w;
  public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
}

public struct Quaternion
{
  public float x, y, z, w;
  public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

  public static Quaternion identity => new(0, 0, 0, 1);
  internal N.Quaternion Sys => new(x, y, z, w);
  internal static Quaternion From(N.Quaternion q) => new(q.X, q.Y, q.Z, q.W);

  public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Sys * b.Sys);
  public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Sys, q.Sys));

  public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.Sys));
  public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => From(N.Quaternion.Slerp(a.Sys, b.Sys, Mathf.Clamp01(t)));
  public static Quaternion AngleAxis(float degrees, Vector3 axis) =>
    From(N.Quaternion.CreateFromAxisAngle(axis.normalized.Sys, degrees * MathF.PI / 180f));

  /// Turns +Z onto forward and +Y toward upwards; the right axis is Cross(upwards, forward).
  public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
  {
    var f = forward.normalized;
    var r = Vector3.Cross(upwards, f).normalized;
    if (f.sqrMagnitude == 0 || r.sqrMagnitude == 0) return identity;
    var u = Vector3.Cross(f, r);
    var basis = new N.Matrix4x4(r.x, r.y, r.z, 0, u.x, u.y, u.z, 0, f.x, f.y, f.z, 0, 0, 0, 0, 1);
    return From(N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(basis)));
  }

  /// The smallest turn that takes the direction from onto the direction to.
  public static Quaternion FromToRotation(Vector3 from, Vector3 to)
  {
    var a = from.normalized;
    var b = to.normalized;
    float dot = Vector3.Dot(a, b);
    var axis = Vector3.Cross(a, b);
    if (axis.sqrMagnitude < 1e-12f)
    {
      if (dot > 0) return identity;
      // Opposite directions: half a turn about any axis across them.
      axis = Vector3.Cross(a, Vector3.right);
      if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(a, Vector3.up);
      return AngleAxis(180f, axis);
    }
    return AngleAxis(MathF.Acos(Mathf.Clamp(dot, -1f, 1f)) * 180f / MathF.PI, axis);
  }
}

/// Unity's column-vector matrix: m * v transforms v. Kept as its transpose, System.Numerics' row-vector form.
public struct Matrix4x4
{
  private N.Matrix4x4 t;

  public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new()
  {
    t = N.Matrix4x4.CreateScale(scale.Sys) * N.Matrix4x4.CreateFromQuaternion(rotation.Sys) * N.Matrix4x4.CreateTranslation(position.Sys)
  };

  public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { t = b.t * a.t };

  public Matrix4x4 inverse => N.Matrix4x4.Invert(t, out var inv) ? new Matrix4x4 { t = inv } : default;

  public Vector4 GetColumn(int index) => index switch
  {
    0 => new Vector4(t.M11, t.M12, t.M13, t.M14),
    1 => new Vector4(t.M21, t.M22, t.M23, t.M24),
    2 => new Vector4(t.M31, t.M32, t.M33, t.M34),
    3 => new Vector4(t.M41, t.M42, t.M43, t.M44),
    _ => throw new IndexOutOfRangeException("Invalid column index!")
  };

  public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(N.Vector3.Transform(point.Sys, t));
}
