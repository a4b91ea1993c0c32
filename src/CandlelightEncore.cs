using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace StarlightCabaret {
	// Four shared timestamps make the room's own show announce the encore. Server time
	// and a single compare-and-set keep clients from double-starting the show.
	internal sealed class CandlelightEncore {
		static string[] Keys => new[] {
			"StarlightCabaret.encore.front",
			"StarlightCabaret.encore.middle",
			"StarlightCabaret.encore.back",
			"StarlightCabaret.encore.show"
		};
		static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
		/// <summary>
		/// Both clocks wrap as int, so times are compared only by subtraction.
		/// </summary>
		static int Now => Online ? PhotonNetwork.ServerTimestamp : Environment.TickCount;
		readonly VenueModel hall;
		readonly float[] baseLight;
		readonly int[] solo = new int[4];
		/// <summary>
		/// Filled by Tick; Use counts and writes against these values.
		/// </summary>
		readonly int[] touched = new int[3];
		int nextAttempt;
		public CandlelightEncore(VenueModel hall) {
			this.hall = hall;
			baseLight = hall.TableLights.Select(l => l.intensity).ToArray();
		}
		// Only missing keys are added, so existing values are preserved.
		public static void Defaults(Hashtable defaults, Hashtable current) {
			foreach (string key in Keys)
				if (!current.ContainsKey(key))
					defaults[key] = 0;
		}
		int Read(int i) => Online
			? PhotonNetwork.CurrentRoom.CustomProperties[Keys[i]] as int? ?? 0 : solo[i];
		// Zero means "no timestamp" here. Use the next instant in the unlikely case a
		// server timestamp is exactly zero, always changing the key and old-value pair.
		void Write(int i, int value, int old) {
			if (value == 0) value = 1;
			if (Online) {
				PhotonNetwork.CurrentRoom.SetCustomProperties(
					new Hashtable { { Keys[i], value } },
					new Hashtable { { Keys[i], old } });
			} else if (solo[i] == old)
				solo[i] = value;
		}
		// A row counts when it was touched after the last show started and less than
		// 25 seconds ago.
		static bool Fresh(int now, int stamp, int show) => stamp != 0 && (show == 0
			|| stamp - show > 0) && PostRules.Age(now, stamp) < 25f;
		public void Tick() {
			int now = Now, show = Read(3), complete = 0;
			for (int i = 0; i < 3; i++) {
				touched[i] = Read(i);
				if (Fresh(now, touched[i], show)) complete++;
			}
			if (complete == 3 && (nextAttempt == 0 || now - nextAttempt >= 0)) {
				// A near-simultaneous read is harmless: only one client can replace show.
				Write(3, now, show);
				// 600 ms between attempts; compared by subtraction so the wrap is safe.
				nextAttempt = now + 600; // wait for the new value before retrying
			}
			float age = PostRules.Age(now, show);
			for (int i = 0; i < hall.Tables.Count; i++) {
				int row = i / 4;
				// The back row lifts first. Table 0 starts 2×0.83 = 1.66 s after the show; table 9
				// starts 1×0.14 = 0.14 s after it.
				float lift = age - ((2 - row) * 0.83f + (i % 4) * 0.14f);
				// One sine arch over 6.5 s, peaking at 3.25 s.
				float strength = lift >= 0f && lift < 6.5f ? Mathf.Sin(lift * Mathf.PI / 6.5f) : 0f;
				MeshRenderer star = hall.AudienceStars[i];
				bool charged = Fresh(now, touched[row], show);
				star.enabled = charged || strength > 0.025f;
				if (star.enabled) {
					star.transform.localPosition = hall.Tables[i].localPosition + Vector3.up * (1.38f + strength * 0.85f);
					star.transform.localScale = Vector3.one * (charged ? 0.55f : strength * 1.4f);
					// Driven by the shared clock, independent of the frame rate.
					star.transform.localRotation = Quaternion.Euler(0f,
						now % 90000 * 0.052f + i * 13, 0f);
				}
				// Based on intensities captured once, so the multipliers never compound across
				// frames.
				hall.TableLights[i].intensity = baseLight[i] * (1f + (charged ? 0.37f : 0f) + strength * 2.3f) * VenuePracticalLights.Candle(Time.time, i);
			}
		}
		public bool Use(Vector3 pos, bool pressed, KeyCode key, out string hint) {
			hint = "";
			int nearest = -1;
			float best = 1.55f;
			for (int i = 0; i < hall.Tables.Count; i++) {
				// Compares against local table positions, so pos must be in the hall's local
				// space.
				float d = Vector3.Distance(pos, hall.Tables[i].localPosition + Vector3.up * 0.75f);
				if (d < best) { best = d; nearest = i; }
			}
			if (nearest < 0) return false;
			int now = Now, show = Read(3), count = 0, row = nearest / 4;
			// Touches are ignored for 9 s after a show starts.
			if (PostRules.Age(now, show) < 9f) { hint = "Candlelight encore"; return true; }
			foreach (int other in touched) if (Fresh(now, other, show)) count++;
			hint = (Fresh(now, touched[row], show)
				? "This row is ready   •   " : key + "   Raise this row’s lanterns   •   ") + count + "/3 rows";
			// Fails if another client changed this row since the last Tick.
			if (pressed) Write(row, now, touched[row]);
			return true;
		}
	}
}
