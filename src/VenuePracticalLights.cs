using System;
using System.Linq;
using UnityEngine;

namespace StarlightCabaret
{
  sealed class VenuePracticalLights
  {
    readonly Light[] lights;
    readonly float[] intensities;
    readonly Material[] glass;
    readonly Color[] emissions;
    /// <summary>
    /// Two sines of unrelated frequencies around 0.975 keep the factor within 0.85..1.1. It depends
    /// only on time and index, so every client flickers alike; the index shifts the phase, so no two
    /// candles keep step.
    /// </summary>
    public static float Candle(float time, int i) => 0.975f + 0.08f * Mathf.Sin(time * 7.3f + i * 2.4f) + 0.045f * Mathf.Sin(time * 12.9f + i * 1.37f);
    /// <summary>
    /// Lights and materials named "Practical ..." are the lamps and fairy lights. Their values are
    /// recorded once, so Tick never compounds the flicker.
    /// </summary>
    public VenuePracticalLights(GameObject root, Material[] materials) { lights = root.GetComponentsInChildren<Light>(true).Where(l => l.gameObject.name.StartsWith("Practical ", StringComparison.Ordinal)).ToArray(); intensities = lights.Select(l => l.intensity).ToArray(); glass = materials.Where(m => m.name.StartsWith("Practical ", StringComparison.Ordinal)).ToArray(); emissions = glass.Select(m => m.GetColor("_EmissionColor")).ToArray(); }
    public void Tick(float time) { for (int i = 0; i < lights.Length; i++) lights[i].intensity = intensities[i] * Candle(time, i); for (int i = 0; i < glass.Length; i++) glass[i].SetColor("_EmissionColor", emissions[i] * Candle(time, i)); }
  }
}
