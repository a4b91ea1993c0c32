using UnityEngine;

namespace StarlightCabaret
{
  sealed class VenueSky
  {
    readonly Vector3 centre;
    Light moonlight;
    bool shown;
    Light levelSun;
    Material levelSkybox;
    /// <summary>
    /// Creates nothing, so Dispose can call Enable even when the model failed to load.
    /// </summary>
    public VenueSky(Vector3 centre) { this.centre = centre; }
    /// <summary>
    /// The moonlight hangs under the root, so it is destroyed with the venue, and shines from the
    /// moon toward the venue's centre.
    /// </summary>
    public void Bind(Transform root) { var moon = root.Find("Lunar mare"); var holder = new GameObject("Moonlight"); holder.transform.SetParent(root, false); holder.transform.rotation = Quaternion.LookRotation(centre - moon.position); moonlight = holder.AddComponent<Light>(); moonlight.type = LightType.Directional; moonlight.color = new Color(0.66f, 0.74f, 0.92f); moonlight.intensity = 0.32f; }
    /// <summary>
    /// While shown, the moonlight is the sun and no skybox is drawn, so the model's "Moon and aurora
    /// sky" dome is the sky. The level's own sun and skybox are kept from the moment the venue takes
    /// over and put back on hiding. Repeated calls, and calls before Bind, change nothing.
    /// </summary>
    public void Enable(bool visible)
    {
      if (visible == shown || (visible && !moonlight)) return;
      if (visible) { levelSun = RenderSettings.sun; levelSkybox = RenderSettings.skybox; RenderSettings.sun = moonlight; RenderSettings.skybox = null; }
      else { RenderSettings.sun = levelSun; RenderSettings.skybox = levelSkybox; levelSun = null; levelSkybox = null; }
      shown = visible;
    }
  }
}
