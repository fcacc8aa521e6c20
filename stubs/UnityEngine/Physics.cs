// Stand-in for the Unity engine's physics components (data only, nothing is simulated) and layers, not the real engine.
namespace UnityEngine {
 public enum RigidbodyInterpolation { Interpolate = 1 }
 public enum ConfigurableJointMotion { Locked, Limited }
 public enum JointProjectionMode { PositionAndRotation = 1 }
 public struct SoftJointLimit { public float limit; }
 public struct LayerMask {
  /// <summary>
  /// Layer names map through a fixed table here, while Unity reads them from the project's layer
  /// settings; names it does not know give -1 in both.
  /// </summary>
  public static int NameToLayer(string layerName) => layerName switch { "Default" => 0, "UI" => 5, "character" => 9, "piece" => 10, "terrain" => 11, "item" => 12, _ => -1 };
 }

 public class Collider : Component { public bool enabled { get; set; } = true; }
 public sealed class BoxCollider : Collider {
  public Vector3 center { get; set; }
  public Vector3 size { get; set; } = Vector3.one;
 }
 public sealed class SphereCollider : Collider { }
 public sealed class Rigidbody : Component {
  public bool isKinematic { get; set; }
  public bool useGravity { get; set; } = true;
  public float mass { get; set; } = 1;
  public float angularDamping { get; set; } = .05f;
  public RigidbodyInterpolation interpolation { get; set; }
  public Vector3 centerOfMass { get; set; }
  public Vector3 linearVelocity { get; set; }
  public Vector3 angularVelocity { get; set; }
  /// <summary>
  /// Reads and writes go straight to the transform here, while in Unity this is the physics body's
  /// own pose, which the transform may only pick up after the next physics step.
  /// </summary>
  public Vector3 position { get => transform.position; set => transform.position = value; }
  public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
 }
 public sealed class ConfigurableJoint : Component {
  public Rigidbody connectedBody { get; set; }
  public bool autoConfigureConnectedAnchor { get; set; } = true;
  public Vector3 anchor { get; set; }
  public Vector3 connectedAnchor { get; set; }
  public ConfigurableJointMotion xMotion { get; set; }
  public ConfigurableJointMotion yMotion { get; set; }
  public ConfigurableJointMotion zMotion { get; set; }
  public ConfigurableJointMotion angularXMotion { get; set; }
  public ConfigurableJointMotion angularYMotion { get; set; }
  public ConfigurableJointMotion angularZMotion { get; set; }
  public SoftJointLimit lowAngularXLimit { get; set; }
  public SoftJointLimit highAngularXLimit { get; set; }
  public SoftJointLimit angularYLimit { get; set; }
  public SoftJointLimit angularZLimit { get; set; }
  public bool enableCollision { get; set; }
  public JointProjectionMode projectionMode { get; set; }
  public float projectionDistance { get; set; }
  public float projectionAngle { get; set; }
 }
}
