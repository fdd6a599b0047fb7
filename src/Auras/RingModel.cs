using UnityEngine;

namespace Auras
{
    /// <summary>
    /// The ring itself, made in code: a gold band set with a turquoise stone, at a real ring's size.  The band runs
    /// round the z axis, the way the finger points, and the stone sits on top of it.
    /// </summary>
    internal static class RingModel
    {
        internal sealed class Materials
        {
            public Material Metal, Stone;
        }

        private const float BandRadius = 0.0095f;   // to the middle of the band: an inner diameter of about 16 mm
        private const float BandThickness = 0.0015f;
        private const float StoneRadius = 0.0032f;
        private const float StoneHeight = 0.0026f;
        private const int Around = 32, AcrossBand = 8;

        /// <summary>Builds the ring under <paramref name="parent"/> and returns its bounds in the parent's space.</summary>
        public static Bounds Build(Transform parent, Materials materials, int layer)
        {
            Mesh band = Part(parent, "band", materials.Metal, layer, Band());
            Mesh stone = Part(parent, "stone", materials.Stone, layer, Stone());
            // The parts sit at the parent's origin, so their own bounds are in its space.
            Bounds bounds = band.bounds;
            bounds.Encapsulate(stone.bounds);
            return bounds;
        }

        /// <summary>
        /// The same ring for one body fit, in the body's space: where that body's ring finger rests, at its size.
        /// </summary>
        public static void BuildWorn(Transform parent, RingFit fit, Materials materials, int layer)
        {
            GameObject ring = new GameObject("ring") { layer = layer };
            ring.transform.SetParent(parent, false);
            ring.transform.localPosition = fit.Position;
            ring.transform.localRotation = fit.Rotation;
            ring.transform.localScale = Vector3.one * fit.Size;
            Build(ring.transform, materials, layer);
        }

        private static Mesh Part(Transform parent, string name, Material material, int layer, Mesh mesh)
        {
            GameObject part = new GameObject(name) { layer = layer };
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return mesh;
        }

        /// <summary>A torus: rings of vertices round the tube, stepped round the band.</summary>
        private static Mesh Band()
        {
            var vertices = new Vector3[Around * AcrossBand];
            var triangles = new int[Around * AcrossBand * 6];
            for (int i = 0, t = 0; i < Around; i++)
            {
                float u = 2f * Mathf.PI * i / Around;
                for (int j = 0; j < AcrossBand; j++)
                {
                    float v = 2f * Mathf.PI * j / AcrossBand;
                    float reach = BandRadius + BandThickness * Mathf.Cos(v);
                    vertices[i * AcrossBand + j] = new Vector3(reach * Mathf.Cos(u), reach * Mathf.Sin(u), BandThickness * Mathf.Sin(v));

                    // Two triangles to the next step round the band and round the tube, wrapping at both ends.
                    int a = i * AcrossBand + j, b = (i + 1) % Around * AcrossBand + j;
                    int c = i * AcrossBand + (j + 1) % AcrossBand, d = (i + 1) % Around * AcrossBand + (j + 1) % AcrossBand;
                    triangles[t++] = a; triangles[t++] = b; triangles[t++] = c;
                    triangles[t++] = c; triangles[t++] = b; triangles[t++] = d;
                }
            }
            return Finish("RoI_band", vertices, triangles);
        }

        /// <summary>A cut stone: an eight-sided crown and point, set on top of the band.</summary>
        private static Mesh Stone()
        {
            const int sides = 8;
            float seat = BandRadius + BandThickness;
            var vertices = new Vector3[sides + 2];
            for (int i = 0; i < sides; i++)
            {
                float a = 2f * Mathf.PI * i / sides;
                vertices[i] = new Vector3(StoneRadius * Mathf.Cos(a), seat + StoneHeight * 0.4f, StoneRadius * Mathf.Sin(a));
            }
            vertices[sides] = new Vector3(0f, seat + StoneHeight, 0f);      // the table
            vertices[sides + 1] = new Vector3(0f, seat - StoneHeight * 0.3f, 0f); // the point, sunk into the band

            var triangles = new int[sides * 6];
            for (int i = 0, t = 0; i < sides; i++)
            {
                int next = (i + 1) % sides;
                triangles[t++] = sides; triangles[t++] = next; triangles[t++] = i;
                triangles[t++] = sides + 1; triangles[t++] = i; triangles[t++] = next;
            }
            return Finish("RoI_stone", vertices, triangles);
        }

        private static Mesh Finish(string name, Vector3[] vertices, int[] triangles)
        {
            var mesh = new Mesh { name = name, vertices = vertices, triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>Where the ring rests on one body model of the player, and how large it is there.</summary>
    internal sealed class RingFit
    {
        public string Name;
        public Vector3 Position;      // the ring finger's rest position, in the body's space
        public Quaternion Rotation;   // the finger's rest rotation, so the band runs round it
        public float Size;            // against the ring as RingModel builds it
    }

    internal static class RingFits
    {
        /// <summary>One fit per body model, in the order of VisEquipment's model index.</summary>
        public static readonly RingFit[] All =
        {
            new RingFit { Name = "model", Position = new Vector3(-0.62f, 1.05f, 0.1f), Rotation = Quaternion.Euler(0f, 0f, 90f), Size = 1f },
            new RingFit { Name = "model_female", Position = new Vector3(-0.62f, 1.05f, 0.1f), Rotation = Quaternion.Euler(0f, 0f, 90f), Size = 0.88f }
        };
    }

    /// <summary>
    /// On the worn ring: keeps active the shape whose fit matches the wearer's body model, and switches when that
    /// model changes.
    /// </summary>
    internal sealed class BodyFit : MonoBehaviour
    {
        private VisEquipment _body;
        private int _model = -1;

        private void OnEnable()
        {
            // A ring put on again may be on another body.
            _model = -1;
            Fit();
        }

        private void LateUpdate() => Fit();

        private void Fit()
        {
            if (!_body) _body = GetComponentInParent<VisEquipment>();
            if (!_body) return;

            int model = _body.GetModelIndex();
            if (model == _model) return;
            _model = model;

            // A model with no fit of its own wears the first.
            string fit = RingFits.All[model >= 0 && model < RingFits.All.Length ? model : 0].Name;
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject shape = transform.GetChild(i).gameObject;
                shape.SetActive(shape.name == fit);
            }
        }
    }

    /// <summary>The player's joints as the game's Player prefab holds them, before any animation moves them.</summary>
    internal static class Skeleton
    {
        /// <summary>The joint's rest pose in the body's space: the space of the player's Visual.</summary>
        public static bool TryGetRestPose(string joint, out Vector3 position, out Quaternion rotation, out string why)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;

            GameObject player = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
            if (!player)
            {
                why = "the game's Player prefab is not loaded";
                return false;
            }
            Transform body = player.transform.Find("Visual");
            Transform bone = body ? Find(body, joint) : null;
            if (!bone)
            {
                why = body ? "the Player prefab has no joint " + joint : "the Player prefab has no Visual";
                return false;
            }

            position = body.InverseTransformPoint(bone.position);
            rotation = Quaternion.Inverse(body.rotation) * bone.rotation;
            why = null;
            return true;
        }

        private static Transform Find(Transform at, string name)
        {
            if (at.name == name) return at;
            for (int i = 0; i < at.childCount; i++)
            {
                Transform found = Find(at.GetChild(i), name);
                if (found) return found;
            }
            return null;
        }
    }
}
