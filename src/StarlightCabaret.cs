/*
 * Models a closed loop track as a polyline with cumulative arc lengths, and drives sound and
 * visual effects for a train running on it. ScenicTrack maps a distance along the loop (a station)
 * to a position, direction and rotation, wraps and compares stations, and projects a world
 * position back to a station by searching near a previous one. TrainSounds watches its own
 * transform's frame-to-frame movement to play a departure whistle and speed-scaled exhaust puffs
 * from clips it synthesizes at startup. TrainVisuals must be bound to an ExcursionTrain first; it
 * then reparents named child parts, turns wheels and side rods from the train's travel, emits
 * steam puffs and rings crossing bells as the engine passes.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StarlightCabaret
{
    /// <summary>
    /// The last knot joins back to the first, so the loop has as many segments as knots.
    /// </summary>
    internal sealed class ScenicTrack
    {
        private readonly Vector3[] points;
        /// <summary>
        /// distance[i] is the arc length from knot 0 to knot i; the extra final entry holds the
        /// full loop, including the closing segment back to knot 0.
        /// </summary>
        private readonly float[] distance;
        /// <summary>
        /// Station of the knot whose index was passed as south.
        /// </summary>
        public readonly float South;

        public float Length => distance[points.Length];

        public ScenicTrack(Vector3[] knots, int south)
        {
            points = knots;
            distance = new float[knots.Length + 1];
            // The modulo closes the loop on the last pass; knots at (0,0,0), (3,0,0) and (3,4,0)
            // give distances 0, 3, 7 and 12.
            for (var i = 0; i < points.Length; i++)
                distance[i + 1] = distance[i] + Vector3.Distance(points[i], points[(i + 1) % points.Length]);
            South = distance[south];
        }

        /// <summary>
        /// Brings any station, negative or past the end, into [0, Length).
        /// </summary>
        public float Wrap(float s) => Mathf.Repeat(s, Length);
        /// <summary>
        /// Forward distance from s to target, always in [0, Length); with Length 100, s 90 and
        /// target 10 give 20.
        /// </summary>
        public float Ahead(float s, float target) => Wrap(target - s);
        /// <summary>
        /// Signed shortest difference from a to b, in [-Length/2, Length/2); with Length 100, a 95
        /// and b 5: Repeat(5 - 95 + 50, 100) is 60, minus 50 gives 10.
        /// </summary>
        public float Delta(float a, float b) => Mathf.Repeat(b - a + Length * 0.5f, Length) - Length * 0.5f;

        private int Segment(float s)
        {
            // BinarySearch returns the index on an exact hit, otherwise the complement of the next
            // larger entry, so ~found - 1 is the segment start; with distances 0, 3, 7, 12, s 5
            // gives ~2 and so segment 1.
            var found = Array.BinarySearch(distance, s);
            // The clamp puts s equal to Length into the last segment instead of past it.
            return Mathf.Clamp(found < 0 ? ~found - 1 : found, 0, points.Length - 1);
        }

        /// <summary>
        /// Wraps indices so i + 1 past the last knot, or negative offsets, land back on the loop.
        /// </summary>
        private Vector3 Point(int i) => points[(i + points.Length) % points.Length];

        public Vector3 At(float s)
        {
            s = Wrap(s);
            var i = Segment(s);
            // The lerp fraction is how far s lies between the segment's start and end distances.
            return Vector3.Lerp(Point(i), Point(i + 1), (s - distance[i]) / (distance[i + 1] - distance[i]));
        }

        /// <summary>
        /// Central difference over 1.1 units, so the direction stays smooth across knots and across
        /// the wrap seam.
        /// </summary>
        public Vector3 Heading(float s) => (At(s + 0.55f) - At(s - 0.55f)).normalized;
        /// <summary>
        /// Forward axis points against the direction of increasing station, with world up.
        /// </summary>
        public Quaternion Frame(float s) => Quaternion.LookRotation(-Heading(s), Vector3.up);

        // Searches only the segments around the last known station.
        public float Project(Vector3 position, float previous)
        {
            // Checks seven segments, three either side of the previous station's segment, so the
            // result only follows a position that stays within that window.
            var first = Segment(Wrap(previous));
            var best = float.MaxValue;
            var station = previous;
            for (var n = -3; n <= 3; n++)
            {
                var i = (first + n + points.Length) % points.Length;
                var a = Point(i);
                var ab = Point(i + 1) - a;
                // t is the closest-point parameter on a→a+ab, clamped to the segment's ends.
                var t = Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude);
                var d = (position - a - t * ab).sqrMagnitude;
                // On ties the earlier segment in search order is kept.
                if (d >= best)
                    continue;
                best = d;
                // Converts the closest point to a station by interpolating the segment's end
                // distances.
                station = distance[i] + t * (distance[i + 1] - distance[i]);
            }

            return Wrap(station);
        }
    }

    /// <summary>
    /// Works only from the object's own movement and needs no reference to the track.
    /// </summary>
    internal sealed class TrainSounds : MonoBehaviour
    {
        private AudioSource exhaust;
        private AudioSource whistle;
        private AudioClip puff;
        private AudioClip departure;
        private Vector3 previousPosition;
        /// <summary>
        /// Distance since the last puff, kept below 0.6 after each puff.
        /// </summary>
        private float wheelTravel;
        private float quietTime;
        /// <summary>
        /// Starts true so the first move off also whistles.
        /// </summary>
        private bool armed = true;

        private void Awake()
        {
            exhaust = Source(0.37f);
            whistle = Source(0.46f);
            puff = Synthesize(false);
            departure = Synthesize(true);
            // Seeding here keeps the first Update from measuring the distance from the origin.
            previousPosition = transform.position;
        }

        private AudioSource Source(float volume)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 3D, fading linearly to silence between 1.8 and 22 units.
            source.spatialBlend = 1f;
            source.volume = volume;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.8f;
            source.maxDistance = 22f;
            return source;
        }

        private static AudioClip Synthesize(bool whistle)
        {
            // At 22050 Hz the whistle lasts about 0.94 s and the puff about 0.14 s.
            var samples = new float[whistle ? 20620 : 3080];
            // Fixed seed, so every generated clip has the same noise.
            var rng = new System.Random(1947);
            var low = 0f;
            for (var i = 0; i < samples.Length; i++)
            {
                var time = i / 22050f;
                var u = (float)i / samples.Length;
                // One-pole low-pass filter over white noise in [-1, 1], softening the hiss.
                low = 0.69f * low + 0.31f * ((float)rng.NextDouble() * 2f - 1f);
                if (whistle)
                {
                    // A slight 0.9 Hz wobble in time gives all three tones the same vibrato.
                    var phase = 2 * Mathf.PI * (time + 0.0045f * Mathf.Sin(2 * Mathf.PI * time * 0.9f));
                    var chord = 0.34f * Mathf.Sin(396f * phase) + 0.19f * Mathf.Sin(498f * phase) +
                                0.10f * Mathf.Sin(597f * phase);
                    // Rises over the first 1/9 s and fades out over the final fifth of the clip.
                    var envelope = Mathf.Min(1f, time * 9f) * Mathf.Clamp01((1f - u) * 5f);
                    samples[i] = (chord + 0.085f * low) * envelope;
                }
                else
                {
                    // Attack of about 4 ms, then exponential decay.
                    samples[i] = low * Mathf.Min(1f, time * 230f) * Mathf.Exp(-time * 24f);
                }
            }

            var clip = AudioClip.Create(whistle ? "Noël departure whistle" : "Cylinder exhaust", samples.Length, 1, 22050, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private void Update()
        {
            var moved = Vector3.Distance(transform.position, previousPosition);
            previousPosition = transform.position;
            var delta = Time.deltaTime;
            // Skips paused frames and jumps longer than one unit, so a teleport neither whistles
            // nor puffs.
            if (delta <= 0f || moved > 1f)
                return;
            // Below 0.09 units per second counts as standing; 0.65 s of that rearms the whistle.
            if (moved / delta < 0.09f)
            {
                quietTime += delta;
                if (quietTime > 0.65f)
                    armed = true;
                return;
            }

            quietTime = 0f;

            // One blast when moving off after standing still.
            if (armed)
            {
                whistle.PlayOneShot(departure);
                armed = false;
            }

            wheelTravel += moved;
            if (wheelTravel <= 0.6f)
                return;
            // The remainder carries over; 0.55 plus 0.1 moved gives 0.65, one puff, and 0.05 kept.
            wheelTravel %= 0.6f;
            // Pitch runs from 0.86 when nearly still up to 1.04 at 4.6 units per second or faster.
            exhaust.pitch = 0.86f + 0.18f * Mathf.Clamp01(moved / delta / 4.6f);
            exhaust.PlayOneShot(puff);
        }

        private void OnDestroy()
        {
            // Clips created at runtime are destroyed explicitly here along with the component.
            if (puff)
                Destroy(puff);
            if (departure)
                Destroy(departure);
        }
    }

    internal sealed class TrainVisuals : MonoBehaviour
    {
        private const float WheelRadius = 0.441f;
        private const float CrankRadius = 0.201f;

        /// <summary>
        /// Indexed [side, axle]; side 0 holds the parts named with -1, side 1 those with 1.
        /// </summary>
        private readonly Transform[,] wheels = new Transform[2, 4];
        private readonly Transform[] rods = new Transform[2];
        /// <summary>
        /// Rest local positions of the rods, around which the crank offset is applied.
        /// </summary>
        private readonly Vector3[] centres = new Vector3[2];
        private readonly Transform[] bells = new Transform[3];
        /// <summary>
        /// Time each bell last began ringing; -10 keeps the three-second swing from running at
        /// start.
        /// </summary>
        private readonly float[] ringStart = { -10f, -10f, -10f };
        /// <summary>
        /// Whether the engine was in range of each bell last frame, so each approach rings once.
        /// </summary>
        private readonly bool[] approaching = new bool[3];
        private readonly AudioSource[] voices = new AudioSource[3];
        private AudioClip bellTone;
        private ExcursionTrain train;
        private Transform engine;
        private ParticleSystem steam;
        private Material steamMaterial;
        private Texture2D steamTexture;
        /// <summary>
        /// The train's TravelDistance at the last LateUpdate.
        /// </summary>
        private float previous;
        /// <summary>
        /// Wheel angle in radians, kept in [0, 2π).
        /// </summary>
        private float angle;
        /// <summary>
        /// Distance since the last steam puff.
        /// </summary>
        private float exhaustDistance;

        /// <summary>
        /// LateUpdate does nothing until this runs, since train stays null; every named child must
        /// exist, as Find returns null otherwise and the next call throws.
        /// </summary>
        public void Bind(ExcursionTrain locomotive)
        {
            train = locomotive;
            // Attach decorations to the rigidbody that carries the engine.
            engine = transform.Find("Noel Express rigidbody");
            var carriage = transform.Find("Guided passenger carriage");
            foreach (var name in new[] { "Express fitted chassis", "Express wreath and lamps" })
                transform.Find(name).SetParent(engine, true);
            foreach (var name in new[] { "Express coach fairy lights", "Express carriage lantern" })
                transform.Find(name).SetParent(carriage, true);

            for (var side = 0; side < 2; side++)
            {
                var sign = side == 0 ? -1 : 1;
                for (var axle = 0; axle < 4; axle++)
                {
                    wheels[side, axle] = transform.Find("Express wheel " + sign + " " + axle);
                    wheels[side, axle].SetParent(engine, true);
                }

                rods[side] = transform.Find("Express side rod " + sign);
                rods[side].SetParent(engine, true);
                // Read after reparenting, so it is in engine space, the same space SetGear writes.
                centres[side] = rods[side].localPosition;
            }

            bellTone = BellTone();
            var bellIndex = 0;
            foreach (var index in new[] { 239, 247, 256 })
            {
                var bell = transform.Find("Crossing bell " + index);
                bells[bellIndex] = bell;
                // Attached to the bell so the sound comes from its position.
                var voice = bell.gameObject.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.spatialBlend = 1f;
                voice.minDistance = 3f;
                voice.maxDistance = 25f;
                voice.volume = 0.26f;
                // Pitches 1 : 1.25 : 1.5 are in a 4:5:6 ratio, so the three bells form a chord.
                voice.pitch = new[] { 1f, 1.25f, 1.5f }[bellIndex];
                voices[bellIndex++] = voice;
            }

            CreateExhaust();
            previous = train.TravelDistance;
            SetGear();
        }

        private static AudioClip BellTone()
        {
            // Synthesize a struck bell: a fundamental plus partials, each with an exponential decay.
            var samples = new float[44100];
            // 44100 samples at 22050 Hz make two seconds; the partials at 2.71 and 4.09 times the
            // fundamental die away faster than it does.
            for (var i = 0; i < samples.Length; i++)
            {
                var time = i / 22050f;
                var phase = time * 2f * Mathf.PI * 440f;
                var tone = 0.41f * Mathf.Sin(phase) * Mathf.Exp(-time * 2.5f) +
                           0.19f * Mathf.Sin(phase * 2.71f) * Mathf.Exp(-time * 5f) +
                           0.12f * Mathf.Sin(phase * 4.09f) * Mathf.Exp(-time * 8f);
                // A ramp of about 9 ms avoids a click at the start.
                samples[i] = Mathf.Min(1f, time * 114f) * tone;
            }

            var clip = AudioClip.Create("Solstice crossing bell", samples.Length, 1, 22050, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private void CreateExhaust()
        {
            var shaderNames = new[]
            {
                "Sprites/Default",
                "Particles/Standard Unlit",
                "Universal Render Pipeline/Particles/Unlit"
            };
            Shader shader = null;
            // Takes the first shader found and supported; if none, steam stays null, which
            // LateUpdate checks before emitting.
            foreach (var name in shaderNames)
            {
                shader = Shader.Find(name);
                if (shader && shader.isSupported)
                    break;
            }

            if (!shader || !shader.isSupported)
                return;

            // Steam is emitted from above the chimney of the engine.
            var chimney = new GameObject("Chimney exhaust");
            chimney.transform.SetParent(engine, false);
            chimney.transform.localPosition = new Vector3(0f, 3.39f, -1.29f);
            steam = chimney.AddComponent<ParticleSystem>();
            // Starts stopped and empty; with emission disabled below, particles come only from
            // Emit calls in LateUpdate.
            steam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = steam.main;
            main.playOnAwake = false;
            // World space, so released puffs stay behind as the engine moves on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 1.28f;
            main.maxParticles = 20;
            // Negative gravity makes the steam drift slowly upward.
            main.gravityModifier = -0.07f;
            main.startSpeed = 0f;
            var emission = steam.emission;
            emission.enabled = false;
            var shape = steam.shape;
            shape.enabled = false;
            var sizeOverLifetime = steam.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Puffs grow from 0.28 to 1.42 times their start size over their life.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.28f),
                new Keyframe(0.5f, 0.83f),
                new Keyframe(1f, 1.42f)));
            var colour = steam.colorOverLifetime;
            colour.enabled = true;
            var steamGradient = new Gradient();
            // Alpha fades in quickly to 0.53, then thins to nothing.
            steamGradient.SetKeys(new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.53f, 0.11f),
                    new GradientAlphaKey(0.18f, 0.57f),
                    new GradientAlphaKey(0f, 1f)
                });
            colour.color = steamGradient;

            // Soft round puff texture with noisy edges.
            steamTexture = new Texture2D(48, 48, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            for (var y = 0; y < 48; y++)
            {
                for (var x = 0; x < 48; x++)
                {
                    // Distance from the centre is normalised so about 1 reaches the edge; the
                    // noise shifts that edge by up to ±0.14, and the factor 2.5 gives a soft rim.
                    var dx = (x - 23.5f) / 23f;
                    var dy = (y - 23.5f) / 23f;
                    var edge = Mathf.Sqrt(dx * dx + dy * dy);
                    var noise = 0.5f - Mathf.PerlinNoise(x * 0.095f, y * 0.095f);
                    var alpha = Mathf.Clamp01((1f - edge + noise * 0.28f) * 2.5f);
                    // Squaring alpha softens the falloff further.
                    steamTexture.SetPixel(x, y, new Color(1, 1, 1, alpha * alpha));
                }
            }

            // Uploads without mipmaps and drops the CPU copy, so the texture can no longer be
            // read.
            steamTexture.Apply(false, true);
            steamMaterial = new Material(shader) { mainTexture = steamTexture };
            var steamRenderer = chimney.GetComponent<ParticleSystemRenderer>();
            steamRenderer.sharedMaterial = steamMaterial;
            steamRenderer.renderMode = ParticleSystemRenderMode.Billboard;
            steam.Play();
        }

        private void SetGear()
        {
            for (var side = 0; side < 2; side++)
            {
                // The second side runs a quarter turn ahead of the first.
                var wheel = angle + side * Mathf.PI * 0.5f;
                var turn = Quaternion.AngleAxis(-wheel * Mathf.Rad2Deg, Vector3.right);
                for (var axle = 0; axle < 4; axle++)
                    wheels[side, axle].localRotation = turn;
                // Each rod circles its rest position at CrankRadius in the local y-z plane, in
                // step with its wheels.
                rods[side].localPosition = centres[side] + new Vector3(0f, Mathf.Sin(wheel), Mathf.Cos(wheel)) * CrankRadius;
            }
        }

        private void LateUpdate()
        {
            if (train == null)
                return;
            // Treated as possibly negative; its magnitude is used for steam and bells.
            var moved = train.DistanceSince(previous);
            previous = train.TravelDistance;
            // Rolling without slip: radians equal distance over radius, so 0.441 units turns one
            // radian.
            angle = Mathf.Repeat(angle + moved / WheelRadius, Mathf.PI * 2f);
            SetGear();
            // Steps of 1.4 or more count as jumps and make no steam.
            if (Mathf.Abs(moved) < 1.4f)
            {
                // One steam puff per stretch of distance travelled.
                exhaustDistance += Mathf.Abs(moved);
                if (steam && exhaustDistance >= 0.61f)
                {
                    exhaustDistance %= 0.61f;
                    var puff = new ParticleSystem.EmitParams
                    {
                        velocity = Vector3.up * 1.12f + engine.right * (0.12f * Mathf.Sin(angle)),
                        startSize = 0.61f,
                        rotation = Mathf.Repeat(angle * 73f, 360f),
                        startColor = new Color(0.75f, 0.81f, 0.89f, 0.52f)
                    };
                    steam.Emit(puff, 1);
                }
            }

            for (var bellIndex = 0; bellIndex < bells.Length; bellIndex++)
            {
                // Ring once when the moving engine comes near a bell.
                var squaredDistance = (engine.position - bells[bellIndex].position).sqrMagnitude;
                // Within about 8.66 units, the square root of 75.
                var near = squaredDistance < 75f;
                // Rings only on entering range while moving, not each frame spent inside it.
                if (near && !approaching[bellIndex] && Mathf.Abs(moved) > 0.001f)
                {
                    ringStart[bellIndex] = Time.time;
                    voices[bellIndex].PlayOneShot(bellTone);
                }
                approaching[bellIndex] = near;
                var elapsed = Time.time - ringStart[bellIndex];
                if (elapsed < 3f)
                    bells[bellIndex].localRotation = Quaternion.Euler(0, 0, 19f * Mathf.Sin(elapsed * 8f) * Mathf.Exp(-elapsed * 2f));
            }
        }

        private void OnDestroy()
        {
            // Frees the clip, material and texture made at runtime.
            if (bellTone)
                Destroy(bellTone);
            if (steamMaterial)
                Destroy(steamMaterial);
            if (steamTexture)
                Destroy(steamTexture);
        }
    }
}
