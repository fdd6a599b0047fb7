using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RingOfInvisibility
{
    /// <summary>
    /// What an invisible player looks like: a heat-haze material, built from a shader in the DLL's asset bundle.
    /// </summary>
    internal static class Haze
    {
        private const string BundleName   = "ringofinvisibility";
        private const string ShaderName   = "RingOfInvisibility/Haze";

        private const float Strength     = 0.03f;
        private const float EdgeStrength = 0.05f;

        public static Material Material { get; private set; }

        public static void Load()
        {
            // No material on a headless server. Material stays null, and Cloak never covers
            // anyone.
            if (Statuses.Headless) return;

            AssetBundle bundle = Jotunn.Utils.AssetUtils.LoadAssetBundleFromResources(BundleName, typeof(Haze).Assembly);
            // Every early return leaves Material null, which Cloak reads as "draw players as they
            // are".
            if (bundle == null)
            {
                InvisibilityPlugin.Log.LogWarning("The " + BundleName + " bundle is not in the DLL: invisible players will look as ever.");
                return;
            }
            Shader shader = bundle.LoadAllAssets<Shader>().FirstOrDefault(s => s.name == ShaderName);
            if (shader == null || !shader.isSupported)
            {
                InvisibilityPlugin.Log.LogWarning("The haze shader " + (shader == null ? "is not in the bundle" : "does not run on " + SystemInfo.graphicsDeviceType) + ": invisible players will look as ever.");
                return;
            }
            // Read once at load, so a later change to the setting does not reach the material. A
            // setting of 2 gives _Strength 0.06 and _EdgeStrength 0.1.
            float hazeStrength = Settings.HazeStrength.Value;
            Material = new Material(shader) { name = "RoI_Haze" };
            Material.SetFloat("_Strength",     Strength     * hazeStrength);
            Material.SetFloat("_EdgeStrength", EdgeStrength * hazeStrength);
            InvisibilityPlugin.Log.LogInfo("Invisible players are drawn as a heat haze (" + ShaderName + " on " + SystemInfo.graphicsDeviceType + ", strength " + hazeStrength.ToString("0.##") + ").");
        }
    }

    /// <summary>
    /// The heat haze itself: a player who is invisible is drawn as haze copies of their renderers, with their own
    /// renderers and lights off; one who is not is drawn as themselves.  Checked every <see cref="CheckEvery"/>
    /// seconds.
    /// </summary>
    public class Cloak : MonoBehaviour
    {
        /// <summary>
        /// At most ten checks a second, so turning invisible or visible can show up to 0.1 s late.
        /// </summary>
        private const float CheckEvery = 0.1f;

        private const string CopyName = "RoI_Haze";

        // Copies made by another mod under this name are left alone.
        private const string OtherCopyName = "RoP_Haze";

        /// <summary>
        /// Private fields of Character, reached by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, GameObject> s_visual
            = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");
        private static readonly AccessTools.FieldRef<Character, LODGroup> s_lodGroup
            = AccessTools.FieldRefAccess<Character, LODGroup>("m_lodGroup");

        private Player _player;
        private float  _nextCheck;
        private bool   _covered;

        // Per hidden renderer: its copy, or null when none could be made.
        private readonly Dictionary<Renderer, Renderer> _hidden = new Dictionary<Renderer, Renderer>();
        /// <summary>
        /// The copies are children of the originals, so the visual's own renderer walk finds them.
        /// This set lets that walk skip them.
        /// </summary>
        private readonly HashSet<Renderer> _copies = new HashSet<Renderer>();
        private readonly HashSet<Light>   _lights = new HashSet<Light>();
        /// <summary>
        /// Reused each check. Entries cannot be removed from _hidden while it is being enumerated.
        /// </summary>
        private readonly List<Renderer>   _gone   = new List<Renderer>();

        private void Awake() => _player = GetComponent<Player>();

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;

            // A dead player, a missing material or visibility all uncover. Without the material
            // nothing is ever covered.
            if (Haze.Material != null && _player != null && !_player.IsDead() && Invisibility.IsInvisible(_player))
                Cover();
            else if (_covered)
                Uncover();
        }

        /// <summary>
        /// Restores the renderers and lights if this component goes while still covering.
        /// </summary>
        private void OnDestroy() { if (_covered) Uncover(); }

        /// <summary>Draws every renderer of the visual as the haze, and turns the lights off.</summary>
        private void Cover()
        {
            GameObject visual = s_visual(_player);
            Material   haze   = Haze.Material;
            if (visual == null || haze == null) return;

            if (!_covered)
                InvisibilityPlugin.Log.LogDebug("Drawing " + _player.GetPlayerName() + " as a heat haze.");
            _covered = true;

            bool added = false;
            // Inactive renderers are hidden too, so they stay hidden if they are switched on
            // later.
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                // Skipping copies stops copies of copies from being made each check. The other
                // mod's copies are left as they are.
                if (renderer == null || _copies.Contains(renderer) || renderer.gameObject.name == OtherCopyName) continue;

                if (_hidden.TryGetValue(renderer, out Renderer copy))
                {
                    // Already copied: keep the copy in step and the original hidden.
                    Follow(renderer, copy, haze);
                    // Forced off again each check, in case something has switched it back on.
                    renderer.forceRenderingOff = true;
                    continue;
                }

                // Skinned and plain mesh renderers get a haze copy; every renderer of the visual stops drawing.
                Renderer newCopy = (renderer is SkinnedMeshRenderer || renderer is MeshRenderer) ? Copy(renderer, haze) : null;
                renderer.forceRenderingOff = true;
                _hidden[renderer] = newCopy;
                if (newCopy != null) { _copies.Add(newCopy); added = true; }
            }

            // Only lights lit now are recorded, so Uncover relights just these. Lights already off
            // or inactive are left alone.
            foreach (Light light in visual.GetComponentsInChildren<Light>())
                if (light.enabled) { light.enabled = false; _lights.Add(light); }

            // Renderers destroyed since they were hidden: drop them, and their copies with them.
            _gone.Clear();
            foreach (KeyValuePair<Renderer, Renderer> pair in _hidden)
                if (pair.Key == null) _gone.Add(pair.Key);
            foreach (Renderer old in _gone)
            {
                if (_hidden.TryGetValue(old, out Renderer copy) && copy != null)
                {
                    _copies.Remove(copy);
                    UnityEngine.Object.Destroy(copy.gameObject);
                }
                _hidden.Remove(old);
            }

            _copies.RemoveWhere(copy => copy == null);

            // New copies join the LOD group along with the rest of the visual's renderers.
            if (added) UpdateLod(visual, null);
        }

        /// <summary>Puts every renderer back, takes the copies off, and lights the lights back on.</summary>
        private void Uncover()
        {
            foreach (KeyValuePair<Renderer, Renderer> pair in _hidden)
            {
                if (pair.Key   != null) pair.Key.forceRenderingOff = false;
                // Destroy waits until the end of the frame, so the copies are still found just
                // below.
                if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
            foreach (Light light in _lights)
            {
                if (light != null) light.enabled = true;
            }

            // The LOD group goes back to the visual's renderers without the copies.
            GameObject visual = _player != null ? s_visual(_player) : null;
            // Runs before _copies is cleared, because the set filters out the copies that are
            // still present.
            if (visual != null) UpdateLod(visual, _copies);

            _hidden.Clear();
            _copies.Clear();
            _lights.Clear();
            _covered = false;
        }

        /// <summary>
        /// Builds a renderer of the same kind as <paramref name="original"/>, on a child of it in the same layer,
        /// drawing the same mesh (and, when skinned, with the same bones) but with the haze material, no shadows and
        /// no probes.  Returns null when a mesh renderer has no mesh at all - nothing to copy.
        /// </summary>
        private static Renderer Copy(Renderer original, Material haze)
        {
            // Same layer, so cameras and culling treat the copy like the original.
            var go = new GameObject(CopyName) { layer = original.gameObject.layer };
            // Local position zero, so a mesh copy sits exactly on its original.
            go.transform.SetParent(original.transform, false);

            Renderer copy;
            if (original is SkinnedMeshRenderer skinned)
            {
                var copied    = go.AddComponent<SkinnedMeshRenderer>();
                copied.sharedMesh             = skinned.sharedMesh;
                // The same bone array, so the copy moves with the original's animation.
                copied.bones                  = skinned.bones;
                copied.rootBone               = skinned.rootBone;
                copied.localBounds            = skinned.localBounds;
                copied.updateWhenOffscreen    = skinned.updateWhenOffscreen;
                copied.quality                = skinned.quality;
                copy = copied;
            }
            else
            {
                MeshFilter filter = original.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    // Nothing to draw - nothing to copy.
                    UnityEngine.Object.Destroy(go);
                    return null;
                }
                go.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                copy = go.AddComponent<MeshRenderer>();
            }

            // One haze per submesh. A renderer with no materials still gets one.
            copy.sharedMaterials       = Enumerable.Repeat(haze, Mathf.Max(1, original.sharedMaterials.Length)).ToArray();
            copy.shadowCastingMode     = UnityEngine.Rendering.ShadowCastingMode.Off;
            copy.receiveShadows        = false;
            copy.lightProbeUsage       = UnityEngine.Rendering.LightProbeUsage.Off;
            copy.reflectionProbeUsage  = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            copy.enabled               = original.enabled;

            // Blend shapes are matched straight away rather than on the next check.
            Follow(original, copy, haze);

            return copy;
        }

        /// <summary>
        /// Keeps <paramref name="copy"/> in step with <paramref name="original"/>: enabled state, mesh, bones and
        /// blend shapes for a skinned renderer, the mesh for a plain one.
        /// </summary>
        private static void Follow(Renderer original, Renderer copy, Material haze)
        {
            if (copy == null) return;

            if (copy.enabled != original.enabled) copy.enabled = original.enabled;

            if (original is SkinnedMeshRenderer skinnedOriginal && copy is SkinnedMeshRenderer skinnedCopy)
            {
                // The copy is rebuilt once its mesh or its root bone no longer matches the original's.
                if (skinnedCopy.sharedMesh != skinnedOriginal.sharedMesh || skinnedCopy.rootBone != skinnedOriginal.rootBone)
                {
                    skinnedCopy.sharedMesh    = skinnedOriginal.sharedMesh;
                    skinnedCopy.bones         = skinnedOriginal.bones;
                    skinnedCopy.rootBone      = skinnedOriginal.rootBone;
                    skinnedCopy.localBounds   = skinnedOriginal.localBounds;
                    copy.sharedMaterials      = Enumerable.Repeat(haze, Mathf.Max(1, original.sharedMaterials.Length)).ToArray();
                }

                // Blend shape weights, as many as the original's mesh has.
                Mesh shared = skinnedOriginal.sharedMesh;
                // The count comes from the original's mesh. After the sync above, the copy shares
                // that mesh, so the indices hold.
                for (int i = 0, count = shared != null ? shared.blendShapeCount : 0; i < count; i++)
                    skinnedCopy.SetBlendShapeWeight(i, skinnedOriginal.GetBlendShapeWeight(i));
            }
            else if (copy is MeshRenderer)
            {
                MeshFilter originalFilter = original.GetComponent<MeshFilter>();
                MeshFilter copyFilter     = copy.GetComponent<MeshFilter>();
                if (originalFilter != null && copyFilter != null && copyFilter.sharedMesh != originalFilter.sharedMesh)
                    copyFilter.sharedMesh = originalFilter.sharedMesh;
            }
        }

        /// <summary>
        /// Points the first level of the character's LODGroup at the visual's renderers, minus the ones in
        /// <paramref name="leaving"/> when given.
        /// </summary>
        private void UpdateLod(GameObject visual, HashSet<Renderer> leaving)
        {
            LODGroup group = s_lodGroup(_player);
            if (group == null) return;

            LOD[] lods = group.GetLODs();
            if (lods.Length == 0) return;

            // Active renderers only, since inactive ones are not included.
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>();
            // Only the first LOD level is changed. Other levels keep what they had.
            lods[0].renderers = leaving == null
                ? renderers                                                   // the copies included
                : renderers.Where(r => !leaving.Contains(r)).ToArray();
            // GetLODs hands back a copy, so the change only takes effect once it is set back.
            group.SetLODs(lods);
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class Player_Awake_Patch
        {
            private static void Postfix(Player __instance)
            {
                // None on a headless server. The check also stops a second Cloak from being added.
                if (!Statuses.Headless && __instance.GetComponent<Cloak>() == null)
                    __instance.gameObject.AddComponent<Cloak>();
            }
        }
    }
}
