/*
 * Loads a binary glTF model embedded in the assembly and builds a cabaret venue from it under a
 * given root object. The constructor checks the header, parses the JSON chunk and keeps the binary
 * chunk. It then converts materials, then meshes, then scene nodes, in that order, because each
 * stage indexes into the arrays the previous one filled. Nodes become renderers, colliders and
 * lights, and scene extras supply named gameplay positions that other code reads from the public
 * fields. Every texture, material and mesh created here is recorded so that Dispose can destroy
 * them along with the root.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace StarlightCabaret
{
  sealed class VenueModel : IDisposable
  {
    public readonly GameObject Root;
    /// <summary>
    /// Reads the first three numbers of a JSON array as a vector, with no axis conversion.
    /// </summary>
    static Vector3 V(JToken a) => new Vector3((float)a[0], (float)a[1], (float)a[2]);
    /// <summary>
    /// glTF and Unity differ in handedness, so positions are mirrored by negating z.
    /// </summary>
    static Vector3 FromGltf(Vector3 v) => new Vector3(v.x, v.y, -v.z);
    /// <summary>
    /// Takes only the first three components, so alpha is always 1.
    /// </summary>
    static Color Rgb(JToken a) => new Color((float)a[0], (float)a[1], (float)a[2]);
    readonly JObject doc;
    readonly byte[] bin;
    readonly Material[] materials;
    readonly Mesh[] meshes;
    /// <summary>
    /// One material array per mesh, with one material per submesh in primitive order, for use as a
    /// renderer's sharedMaterials.
    /// </summary>
    readonly Material[][] palettes;
    /// <summary>
    /// Unity objects created here, destroyed in Dispose; each is added as soon as it is created, so
    /// a later failure still releases it.
    /// </summary>
    readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    public readonly List<Transform> Tables = new List<Transform>();
    /// <summary>
    /// Filled by index from 1-based "Seat N" node names; BuildRoom throws if any slot stays empty.
    /// </summary>
    public readonly Transform[] Seats = new Transform[30];
    /// <summary>
    /// Maps seat and chair-back box colliders to a 0-based index into Seats.
    /// </summary>
    public readonly Dictionary<Collider, int> SeatHits = new Dictionary<Collider, int>();
    public readonly List<Transform> Gifts = new List<Transform>();
    public Light StageLight;
    public readonly List<Light> TableLights = new List<Light>();
    public Vector3 Exit;
    public Vector3 Mic;
    public Vector3 Telescope;
    public Vector3[] PostClues;
    public Vector3[] SealButtons;
    public Vector3[] Arrivals;
    public Vector3[] RailStations;
    public Vector3[] FestivalStations;
    public Rect WalkBounds;
    public Vector3[] ExpressPath;
    public int ExpressSouthIndex;
    public Light BeaconLight;
    public CourtyardSnow Snow;
    public VenuePracticalLights Practicals;
    readonly VenueSky sky;
    public Vector3 Firepit;
    public readonly List<MeshRenderer> AudienceStars = new List<MeshRenderer>();
    public MeshRenderer ToastingFork;
    public readonly MeshRenderer[] FestivalStars = new MeshRenderer[3];
    /// <summary>
    /// The header check follows the binary glTF layout: magic, version 2, total length equal to the
    /// stream length, then a JSON chunk and a binary chunk, each preceded by its length and type.
    /// Only the build steps are inside the try, and on any failure there Dispose destroys the root
    /// and everything created so far before the exception is rethrown.
    /// </summary>
    public VenueModel(GameObject root) { Root = root; sky = new VenueSky(root.transform.position); using (var s = typeof(VenueModel).Assembly.GetManifestResourceStream("StarlightCabaret.glb")) using (var r = new BinaryReader(s)) { if (r.ReadUInt32() != 0x46546C67 || r.ReadUInt32() != 2 || r.ReadUInt32() != s.Length) throw new InvalidDataException("Invalid cabaret model header"); int n = r.ReadInt32(); if (r.ReadUInt32() != 0x4E4F534A) throw new InvalidDataException("Missing glTF JSON"); doc = JObject.Parse(Encoding.UTF8.GetString(r.ReadBytes(n))); n = r.ReadInt32(); if (r.ReadUInt32() != 0x004E4942) throw new InvalidDataException("Missing glTF buffer"); bin = r.ReadBytes(n); try { materials = CreateMaterials(); meshes = new Mesh[doc["meshes"].Count()]; palettes = new Material[meshes.Length][]; for (int i = 0; i < meshes.Length; i++) ReadMesh(i); BuildRoom(); sky.Bind(Root.transform); Practicals = new VenuePracticalLights(Root, materials); } catch { Dispose(); throw; } } }
    Material[] CreateMaterials()
    {
      // If none of these shaders exists or runs on the current platform, the shader of any loaded
      // opaque material with a colour property is used, and with no such material loading fails.
      var shader = Shader.Find("Standard") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Legacy Shaders/Diffuse");
      if (!shader || !shader.isSupported)
      {
        var template = Resources.FindObjectsOfTypeAll<Material>()
          .FirstOrDefault(m => m && m.shader && m.shader.isSupported &&
            (m.HasProperty("_BaseColor") || m.HasProperty("_Color")) && m.renderQueue < 2501);
        if (!template) throw new InvalidOperationException("No supported opaque game shader available");
        shader = template.shader;
      }
      // Each image's bytes are copied out of its buffer view and decoded; LoadImage replaces the
      // 2x2 placeholder size, and an undecodable image throws.
      var textures = doc["images"].Select(image => { var view = doc["bufferViews"][(int)image["bufferView"]]; var data = new byte[(int)view["byteLength"]]; Buffer.BlockCopy(bin, (int)view["byteOffset"], data, 0, data.Length); var t = new Texture2D(2, 2, TextureFormat.RGB24, true) { name = (string)image["name"], wrapMode = TextureWrapMode.Repeat }; owned.Add(t); if (!t.LoadImage(data, false)) throw new InvalidDataException("Unreadable surface texture"); return t; }).ToArray();
      // Sky, moon and radiance materials try unlit shaders, in an order that depends on whether a
      // render pipeline asset is active; "Sky " materials try transparent ones first. If none is
      // supported the default shader stays in use. The moon surface is forced opaque at queue 2000
      // with depth writes.
      return doc["materials"].Select(m => { var name = (string)m["name"]; var materialShader = shader; var astronomy = name == "Midwinter sky" || name == "Lunar surface" ||
        name.StartsWith("Sky ") || name.EndsWith(" radiance"); if (astronomy) { var names = GraphicsSettings.currentRenderPipeline ? new[] { "Universal Render Pipeline/Unlit", "Unlit/Texture" } : new[] { "Unlit/Texture", "Universal Render Pipeline/Unlit" }; if (name.StartsWith("Sky ")) names = new[] { "Unlit/Transparent", "Sprites/Default", "Universal Render Pipeline/Unlit" }; foreach (var candidateName in names) { var candidate = Shader.Find(candidateName); if (candidate && candidate.isSupported) { materialShader = candidate; break; } } } var material = new Material(materialShader) { name = name, enableInstancing = true }; owned.Add(material); if (name == "Lunar surface") { material.SetOverrideTag("RenderType", "Opaque"); material.renderQueue = 2000; if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 1); }
        // baseColorFactor is linear, so the colour written to the material is converted to gamma
        // space; the linear value is kept for emission.
        var pbr = m["pbrMetallicRoughness"]; Color color = Rgb(pbr["baseColorFactor"]), displayColor = color.gamma;
        // The emission map is set only for sky materials still on the default lit shader, so they
        // can glow without an unlit shader.
        if (pbr["baseColorTexture"] != null) { var texture = textures[(int)pbr["baseColorTexture"]["index"]]; if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture); if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture); if (astronomy && materialShader == shader && material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", texture); }
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", displayColor); if (material.HasProperty("_Color")) material.SetColor("_Color", displayColor);
        // Blended materials take alpha from the fourth factor component. Aurora at 2800 and cirrus
        // at 2801 draw in that order before other transparents at 3000, and renderers at 2800 or
        // above later skip shadow casting.
        if ((string)m["alphaMode"] == "BLEND") { displayColor.a = (float)pbr["baseColorFactor"][3]; if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",displayColor); if (material.HasProperty("_Color")) material.SetColor("_Color",displayColor); if (material.HasProperty("_Mode")) material.SetFloat("_Mode",3); if (material.HasProperty("_Surface")) material.SetFloat("_Surface",1); material.SetOverrideTag("RenderType","Transparent"); material.SetInt("_SrcBlend",(int)BlendMode.SrcAlpha); material.SetInt("_DstBlend",(int)BlendMode.OneMinusSrcAlpha); material.SetInt("_ZWrite",0); material.EnableKeyword("_ALPHABLEND_ON"); material.renderQueue = name == "Sky aurora" ? 2800 : name == "Sky cirrus" ? 2801 : 3000; }
        // Smoothness is the inverse of roughness, so a roughness of 0.3 gives 0.7.
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", (float)pbr["metallicFactor"]); float smoothness = 1 - (float)pbr["roughnessFactor"]; if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness); if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", smoothness);
        // Missing emissive strength counts as 0, which gives black emission; sky materials always
        // emit white so their texture shows at full brightness.
        if (material.HasProperty("_EmissionColor")) { var strength = (float?)m["extensions"]?["KHR_materials_emissive_strength"]?["emissiveStrength"] ?? 0; material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", astronomy ? Color.white : color * strength); }
        return material; }).ToArray();
    }
    (int offset, int count, int stride) Access(int index, int requestedStride) { var accessor = doc["accessors"][index]; var view = doc["bufferViews"][(int)accessor["bufferView"]]; return ((int?)view["byteOffset"] ?? 0, (int)accessor["count"], (int?)view["byteStride"] ?? requestedStride); }
    /// <summary>
    /// Reads three floats per element and negates z, matching FromGltf.
    /// </summary>
    Vector3[] Vectors(int accessor) { (int offset, int count, int stride)=Access(accessor, 12); var values=new Vector3[count]; for(int i=0;i<count;i++,offset+=stride) values[i]=new Vector3(BitConverter.ToSingle(bin, offset), BitConverter.ToSingle(bin, offset+4), -BitConverter.ToSingle(bin, offset+8)); return values; }
    void ReadMesh(int i) {
      var mesh = doc["meshes"][i]; var primitives = mesh["primitives"]; var m = new Mesh { name = (string)mesh["name"] }; owned.Add(m);
      // Positions, normals and UVs come from the first primitive only, so all primitives of a mesh
      // must share one vertex set. Above 65535 vertices the mesh switches to 32-bit indices.
      var vertices = Vectors((int)primitives[0]["attributes"]["POSITION"]); if (vertices.Length > 0xffff) m.indexFormat = IndexFormat.UInt32; m.vertices = vertices; m.normals = Vectors((int)primitives[0]["attributes"]["NORMAL"]);
      (int uvOffset, int uvCount, int uvStride) = Access((int)primitives[0]["attributes"]["TEXCOORD_0"], 8);
      // V is flipped because glTF texture coordinates start at the top while Unity's start at the
      // bottom.
      var uv=new Vector2[uvCount]; for(int j=0;j<uvCount;j++,uvOffset+=uvStride) uv[j]=new Vector2(BitConverter.ToSingle(bin, uvOffset), 1-BitConverter.ToSingle(bin, uvOffset+4)); m.uv=uv;
      m.subMeshCount=primitives.Count(); var materialList=new List<Material>();
      for(int p=0;p<m.subMeshCount;p++) {
        // Component type 5125 is glTF's unsigned 32-bit index; anything else is read as unsigned
        // 16-bit.
        var primitive=primitives[p]; int accessor=(int)primitive["indices"]; bool int32=(int)doc["accessors"][accessor]["componentType"]==5125; (int offset, int count, int stride)=Access(accessor, int32?4:2); var indices=new int[count];
        for(int j=0;j<count;j++,offset+=stride) indices[j]=int32?BitConverter.ToInt32(bin, offset):BitConverter.ToUInt16(bin, offset);
        // Mirroring z reverses triangle winding, so the last two indices of each triangle are
        // swapped to keep faces pointing outwards.
        for(int j=0;j<indices.Length;j+=3) (indices[j+1],indices[j+2])=(indices[j+2],indices[j+1]);
        // WindowGlass submeshes are emptied but still take their slot and material, so submesh
        // indices stay aligned with the palette.
        if ((string)doc["materials"][(int)primitive["material"]]["name"] == "WindowGlass") indices = Array.Empty<int>();
        // Bounds are skipped for each submesh and computed once after the loop.
        m.SetTriangles(indices,p,false); materialList.Add(materials[(int)primitive["material"]]);
      }
      m.RecalculateBounds(); meshes[i]=m; palettes[i]=materialList.ToArray();
    }
    GameObject Child(string name) { var child=new GameObject(name); child.transform.SetParent(Root.transform,false); return child; }
    void BuildRoom() {
      // Accessible bounds are read as minimum x, minimum y, maximum x, maximum y.
      var extras=doc["scenes"][0]["extras"]; Exit=V(extras["exit"]); Mic=V(extras["microphone"]); Firepit=V(extras["firepit"]); Telescope=V(extras["telescope"]); RailStations=extras["railStations"].Select(V).ToArray(); PostClues=extras["postClues"].Select(V).ToArray(); SealButtons=extras["sealButtons"].Select(V).ToArray(); Arrivals=extras["arrivalSlots"].Select(V).ToArray(); FestivalStations=extras["festivalStations"].Select(V).ToArray(); ExpressPath=extras["expressPath"].Select(V).ToArray(); ExpressSouthIndex=(int)extras["expressSouthIndex"]; var bounds=extras["accessibleBounds"]; WalkBounds=Rect.MinMaxRect((float)bounds[0],(float)bounds[1],(float)bounds[2],(float)bounds[3]);
      // A single flat ambient colour is packed into a spherical-harmonics probe and handed to
      // renderers through a property block, replacing scene light probes.
      var ambientProbe=default(SphericalHarmonicsL2); ambientProbe.AddAmbientLight(new Color(0.074f, 0.077f, 0.1f)); var probeBlock=new MaterialPropertyBlock(); probeBlock.CopySHCoefficientArraysFrom(new []{ambientProbe}); var punctualLights=doc["extensions"]["KHR_lights_punctual"]["lights"];
      foreach(var node in doc["nodes"]) {
        // Every node becomes a direct child of Root; nodes without a mesh are treated as punctual
        // lights.
        var name = (string)node["name"]; var holder=Child(name); var p=FromGltf(V(node["translation"])); holder.transform.localPosition=p;
        // Negating x and y of the quaternion mirrors the rotation to match the negated z axis.
        if(node["mesh"] != null) { int mi=(int)node["mesh"]; var q=node["rotation"]; holder.transform.localRotation=new Quaternion(-(float)q[0],-(float)q[1],(float)q[2],(float)q[3]); holder.AddComponent<MeshFilter>().sharedMesh=meshes[mi];
          // Walk ramps get a collider and no renderer, so they are walkable but invisible.
          if (name.StartsWith("Walk ramp ", StringComparison.Ordinal)) holder.AddComponent<MeshCollider>().sharedMesh = meshes[mi];
          else { var mr=holder.AddComponent<MeshRenderer>(); mr.sharedMaterials=palettes[mi]; mr.lightProbeUsage=LightProbeUsage.CustomProvided; mr.reflectionProbeUsage=ReflectionProbeUsage.Off; mr.SetPropertyBlock(probeBlock); if(name == "Lunar mare" || name == "Moon and aurora sky" || palettes[mi].Any(m=>m.renderQueue>=2800)) mr.shadowCastingMode=ShadowCastingMode.Off;
        if (name == (string)extras["stageMesh"] || name == "Frostline road deck") holder.AddComponent<MeshCollider>().sharedMesh = meshes[mi];
        if(name.StartsWith("Audience star ",StringComparison.Ordinal)) AudienceStars.Add(mr); if(name == "Toasting fork") ToastingFork=mr;
        // Festival light suffixes are 0-based indices into a three-slot array; an out-of-range or
        // non-numeric suffix throws.
        if(name.StartsWith("Festival light ",StringComparison.Ordinal)) FestivalStars[int.Parse(name.Substring("Festival light ".Length))]=mr;
        // Seat suffixes are 1-based, so "Seat 1" fills slot 0; numbers outside 1 to 30 throw.
        if(name.StartsWith("Seat ",StringComparison.Ordinal)) Seats[int.Parse(name.Substring(5))-1]=holder.transform;
        if(name.StartsWith("Table ",StringComparison.Ordinal)) Tables.Add(holder.transform); if(name.StartsWith("Parcel ",StringComparison.Ordinal)) Gifts.Add(holder.transform); }
        } else { var glight=punctualLights[(int)node["extensions"]["KHR_lights_punctual"]["light"]]; var light=holder.AddComponent<Light>(); light.type=LightType.Point; light.color=Rgb(glight["color"]); light.range=(float)glight["range"]; light.intensity=Mathf.Sqrt((float)glight["intensity"])*0.3f; light.shadows=LightShadows.None;
          // glTF cone angles are half-angles in radians, while Unity spot angles are full angles
          // in degrees, so an outer cone of 0.35 radians becomes about 40.1 degrees.
          if(name.StartsWith("Moon shaft ",StringComparison.Ordinal)) { var q=node["rotation"]; holder.transform.localRotation=new Quaternion(-(float)q[0],-(float)q[1],(float)q[2],(float)q[3]); light.type=LightType.Spot; light.spotAngle=2*Mathf.Rad2Deg*(float)glight["spot"]["outerConeAngle"]; light.innerSpotAngle=2*Mathf.Rad2Deg*(float)glight["spot"]["innerConeAngle"]; light.shadows=LightShadows.Soft; light.shadowStrength=0.82f; }
          if(name.StartsWith("Table glow ",StringComparison.Ordinal)) TableLights.Add(light); if(name=="Festival beacon glow") BeaconLight=light;
          // The stage light ignores its stored values and becomes a fixed spot; a 90 degree x
          // rotation turns its forward axis to point straight down.
          if(name.StartsWith("Show |")) { StageLight=light; light.type=LightType.Spot; light.spotAngle=72; light.innerSpotAngle=39; light.range=6; light.intensity=5.3f; holder.transform.localRotation=Quaternion.Euler(90,0,0); light.shadows=LightShadows.Soft; light.shadowStrength=0.65f; }
        }
      }
      // The snow mesh starts empty and is handed to CourtyardSnow to fill; First throws if no
      // "Fresh snow" material exists.
      var snowHolder=Child("Courtyard snowfall"); var snowMesh=new Mesh{name="Snow flurries"}; owned.Add(snowMesh); Snow=new CourtyardSnow(snowMesh); snowHolder.AddComponent<MeshFilter>().sharedMesh=snowMesh; var snowRenderer=snowHolder.AddComponent<MeshRenderer>(); snowRenderer.sharedMaterial=materials.First(material=>material.name=="Fresh snow"); snowRenderer.lightProbeUsage=LightProbeUsage.CustomProvided; snowRenderer.reflectionProbeUsage=ReflectionProbeUsage.Off; snowRenderer.SetPropertyBlock(probeBlock); snowRenderer.shadowCastingMode=ShadowCastingMode.Off; snowRenderer.receiveShadows=false;
      if(Seats.Any(t=>!t)) throw new InvalidDataException("Missing cabaret chair");
      foreach(var c in extras["colliders"]) {
        // Collider centres and sizes are used as stored, without the z negation applied to node
        // translations, and only yaw is applied.
        var holder=Child((string)c["name"] + " collision"); holder.transform.localPosition=V(c["center"]); holder.transform.localRotation=Quaternion.Euler(0,(float)c["yaw"],0);
        var collider=holder.AddComponent<BoxCollider>(); collider.size=V(c["size"]); string colliderName=(string)c["name"];
        if(colliderName.StartsWith("Seat ",StringComparison.Ordinal)) SeatHits.Add(collider,int.Parse(colliderName.Substring(5))-1);
        else if(colliderName=="Chair back") SeatHits.Add(collider,Array.IndexOf(Seats,Seats.OrderBy(t=>(t.localPosition-holder.transform.localPosition).sqrMagnitude).First()));
      }
      // Final consistency check: the counts must match the scene extras and each other, exactly
      // four parcels and three festival stations are required, and every single named object must
      // exist. A failure here is caught by the constructor, which then disposes.
      if(Tables.Count!=(int)extras["tables"] || Arrivals.Length!=(int)extras["seats"] || AudienceStars.Count!=Tables.Count || TableLights.Count!=Tables.Count || Gifts.Count!=4 || !StageLight || !BeaconLight || !ToastingFork || FestivalStations.Length!=3 || FestivalStars.Any(r=>!r)) throw new InvalidDataException("Incomplete cabaret");
    }
    /// <summary>
    /// Only renderers, lights and the sky are toggled; colliders stay active while hidden.
    /// </summary>
    public void SetVisible(bool visible) { sky.Enable(visible); foreach(var renderer in Root.GetComponentsInChildren<Renderer>()) renderer.enabled=visible; foreach(var light in Root.GetComponentsInChildren<Light>()) light.enabled=visible; }
    /// <summary>
    /// Destroy is deferred to the end of the frame. Clearing the list and checking Root keep a
    /// second call from destroying anything again.
    /// </summary>
    public void Dispose() { sky.Enable(false); if(Root) UnityEngine.Object.Destroy(Root); foreach(var o in owned) if(o) UnityEngine.Object.Destroy(o); owned.Clear(); }
  }
}
