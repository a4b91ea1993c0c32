/*
 * Falling snow for the courtyard: 128 flakes share one mesh, each a four-vertex pyramid of four
 * triangles. The constructor seeds fixed start spots, speeds and sizes, then Tick rebuilds every
 * vertex from a time value.
 */
using UnityEngine;

namespace StarlightCabaret {
	// Falling snow in the courtyard, drawn as one dynamic mesh of tiny pyramids.
	internal sealed class CourtyardSnow {
		const int Count = 128;
		readonly Mesh mesh;
		readonly Vector3[] origins = new Vector3[Count], vertices = new Vector3[Count * 4];
		readonly float[] speeds = new float[Count], radii = new float[Count];
		/// <summary>
		/// A fixed box from x -13 to 13, y -0.5 to 6.5 and z -27.3 to -14.3 holds every flake,
		/// including its sideways drift.
		/// </summary>
		readonly Bounds bounds = new Bounds(new Vector3(0f, 3f, -20.8f), new Vector3(26f, 7f, 13f));
		public CourtyardSnow(Mesh target) {
			mesh = target;
			mesh.MarkDynamic();
			// A fixed seed gives the same flake layout on each run.
			System.Random random = new System.Random(2412);
			int[] triangles = new int[Count * 12];
			for (int i = 0; i < Count; i++) {
				origins[i] = new Vector3(
					(float)random.NextDouble() * 24f - 12f,
					(float)random.NextDouble() * 6f,
					-26.7f + (float)random.NextDouble() * 12f);
				speeds[i] = 0.32f + (float) random.NextDouble() * 0.46f;
				radii[i] = 0.014f + (float) random.NextDouble() * 0.02f;
				int v = i * 4, t = i * 12;
				// A tiny camera-independent pyramid.
				int[] order = {0, 1, 2, 0, 2, 3, 2, 1, 0, 3, 2, 0};
				for (int j = 0; j < order.Length; j++) triangles[t + j] = v + order[j];
			}
			Vector3[] normals = new Vector3[vertices.Length];
			for (int i = 0; i < normals.Length; i++) normals[i] = Vector3.up;
			// Vertices are filled before triangles are set, since Unity rejects indices past the
			// vertex count.
			Tick(0f);
			mesh.triangles = triangles;
			mesh.normals = normals;
			mesh.bounds = bounds;
		}
		public void Tick(float time) {
			for (int i = 0; i < Count; i++) {
				Vector3 origin = origins[i];
				// Flakes fall and wrap within 0 to 6.2; y 1 at speed 0.5 after 4 seconds gives -1,
				// which wraps to 5.2.
				origin.y = Mathf.Repeat(origin.y - time * speeds[i], 6.2f);
				origin.x += 0.31f * Mathf.Sin(i + time * 0.48f);
				origin.z += 0.15f * Mathf.Sin(i * 0.37f + time * 0.31f);
				Vector3 spin = new Vector3(Mathf.Cos(i + time * 0.7f), 0, Mathf.Sin(i + time * 0.7f)) * radii[i];
				Vector3 vertical = Vector3.up * radii[i] * 1.25f;
				int v = i * 4;
				vertices[v] = origin + vertical;
				vertices[v + 1] = origin + spin;
				vertices[v + 2] = origin - vertical;
				vertices[v + 3] = origin - spin;
			}
			mesh.vertices = vertices;
		}
	}
}
