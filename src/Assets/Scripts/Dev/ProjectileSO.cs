using UnityEngine;

namespace Phalanx.Units
{
    /// <summary>
    /// Data for the mesh effect shown while a projectile travels: a mesh with spin and optional
    /// nose-along-travel orientation, plus its sounds and look.
    /// </summary>
    [CreateAssetMenu(menuName = "Phalanx/ProjectileSO")]
    public class ProjectileSO : ScriptableObject
    {
        [Header("Mesh")]
        public GameObject Prefab;           // mesh: arrow / fire ball / burst sphere
        public bool FaceTravel;             // orient along travel (arrows, daggers); off for spinning sphere/disc
        public Vector3 FaceOffsetEuler;     // correct the mesh's nose->+Z axis

        [Header("Sound")]
        public string OnFireSfxId;
        public string OnHitSfxId;
        [Min(0f)] public float Scale = 0.4f;
        public float Spin = 200f;

        [Header("Look")]
        public ProjectileVfx Vfx = ProjectileVfx.Flame;
        public Color Color = new Color(0.78f, 0.8f, 0.85f);
        [Min(0f)] public float DetonationRadius = 0.3f;   // burst / blast size
    }
}
