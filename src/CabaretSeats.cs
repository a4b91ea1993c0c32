/*
 * Manages claims on 30 numbered chairs in a venue and seats the local player in one. Online, each
 * chair's owner is an actor number in a shared room property, changed only by compare-and-set, and
 * Maintain fills in missing keys and frees chairs whose owner has left. Target aims at a chair and
 * claims it, then Tick waits for the claim to come back before Sit moves and pins the body, and
 * later stands the player up. Release undoes the claim and the pinning, so it must run whenever a
 * seat is given up.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace StarlightCabaret {
	internal sealed class CabaretSeats {
		static string[] Keys => Enumerable.Range(1, 30)
			.Select(i => "StarlightCabaret.seat." + i).ToArray();
		/// <summary>
		/// Null offline as well as outside a room, which means chairs are then claimed locally with
		/// no shared keys.
		/// </summary>
		static Room Current => !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode
			? null : PhotonNetwork.CurrentRoom;
		readonly VenueModel hall;
		readonly Action<Vector3, Quaternion> travel;
		/// <summary>
		/// Index of the chair claimed or sat in; -1 means none, and Release and Tick return early
		/// on it.
		/// </summary>
		int selected = -1;
		int actor;
		Room room;
		/// <summary>
		/// Unscaled time by which a claim must be confirmed, so pausing or slow motion does not
		/// stretch the four seconds.
		/// </summary>
		float deadline;
		float footOffset;
		Vector3 approach;
		public CabaretSeats(VenueModel hall, Action<Vector3, Quaternion> travel) {
			this.hall = hall;
			this.travel = travel;
		}
		/// <summary>
		/// Adds a 0 entry to missing for each absent key and resets any chair held by an actor who
		/// is gone or inactive.
		/// </summary>
		public static void Maintain(Room room, Hashtable missing) {
			foreach (string key in Keys) {
				if (!room.CustomProperties.ContainsKey(key)) {
					missing[key] = 0;
				} else if (room.CustomProperties[key] is int owner && owner != 0 && (!room.Players.TryGetValue(owner, out Player player) || player.IsInactive)) {
					Change(room, key, owner, 0);
				}
			}
		}
		/// <summary>
		/// The second table is the expected value, so the server applies the change only if the key
		/// still holds before.
		/// </summary>
		static bool Change(Room room, string key, int before, int after) {
			return room.SetCustomProperties(new Hashtable { { key, after } },
				new Hashtable { { key, before } });
		}
		public bool Target(PlayerController pc, bool pressed, KeyCode key, out string hint) {
			hint = "";
			Vector3 local = pc.rb.position - hall.Root.transform.position;
			// Beyond 7.6 units from the hall root on x or z, or more than 3 units above it, no
			// chair is offered.
			if (Mathf.Abs(local.x) > 7.6f || Mathf.Abs(local.z) > 7.6f || local.y > 3f)
				return false;
			Camera camera = Camera.main;
			if (!camera || !Physics.Raycast(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0)), out RaycastHit view, 2.45f,
					~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore)
					|| !hall.SeatHits.TryGetValue(view.collider, out int chair))
				return false;
			Room claims = Current;
			object value = claims?.CustomProperties[Keys[chair]];
			// A non-int value means Maintain's defaults have not reached this client yet.
			if (claims != null && !(value is int)) {
				hint = "Preparing chairs…";
				return true;
			}
			if (value is int owner && owner != 0) {
				hint = "Chair occupied";
				return true;
			}
			hint = key.ToString() + "   Sit in chair " + (chair + 1);
			if (!pressed)
				return true;
			int self = claims == null ? 1 : PhotonNetwork.LocalPlayer.ActorNumber;
			// If the request cannot be sent nothing is recorded; a sent request is confirmed later
			// in Tick.
			if (claims != null && !Change(claims, Keys[chair], 0, self))
				return true;
			selected = chair;
			room = claims;
			actor = self;
			deadline = Time.unscaledTime + 4f;
			// Offline there is nothing to confirm, so the player sits at once.
			if (room == null)
				Sit(pc);
			return true;
		}
		void Sit(PlayerController pc) {
			Transform chair = hall.Seats[selected];
			approach = pc.rb.position;
			footOffset = FootOffset(pc);
			Quaternion facing = Quaternion.LookRotation(-chair.forward, Vector3.up);
			// The rest point is 0.11 units behind the chair front and 0.51 units up, lifted by the
			// foot offset so the feet land there.
			Vector3 rest = chair.position - chair.forward * 0.11f + Vector3.up * (0.51f + footOffset);
			travel(rest, facing);
			if (CameraAim.Instance)
				CameraAim.Instance.SetPlayerAim(facing, true);
			seatedBody = pc.rb;
			RigidbodyConstraints locked = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
			// Keeps only bits that were not already set, so Release removes what this added and
			// leaves earlier constraints alone.
			addedConstraints = locked & ~seatedBody.constraints;
			seatedBody.constraints |= locked;
			Hold(pc);
		}
		/// <summary>
		/// Height of the body position above the collider bottom, clamped to 0..1.25. It lifts
		/// seat, berth and stand spots so the feet, not the centre, land on them.
		/// </summary>
		internal static float FootOffset(PlayerController pc) =>
			pc.col && pc.col.enabled ? Mathf.Clamp(pc.rb.position.y - pc.col.bounds.min.y, 0f, 1.25f) : 0.05f;
		static void Hold(PlayerController pc) {
			pc.MoveMult(0f, 0.15f);
			pc.CrouchOverride(0.15f);
		}
		public bool Tick(PlayerController pc, bool pressed, KeyCode key, out string hint) {
			hint = "";
			if (selected < 0) return false;
			if (room != Current) {
				Release();
				return false;
			}
			Transform chair = hall.Seats[selected];
			// Offline the claim always counts as ours; a missing online value counts as free.
			int owner = room == null ? actor
				: room.CustomProperties[Keys[selected]] as int? ?? 0;
			if (!seatedBody) {
				hint = "Taking a seat…";
				// While pending, leaving 2.8 units, losing the chair to another actor, pressing
				// again or passing the deadline cancels the claim.
				if (Vector3.Distance(pc.rb.position, chair.position + Vector3.up * 0.5f) > 2.8f
						|| (owner != 0 && owner != actor) || pressed
						|| Time.unscaledTime >= deadline)
					Release();
				else if (owner == actor)
					Sit(pc);
				return true;
			}
			// Once seated, a changed body, lost ownership or drifting over 2.2 units from the
			// chair frees the seat.
			if (pc.rb != seatedBody || owner != actor
					|| Vector3.Distance(pc.rb.position, chair.position) > 2.2f) {
				Release();
				return false;
			}
			hint = key.ToString() + "   Stand up";
			if (pressed || SemiFunc.InputDown(InputKey.Jump) || SemiFunc.InputDown(InputKey.Move)) {
				if (TryStand(pc, chair))
					return true;
				hint = "The aisle is occupied   •   " + key + " to try again";
			}
			Hold(pc);
			return true;
		}
		bool TryStand(PlayerController pc, Transform chair) {
			Vector3 floor = approach;
			floor.y = chair.position.y;
			// Falls back to 3 rings of 12 spots, 30 degrees apart at 0.9, 1.3 and 1.7 units; ring
			// 1, step 3 tests 1.3 units at a 90 degree turn from chair forward.
			if (!ClearFloor(floor, pc)) {
				bool clear = false;
				for (int ring = 0; ring < 3 && !clear; ring++)
					for (int step = 0; step < 12 && !clear; step++) {
						Vector3 direction = Quaternion.Euler(0, step * 30, 0) * chair.forward * (0.9f + 0.4f * ring);
						floor = chair.position + direction;
						clear = ClearFloor(floor, pc);
					}
				if (!clear)
					return false;
			}
			Vector3 position = floor + Vector3.up * (footOffset + 0.025f);
			Quaternion facing = Quaternion.Euler(0, pc.transform.eulerAngles.y, 0);
			// Release comes before travel so the frozen x and z axes do not stop the move.
			Release();
			travel(position, facing);
			return true;
		}
		bool ClearFloor(Vector3 floor, PlayerController pc) {
			Vector3 local = floor - hall.Root.transform.position;
			if (Mathf.Abs(local.x) > 7.12f || Mathf.Abs(local.z) > 7.12f)
				return false;
			Transform own = PlayerAvatar.instance.transform;
			// Tests a 0.3 radius capsule from 0.34 to 1.48 units above the floor, ignoring the
			// player's own colliders and the local avatar.
			foreach (Collider hit in Physics.OverlapCapsule(floor + Vector3.up * 0.34f,
					floor + Vector3.up * 1.48f, 0.3f,
					~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore))
				if (!hit.transform.IsChildOf(pc.transform) && !hit.transform.IsChildOf(own))
					return false;
			return true;
		}
		RigidbodyConstraints addedConstraints;
		Rigidbody seatedBody;
		public void Release() {
			if (selected < 0) return;
			if (seatedBody) seatedBody.constraints &= ~addedConstraints;
			// Clears the key only if the room is unchanged, and only if it still holds this actor.
			if (room != null && room == Current) Change(room, Keys[selected], actor, 0);
			selected = -1;
			seatedBody = null;
			room = null;
			addedConstraints = 0;
		}
	}
}
