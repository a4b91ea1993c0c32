using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace StarlightCabaret {
	// A row of frosted glass chimes, one at each rail station. Ringing them in rail order
	// opens the Winterglass gate for the rest of the visit.
	internal sealed class WinterglassLine {
		/// <summary>
		/// Chimes rung in order so far; the number of stations means the gate is open.
		/// </summary>
		const string Key = "StarlightCabaret.line.progress";
		static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
		readonly VenueModel hall;
		readonly Renderer gate;
		readonly Collider barrier;
		int solo;
		/// <summary>
		/// -1 until Tick has seen a value, so the progress found on arrival plays nothing.
		/// </summary>
		int lastProgress = -1;
		public WinterglassLine(VenueModel hall) {
			this.hall = hall;
			Transform root = hall.Root.transform, node = root.Find("Winterglass gate"),
				box = root.Find("Winterglass gate collision");
			gate = node ? node.GetComponent<Renderer>() : null;
			barrier = box ? box.GetComponent<Collider>() : null;
			if (!gate || !barrier) throw new InvalidOperationException("Missing winterglass gate");
		}
		// Only a missing key is added, so progress already made is kept.
		public static void Defaults(Hashtable defaults, Hashtable current) {
			if (!current.ContainsKey(Key))
				defaults[Key] = 0;
		}
		int Read() => Online
			? PhotonNetwork.CurrentRoom.CustomProperties[Key] as int? ?? 0 : solo;
		// Compare-and-set: of two players ringing at once, only the first write applies.
		void Write(int value, int old) {
			if (Online) {
				PhotonNetwork.CurrentRoom.SetCustomProperties(
					new Hashtable { { Key, value } },
					new Hashtable { { Key, old } });
			} else if (solo == old)
				solo = value;
		}
		public void RefreshGate() {
			bool closed = Read() < hall.RailStations.Length;
			barrier.enabled = closed;
			gate.enabled = closed;
		}
		// Every client plays the chime that raised the progress, whoever rang it.
		public void Tick(Action<int> play) {
			int progress = Read();
			if (lastProgress >= 0 && progress > lastProgress) play(progress - 1);
			lastProgress = progress;
		}
		public bool Use(Vector3 pos, bool pressed, KeyCode key, out string hint) {
			hint = "";
			int nearest = -1;
			float best = 1.5f;
			for (int i = 0; i < hall.RailStations.Length; i++) {
				// Stations are venue-local, like pos.
				float d = Vector3.Distance(pos, hall.RailStations[i]);
				if (d < best) { best = d; nearest = i; }
			}
			if (nearest < 0) return false;
			int progress = Read(), end = hall.RailStations.Length;
			if (progress >= end) { hint = "The winterglass gate is open"; return true; }
			hint = key + "   Ring the winterglass chime   •   " + progress + "/" + end;
			// The next station in order advances the row. Any other starts it over, where
			// station 0 counts as the first chime.
			if (pressed) Write(nearest == progress ? progress + 1 : nearest == 0 ? 1 : 0, progress);
			return true;
		}
	}
}
