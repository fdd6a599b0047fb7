using System;
using UnityEngine;

namespace Auras
{
    /// <summary>One aura: its key, its colour, and the layers of particles it is made of.</summary>
    internal sealed class AuraDef
    {
        public string Key;
        public Color Color;
        public AuraLayer[] Layers;
    }

    /// <summary>One particle system of an aura: which texture it draws, and how many, how large and how long.</summary>
    internal sealed class AuraLayer
    {
        public string Name;
        public Func<Texture2D> Texture;   // asked for only when built, so a server never draws one
        public float Rate, Size, Lifetime, Speed, Alpha;
    }

    internal static class AuraDefs
    {
        public static readonly AuraDef[] All =
        {
            new AuraDef
            {
                Key = "Turquoise",
                Color = new Color(0.157f, 0.863f, 0.91f),
                Layers = new[]
                {
                    new AuraLayer { Name = "glow", Texture = () => AuraTextures.Glow, Rate = 6f, Size = 0.9f, Lifetime = 1.6f, Speed = 0.05f, Alpha = 0.35f },
                    new AuraLayer { Name = "sparks", Texture = () => AuraTextures.Star, Rate = 10f, Size = 0.12f, Lifetime = 1.1f, Speed = 0.3f, Alpha = 0.9f }
                }
            }
        };
    }

    /// <summary>How an aura is shown: its brightness and density against its definition, and its light.</summary>
    internal sealed class AuraLook
    {
        public float Brightness = 1f, Density = 1f, Light;
    }

    internal static class AuraBuilder
    {
        /// <summary>
        /// A GameObject with one particle system per layer, drawn with the given shader. Brightness scales the
        /// colour, Density the particles given off; a light is added only where Light is above 0.
        /// </summary>
        public static GameObject Build(AuraDef def, Shader particles, AuraLook look)
        {
            GameObject aura = new GameObject("aura_" + def.Key);
            Color color = def.Color * look.Brightness;

            foreach (AuraLayer layer in def.Layers)
            {
                GameObject part = new GameObject(def.Key + "_" + layer.Name);
                part.transform.SetParent(aura.transform, false);

                ParticleSystem system = part.AddComponent<ParticleSystem>();
                var main = system.main;
                main.startColor = new Color(color.r, color.g, color.b, layer.Alpha);
                main.startLifetime = layer.Lifetime;
                main.startSize = layer.Size;
                main.startSpeed = layer.Speed;
                // World space, so the particles trail behind a wearer who moves instead of moving with him.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = Mathf.CeilToInt(layer.Rate * look.Density * layer.Lifetime) + 1;
                var emission = system.emission;
                emission.rateOverTime = layer.Rate * look.Density;

                ParticleSystemRenderer renderer = part.GetComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = new Material(particles) { name = "aura_" + layer.Name, mainTexture = layer.Texture(), color = Color.white };
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            if (look.Light > 0f)
            {
                Light light = aura.AddComponent<Light>();
                light.color = def.Color;
                light.intensity = look.Light * look.Brightness;
                light.range = 2f;
            }
            return aura;
        }
    }
}
