/*
 * Builds the ring at runtime: Jotunn clones the crown, its mesh is swapped for a gold band and
 * stone built in code, its shared data is turned into a weightless Utility item, and hidden
 * children are added for the finger and the aura, along with a rendered icon. Add runs when the
 * game's prefabs are available; Place is called at the end of Add and again when items are
 * registered, because the finger joint's rest pose may not be known until a world loads, and
 * s_placed stops it after one success. IsWorn is how the rest of the mod checks the inventory on
 * each update.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RingOfInvisibility
{
    /// <summary>
    /// The ring as it is made: a gold band set with a turquoise stone, a utility
    /// item cloned from the crown, shown on the left ring finger while worn and
    /// giving off the stone's aura.
    /// </summary>
    internal static class RingItem
    {
        /// <summary>The name by which the item is kept and dropped; its identity everywhere.</summary>
        public const string ItemId = "SkaRingOfInvisibility";

        public const string Name = "Ring of Invisibility";

        /// <summary>The aura for the stone, by its key among the aura definitions.</summary>
        private const string Aura = "Turquoise";

        /// <summary>The game's item the ring is cloned from.</summary>
        private const string WornBase = "HelmetRootCrown";

        /// <summary>
        /// Each becomes the name of a child called "attach_" plus the joint name; the finger
        /// joint's rest pose is also what Place looks up.
        /// </summary>
        private const string FingerJoint = "LeftHandRing1";
        private const string AuraJoint = "Armature";

        /// <summary>The smallest size of the ring lying on the ground.</summary>
        private const float GroundSize = 0.18f;

        /// <summary>
        /// Used in Materials at 60% strength for the stone's colour and at 55% for its glow.
        /// </summary>
        public static readonly Color Stone = new Color(0.157f, 0.863f, 0.91f);
        private static readonly Color Gold = new Color(0.86f, 0.68f, 0.3f);
        /// <summary>
        /// The 28° turn about Y is applied first, then the 18° tilt about X.
        /// </summary>
        private static readonly Quaternion IconRotation = Quaternion.Euler(18f, 0f, 0f) * Quaternion.Euler(0f, 28f, 0f);

        /// <summary>
        /// Set by Add and positioned by Place; while it is null, Place does nothing.
        /// </summary>
        private static Transform s_fingerVisual;
        /// <summary>
        /// True once Place has succeeded, so later calls leave the ring where it is.
        /// </summary>
        private static bool s_placed;

        public static GameObject Prefab { get; private set; }

        private static string Tooltip
        {
            get
            {
                KeyboardShortcut key = Settings.Key.Value;
                // Read when Add creates the item, so the description names the key that was bound
                // at that moment.
                string keyText = key.MainKey == KeyCode.None ? "Its key (set in the config file)" : key.ToString();
                return "A ring set with a turquoise stone. Its wearer can slip into the unseen realm: " + keyText +
                    " hides them from every creature, which can neither see nor hear them, until it is pressed again." +
                    " An attack gives them away for a moment.";
            }
        }

        public static bool IsWorn(Player player)
        {
            // Matched by drop prefab name rather than by item object, so any equipped item made
            // from this prefab counts; the search stops at the first match.
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_equipped && item.m_dropPrefab != null && item.m_dropPrefab.name == ItemId)
                    return true;
            }
            return false;
        }

        public static void Add()
        {
            // Nothing is registered without this shader, and Prefab then stays null.
            Shader standard = FindStandardShader();
            if (standard == null)
            {
                InvisibilityPlugin.Log.LogError($"The game's Standard shader could not be taken from {WornBase}, so the ring was not added.");
                return;
            }

            Shader particles = null;
            // The aura is skipped when turned off or when Statuses.Headless is set; if the
            // particle shader is missing, the ring is still added, only without an aura.
            if (Settings.ShowAura.Value && !Statuses.Headless)
            {
                particles = FindParticleShader(out string source);
                if (particles == null)
                    InvisibilityPlugin.Log.LogError("The game's particle shader 'Particles/Standard Unlit2' was not found, so the ring gives off no aura.");
                else
                    InvisibilityPlugin.Log.LogInfo("Aura drawn with '" + particles.name + "' from " + source + ".");
            }

            CustomItem item = new CustomItem(ItemId, WornBase, new ItemConfig { Name = Name, Description = Tooltip });
            GameObject prefab = item.ItemPrefab;
            if (!prefab)
                throw new InvalidOperationException($"Could not clone {WornBase}.");

            // The crown's mesh is cleared out of 'attach' before the ground ring is built into it.
            Transform attach = EmptyAttach(prefab);
            Auras.RingModel.Materials materials = Materials(standard);
            AddGroundRing(attach, materials, prefab.layer);

            // Overwritten so that nothing carries over from the crown: no armour, no durability,
            // no value, one quality level, no stacking, and no set or equip effect.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            shared.m_armor = 0f;
            shared.m_armorPerLevel = 0f;
            shared.m_maxQuality = 1;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.1f;
            shared.m_useDurability = false;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            shared.m_equipStatusEffect = null;

            // The ring on the finger, one shape per body fit.
            GameObject finger = new GameObject("attach_" + FingerJoint) { layer = prefab.layer };
            finger.transform.SetParent(prefab.transform, false);
            GameObject visual = new GameObject("visual") { layer = prefab.layer };
            visual.transform.SetParent(finger.transform, false);
            foreach (Auras.RingFit fit in Auras.RingFits.All)
            {
                GameObject shape = new GameObject(fit.Name) { layer = prefab.layer };
                shape.transform.SetParent(visual.transform, false);
                Auras.RingModel.BuildWorn(shape.transform, fit, materials, prefab.layer);
                shape.SetActive(fit.Name == "model");
            }
            visual.AddComponent<Auras.BodyFit>();
            finger.SetActive(false);
            // Kept so Place can set it against the joint later.
            s_fingerVisual = visual.transform;

            GameObject aura = MakeAura(particles);
            if (aura != null)
            {
                GameObject auraAttach = new GameObject("attach_" + AuraJoint);
                auraAttach.transform.SetParent(prefab.transform, false);
                auraAttach.SetActive(false);
                aura.transform.SetParent(auraAttach.transform, false);
            }

            // The icon is taken from the ground ring, so it has to be built first.
            SetIcon(shared, attach);

            // Throwing here is caught by the plugin's Step and logged, and Prefab stays null.
            if (!ItemManager.Instance.AddItem(item))
                throw new InvalidOperationException($"Jotunn refused to add {ItemId}.");

            Prefab = prefab;
            InvisibilityPlugin.Log.LogInfo($"Added {ItemId} ({Name}): a Utility item worn on {FingerJoint}, " +
                $"fitted to {Auras.RingFits.All.Length} body shape(s), aura {(aura != null ? Aura : "none")}.");

            // Tried right away; if the pose is not known yet, it is tried again when items are
            // registered.
            Place();
        }

        /// <summary>Empties the cloned item's 'attach' child and resets it.</summary>
        private static Transform EmptyAttach(GameObject prefab)
        {
            Transform attach = prefab.transform.Find("attach");
            if (!attach)
                throw new InvalidOperationException($"{WornBase} has no 'attach' child.");

            // Runs from the last child to the first, because destroying immediately shifts the
            // indices of the children after it; with three children it removes 2, then 1, then 0.
            for (int i = attach.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(attach.GetChild(i).gameObject);

            // Reset so the crown's offset, turn and size don't carry over to the new ring.
            attach.localPosition = Vector3.zero;
            attach.localRotation = Quaternion.identity;
            attach.localScale = Vector3.one;
            return attach;
        }

        /// <summary>The ring as it lies on the ground, scaled up to be seen and picked up.</summary>
        private static void AddGroundRing(Transform attach, Auras.RingModel.Materials materials, int layer)
        {
            GameObject visual = new GameObject("visual") { layer = layer };
            visual.transform.SetParent(attach, false);

            Bounds bounds = Auras.RingModel.Build(visual.transform, materials, layer);
            float largest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // Only ever scaled up: a model whose largest side is 0.06 gets scale 0.18 / 0.06 = 3,
            // while one of 0.18 or more stays at 1.
            float scale = largest < GroundSize ? GroundSize / largest : 1f;

            visual.transform.localScale = Vector3.one * scale;
            // Shifts the scaled model so that the centre of its bounds sits on the attach point.
            visual.transform.localPosition = -bounds.center * scale;

            BoxCollider collider = visual.AddComponent<BoxCollider>();
            collider.center = bounds.center;
            // The collider lives in the visual's unscaled space, so each side is at least 0.03 /
            // scale there, which comes to 0.03 once scaled; at scale 3 that is a 0.01 minimum.
            collider.size = Vector3.Max(bounds.size, Vector3.one * (0.03f / scale));
        }

        private static Auras.RingModel.Materials Materials(Shader standard)
        {
            Material metal = new Material(standard) { name = "RoI_gold", color = Gold };
            metal.SetFloat("_Metallic", 1f);
            metal.SetFloat("_Glossiness", 0.75f);

            Material gem = new Material(standard)
            {
                name = "RoI_stone",
                color = new Color(Stone.r * 0.6f, Stone.g * 0.6f, Stone.b * 0.6f, 1f)
            };
            gem.SetFloat("_Metallic", 0f);
            gem.SetFloat("_Glossiness", 0.9f);
            // The keyword has to be on for the Standard shader to draw the emission colour.
            gem.EnableKeyword("_EMISSION");
            gem.SetColor("_EmissionColor", new Color(Stone.r * 0.55f, Stone.g * 0.55f, Stone.b * 0.55f, 1f));

            return new Auras.RingModel.Materials { Metal = metal, Stone = gem };
        }

        private static GameObject MakeAura(Shader particles)
        {
            if (particles == null) return null;

            // Looked up by the key "Turquoise"; when no definition has that key, there is no aura
            // and a warning is logged.
            Auras.AuraDef def = Auras.AuraDefs.All.FirstOrDefault(candidate => candidate.Key == Aura);
            if (def == null)
            {
                InvisibilityPlugin.Log.LogWarning($"Aura Rings has no aura named '{Aura}'; the ring gives off none.");
                return null;
            }

            // Brightness and density come from the settings, and the aura casts no light.
            Auras.AuraLook look = new Auras.AuraLook
            {
                Brightness = Settings.AuraBrightness.Value,
                Density = Settings.AuraDensity.Value,
                Light = 0f
            };
            GameObject aura = Auras.AuraBuilder.Build(def, particles, look);
            aura.AddComponent<Auras.AuraAnchor>();
            return aura;
        }

        /// <summary>The game's particle shader, taken from one of its effects or, failing that, by name.</summary>
        private static Shader FindParticleShader(out string source)
        {
            string[] effects =
            {
                "vfx_Potion_health_medium", "vfx_Potion_stamina_medium", "vfx_StaffShield",
                "vfx_GoblinShield", "vfx_Firework_Sparkler"
            };

            // The first material in these effects that uses the shader wins, inactive children
            // included; source records where it was found, for the log.
            foreach (string effect in effects)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(effect);
                if (!prefab) continue;

                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material && material.shader && material.shader.name == "Particles/Standard Unlit2")
                        {
                            source = "material '" + material.name + "' of the game's " + effect;
                            return material.shader;
                        }
                    }
                }
            }

            // Otherwise any loaded shader with that name is used, as long as it is supported on
            // this machine.
            Shader found = Resources.FindObjectsOfTypeAll<Shader>()
                .FirstOrDefault(shader => shader.name == "Particles/Standard Unlit2" && shader.isSupported);
            source = found ? "the shaders in memory, by name" : "nowhere";
            return found ? found : null;
        }

        /// <summary>The shader of the crown's own mesh, which is the game's Standard shader.</summary>
        private static Shader FindStandardShader()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(WornBase);
            if (!prefab) return null;

            // The mesh under the crown's 'attach' is preferred; if that child is missing, any mesh
            // in the prefab is used.
            Transform attach = prefab.transform.Find("attach");
            MeshRenderer renderer = attach
                ? attach.GetComponentInChildren<MeshRenderer>(true)
                : prefab.GetComponentInChildren<MeshRenderer>(true);
            if (!renderer || !renderer.sharedMaterial) return null;

            return renderer.sharedMaterial.shader;
        }

        private static void SetIcon(ItemDrop.ItemData.SharedData shared, Transform attach)
        {
            // Nothing is rendered when running headless, and the crown's icons carried over by the
            // clone stay in place.
            if (Statuses.Headless) return;

            // Rendered from a copy, so removing its lights leaves the prefab untouched; the copy
            // is destroyed in finally even if rendering throws.
            GameObject copy = UnityEngine.Object.Instantiate(attach.gameObject);
            try
            {
                foreach (Light light in copy.GetComponentsInChildren<Light>(true))
                    UnityEngine.Object.DestroyImmediate(light.gameObject);

                copy.name = ItemId;
                Sprite icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(copy)
                {
                    Rotation = IconRotation,
                    DistanceMultiplier = 0.9f
                });

                // On a failed render the cloned crown's icons stay.
                if (icon)
                    shared.m_icons = new[] { icon };
                else
                    InvisibilityPlugin.Log.LogWarning("The ring's icon could not be rendered.");
            }
            catch (Exception ex)
            {
                InvisibilityPlugin.Log.LogWarning("The ring's icon could not be rendered: " + ex.Message);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(copy);
            }
        }

        /// <summary>Sets the worn ring against the finger joint's rest pose, once it is known.</summary>
        public static void Place()
        {
            if (s_placed || s_fingerVisual == null) return;

            if (!Auras.Skeleton.TryGetRestPose(FingerJoint, out Vector3 position, out Quaternion rotation, out string why))
            {
                // If a world is already loaded and the pose still can't be found, the failure is
                // final and logged as an error; otherwise another try comes once a world loads.
                if (ZNetScene.instance)
                {
                    InvisibilityPlugin.Log.LogError($"The ring could not be set against {FingerJoint}: " + why +
                        ". It will not show in the right place on the finger.");
                    return;
                }

                InvisibilityPlugin.Log.LogInfo($"The ring is not set against {FingerJoint} yet (" + why +
                    "); trying again when a world loads.");
                return;
            }

            // Undoes a joint placed at position p with rotation R: a point x maps to R⁻¹(x − p),
            // so the joint's rest position p itself lands on the origin.
            Quaternion inverse = Quaternion.Inverse(rotation);
            s_fingerVisual.localRotation = inverse;
            s_fingerVisual.localPosition = inverse * -position;
            s_fingerVisual.localScale = Vector3.one;
            s_placed = true;

            InvisibilityPlugin.Log.LogInfo($"The ring is set against {FingerJoint}.");
        }
    }
}
