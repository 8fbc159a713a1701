/*
 * Generates procedural ejection-seat meshes for each seat variant and wraps them in Unity
 * GameObjects. Geometry builds once per combination of variant id, restock flag and scale, and the
 * mesh and its nozzle markers are cached. Every later Build reuses that cached mesh and only adds
 * a new root object, eleven palette-tinted materials and one child transform per rocket nozzle.
 * Each variant builder draws into a shared MeshKit by first setting kit.Slot and then adding
 * shapes. The helpers SidePlate, Rivets, Web, Buckle and Nozzle also change kit.Slot, so any code
 * after them must set the slot again before drawing. Nozzle positions are kept in unscaled seat
 * space, and Build multiplies them by the scale when it places the markers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// The procedural ejection seat: laced side-plate outlines, the back frame, cushions, belts, rivet lines,
    /// decals and the rocket throats. Every part is its own material slot so the paint schemes re-tint it without
    /// touching the geometry. Geometry is generated once per variant and scale; each instance only stands up a
    /// material set, so spawning many seats stays cheap.
    /// </summary>
    public static class SeatModel
    {
        /// <summary>
        /// Slot indices into the mesh's submeshes. Their order must match the material array in
        /// Build: FRAME at 0 is the frame material and PAD at 10 is the pad material. Renumbering
        /// one of them without reordering that array re-tints the wrong parts.
        /// </summary>
        const int FRAME = 0, CUSHION = 1, HANDLE = 2, METAL = 3, TRIM = 4, DARK = 5, DECAL = 6, PANEL = 7, WARN = 8, WEB = 9, PAD = 10;

        // The hinge the back rake swings about, in seat space.
        static readonly Vector3 pivot = new Vector3(0f, -0.04f, -0.235f);
        /// <summary>
        /// LookRotation with forward -x and up +y maps local x to world +z and local y to world y.
        /// A plate drawn with this rotation therefore reads its outline as V2(depth, height) and
        /// takes its thickness across the seat, along x.
        /// </summary>
        static readonly Quaternion Side = Quaternion.LookRotation(Vector3.left, Vector3.up);

        /// <summary>
        /// Cache of built geometry keyed by variant id, restock flag and exact scale. Entries are
        /// only added or replaced in Geometry, so each distinct scale passed in keeps its own mesh.
        /// </summary>
        static readonly Dictionary<string, Built> built = new Dictionary<string, Built>();

        /// <summary>
        /// One cached build: the combined mesh plus the nozzle exit poses recorded while it was
        /// drawn.
        /// </summary>
        class Built
        {
            /// <summary>
            /// Shared by every seat instance of this key, so editing it changes all of them.
            /// </summary>
            public Mesh mesh;
            /// <summary>
            /// Exit positions in unscaled seat space, paired with a rotation whose +z runs along
            /// the exhaust; Build applies the scale.
            /// </summary>
            public List<KeyValuePair<Vector3, Quaternion>> nozzles;
        }

        /// <summary>
        /// Build one complete seat, stock or restocked as the current settings say.
        /// </summary>
        public static SeatModelResult Build(SeatVariant v, float scale)
        { return Build(v, scale, SeatTheme.UseReStock(EjectionSettings.Get())); }

        /// <summary>
        /// Returns cached geometry when it exists, otherwise runs the variant's builder once and
        /// stores the result. Build and Prewarm both route through here, so a prewarmed key costs
        /// only a dictionary lookup later.
        /// </summary>
        static Built Geometry(SeatVariant v, float scale, bool restock)
        {
            // Invariant culture and the round-trip "R" format keep the key free of locale
            // separators and exact for the float, so scale 1 under restock gives "k36|rs|1". A
            // scale that differs only in the last digit still gets a separate entry.
            string key = v.id + (restock ? "|rs|" : "|st|") + scale.ToString("R", CultureInfo.InvariantCulture);
            Built b;
            // The null check goes through Unity's overloaded equality, so a cached mesh that has
            // since been destroyed counts as missing and is rebuilt in place.
            if (built.TryGetValue(key, out b) && b.mesh != null) return b;
            // The 11 matches the eleven slot constants and the eleven materials Build assigns. The
            // kit's scale is applied to the drawn geometry, while the nozzle list below stays
            // unscaled.
            var kit = new MeshKit(11) { scale = scale, uvScale = 0.4f };
            var nozzles = new List<KeyValuePair<Vector3, Quaternion>>();
            // Any id without its own case, including an unknown one, falls through to the modern
            // seat.
            switch (v.id)
            {
                case "us16e": US16E(kit, restock, nozzles); break;
                case "k36": K36(kit, restock, nozzles); break;
                // Both Cold War ids share one builder; the last argument switches on the Mk7-only
                // cushion, hoops and extra plates.
                case "coldwar": ColdWar(kit, restock, nozzles, false); break;
                case "mk7": ColdWar(kit, restock, nozzles, true); break;
                case "km1": KM1(kit, restock, nozzles); break;
                case "ww2": WorldWar2(kit, restock, nozzles); break;
                case "he219": He219(kit, restock, nozzles); break;
                default: Modern(kit, restock, nozzles); break;
            }
            // The mesh name carries the variant id and a "_restock" suffix, so stock and restock
            // meshes can be told apart.
            b = new Built { mesh = kit.Build("EjectionSeat_" + v.id + (restock ? "_restock" : "")), nozzles = nozzles };
            // Passing false keeps the CPU-side mesh data readable after the upload to the GPU.
            b.mesh.UploadMeshData(false);
            // Assigning by key also replaces an entry whose mesh had been destroyed.
            built[key] = b;
            return b;
        }

        /// <summary>Pre-generate every seat so a cycle never stalls on geometry. Call it off the hot path.</summary>
        public static void Prewarm(float scale, bool restock)
        { foreach (var v in SeatVariant.All) Geometry(v, scale, restock); }

        /// <summary>
        /// Creates a new root GameObject on each call but reuses the cached mesh for the variant,
        /// restock flag and scale. The restock flag picks both the geometry and the palette, so the
        /// two always agree.
        /// </summary>
        public static SeatModelResult Build(SeatVariant v, float scale, bool restock)
        {
            Built g = Geometry(v, scale, restock);
            List<KeyValuePair<Vector3, Quaternion>> nozzles = g.nozzles;
            // Palette for this look; every material below reads its colours and gloss from it.
            SeatPalette pal = restock ? v.restock : v.stock;
            Mesh mesh = g.mesh;

            // A fresh hierarchy on each call; the caller owns it and its nozzle children.
            var root = new GameObject("EjectionSeat_" + v.id);
            root.AddComponent<EjectionGenerated>();
            // sharedMesh points at the cached mesh instead of a per-instance copy.
            root.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = root.AddComponent<MeshRenderer>();
            // Frame and side-plate materials use the hull texture pair for the chosen look. The
            // METAL entry below always takes the stock hull pair.
            Texture2D shell = MatLib.Hull(restock), shellN = MatLib.HullNormal(restock);
            // Array position is the submesh index, so this order must follow the slot constants:
            // frame, cushion, handle, metal, trim, dark, decal, panel, warn, web, pad.
            mr.sharedMaterials = new[]
            {
                MatLib.Bumped(pal.frame, pal.frameGloss, shell, shellN),              // frame & shroud
                MatLib.Bumped(pal.cushion, 0.08f, MatLib.Fabric, MatLib.FabricNormal),// cushions
                MatLib.Solid(Color.white, 0.3f, MatLib.Stripes),                      // handles
                MatLib.Bumped(pal.metal, pal.metalGloss, MatLib.Hull(false), MatLib.HullNormal(false)), // rails & clamps
                MatLib.Solid(pal.accent, restock ? 0.42f : 0.28f),                    // inserts & hardware
                MatLib.Solid(pal.dark, restock ? 0.28f : 0.14f),                      // dark parts & throats
                MatLib.Solid(Color.white, 0.35f, MatLib.EjectDecal),                  // safety decals
                MatLib.Bumped(pal.panel, pal.frameGloss, shell, shellN),             // side plates
                MatLib.Solid(pal.warning, 0.4f),                                      // warning paint
                MatLib.Solid(pal.webbing, 0.06f),                                     // the belt itself
                MatLib.Bumped(pal.accent, 0.05f, MatLib.Fabric, MatLib.FabricNormal),// pads
            };

            var result = new SeatModelResult { root = root };
            // One child per recorded nozzle, named ejectionNozzle0, 1 and so on in the order the
            // builder called Nozzle. For the K-36 the left motor at x -0.09 comes first.
            for (int i = 0; i < nozzles.Count; i++)
            {
                Transform n = new GameObject("ejectionNozzle" + i).transform;
                n.SetParent(root.transform, false);
                // Scale applied here because the list is unscaled. The modern seat's exit sits
                // near (0, -0.276, -0.089), so at scale 2 its marker lands at (0, -0.552, -0.178).
                n.localPosition = nozzles[i].Key * scale;
                // Rotation is scale-free and copied as recorded.
                n.localRotation = nozzles[i].Value;
                result.nozzles.Add(n);
            }
            return result;
        }

        // Profile coordinates: x is the seat's depth (z in seat space), y is its height.
        static Vector2 V2(float z, float y) { return new Vector2(z, y); }

        // A point in seat space, given in the raked back's own frame about the pivot.
        static Vector3 Back(Quaternion rb, float x, float h, float d)
        { return pivot + rb * new Vector3(x, h, d); }

        /// <summary>
        /// Like Back, but returns only (z, y) in the V2 profile convention. Points on the raked
        /// back can then go straight into a side-plate outline alongside plain V2 points.
        /// </summary>
        static Vector2 BackP(Quaternion rb, float h, float d)
        {
            Vector3 o = pivot + rb * new Vector3(0f, h, d);
            return new Vector2(o.z, o.y);
        }

        /// <summary>Paired side plates: the same outline mirrored either side of the centreline.</summary>
        static void SidePlate(MeshKit kit, int slot, float x, float thick, params Vector2[] outline)
        {
            // The slot stays set to this value after the call returns.
            kit.Slot = slot;
            // Both copies use the Side rotation, so the outline's x runs along seat depth. They
            // differ only in the sign of the x offset.
            kit.Plate(outline, thick, new Vector3(x, 0f, 0f), Side);
            kit.Plate(outline, thick, new Vector3(-x, 0f, 0f), Side);
        }

        /// <summary>Evenly-spaced rivet heads along a line.</summary>
        static void Rivets(MeshKit kit, Vector3 a, Vector3 b, int n, float r)
        {
            // Leaves the kit on METAL, so drawing code after a Rivets call must set its own slot
            // again.
            kit.Slot = METAL;
            // Draws n + 1 heads with both ends included; n of 7 gives 8 heads spaced a seventh of
            // the line apart.
            for (int i = 0; i <= n; i++) kit.Sphere(Vector3.Lerp(a, b, i / (float)n), r, 6);
        }

        /// <summary>A strap of webbing along a path, curved when it has more than two points.</summary>
        static void Web(MeshKit kit, Vector3 up, float width, params Vector3[] p)
        {
            // Leaves the kit on WEB. The loops below rely on the next Web call to reset the slot
            // they changed.
            kit.Slot = WEB;
            // Two points stay a straight strap; three or more are smoothed by MeshKit.Curve before
            // the strap is laid along them.
            kit.Strap(p.Length > 2 ? MeshKit.Curve(p, 5, false) : p, up, width, 0.007f);
        }

        /// <summary>The small metal buckle a strap fastens through.</summary>
        static void Buckle(MeshKit kit, Vector3 c, Quaternion r)
        {
            // Buckles always draw in METAL and leave the kit there.
            kit.Slot = METAL;
            kit.RoundedBox(c, new Vector3(0.05f, 0.032f, 0.012f), 0.004f, r, 4);
        }

        /// <summary>A closed elliptical loop of points.</summary>
        static Vector3[] Hoop(Vector3 c, Vector3 a, Vector3 b, float ra, float rb, int n)
        {
            // Returns n distinct points and does not repeat the first point at the end. Callers
            // close the loop by passing true to Curve and Tube.
            var p = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Steps 360/n degrees per point: n of 10 gives 36 degree steps, with the last
                // point at 324 degrees.
                float t = i / (float)n * Mathf.PI * 2f;
                // a scales by ra and b by rb. With a as Vector3.right the loop is ra wide and rb
                // tall along the tilted b axis.
                p[i] = c + a * (Mathf.Cos(t) * ra) + b * (Mathf.Sin(t) * rb);
            }
            return p;
        }

        /// <summary>A convergent-divergent rocket throat, with the motor's own exhaust axis.</summary>
        static void Nozzle(MeshKit kit, List<KeyValuePair<Vector3, Quaternion>> list, Vector3 throat, Vector3 exhaust, float size)
        {
            // Normalized first, so the exhaust argument only sets direction; the 0.004 offset
            // below is then a true distance.
            exhaust.Normalize();
            // Turns the profile's downward axis onto the exhaust, so the lathe's negative y runs
            // out along the motor's axis.
            Quaternion rot = Quaternion.FromToRotation(Vector3.down, exhaust);
            // Each pair is (radius, height). The radius narrows from 0.034 to 0.026 at height 0,
            // the throat, then widens to 0.060 at the exit, 0.095 below. All values are multiplied
            // by size.
            Vector2[] prof =
            {
                new Vector2(0.034f, 0.020f) * size, new Vector2(0.026f, 0.000f) * size, new Vector2(0.029f, -0.022f) * size,
                new Vector2(0.040f, -0.050f) * size, new Vector2(0.053f, -0.080f) * size, new Vector2(0.060f, -0.095f) * size
            };
            // The same profile is lathed twice, once in DARK and once in METAL, differing only in
            // the final flag. The kit stays on METAL afterwards.
            kit.Slot = DARK; kit.Lathe(throat, rot, prof, 24, true);
            kit.Slot = METAL; kit.Lathe(throat, rot, prof, 24, false);
            // Centre of the exit plane. With size 0.72 it lies 0.0684 from the throat along the
            // exhaust.
            Vector3 lip = throat + rot * new Vector3(0f, -0.095f * size, 0f);
            // The marker sits 0.004 past the exit and faces along the exhaust. For the modern
            // seat, exhaust (0, -1, -0.2) normalizes to (0, -0.981, -0.196), giving roughly (0,
            // -0.276, -0.089).
            list.Add(new KeyValuePair<Vector3, Quaternion>(lip + exhaust * 0.004f, Quaternion.LookRotation(exhaust, Vector3.forward)));
        }

        // ---------------------------------------------------------------- Modern (ACES II class)

        static void Modern(MeshKit kit, bool rs, List<KeyValuePair<Vector3, Quaternion>> nozzles)
        {
            // The -13 degree turn about x tips the back's up axis toward -z. Every Back and BackP
            // call below uses this angle, so the plate outline, frame and cushions all lean by the
            // same amount.
            Quaternion rb = Quaternion.AngleAxis(-13f, Vector3.right);

            // The main side plates.
            SidePlate(kit, FRAME, 0.215f, 0.026f,
                V2(-0.300f, -0.215f), V2(0.130f, -0.215f), V2(0.200f, -0.285f), V2(0.305f, -0.285f),
                V2(0.325f, -0.200f), V2(0.265f, 0.050f), V2(0.195f, 0.050f), V2(0.150f, -0.035f),
                V2(-0.100f, -0.035f), V2(-0.155f, 0.005f), BackP(rb, 0.560f, 0.008f), BackP(rb, 0.660f, -0.035f),
                BackP(rb, 0.660f, -0.125f), BackP(rb, -0.080f, -0.125f));

            // The dark block on each plate below the seat pan.
            SidePlate(kit, DARK, 0.215f, 0.031f,
                V2(0.215f, -0.245f), V2(0.280f, -0.245f), V2(0.262f, -0.055f), V2(0.235f, -0.055f));

            // Inset panels on the plates.
            SidePlate(kit, PANEL, 0.215f, 0.031f,
                V2(-0.200f, -0.185f), V2(0.095f, -0.185f), V2(0.095f, -0.075f), V2(-0.200f, -0.075f));
            // Thicknesses step from 0.026 through 0.031 to 0.0335, so each layer on the plate is a
            // little thicker than the one under it.
            SidePlate(kit, DARK, 0.215f, 0.0335f,
                V2(-0.165f, -0.165f), V2(-0.070f, -0.165f), V2(-0.095f, -0.095f), V2(-0.165f, -0.095f));

            // The seat pan base plate between the rails.
            kit.Slot = FRAME;
            // Drawn in plain seat space, so none of the pan parts follow the back rake.
            kit.RoundedBox(new Vector3(0f, -0.078f, 0.025f), new Vector3(0.405f, 0.03f, 0.39f), 0.008f);

            // The box under the seat pan.
            kit.Slot = METAL;
            kit.RoundedBox(new Vector3(0f, -0.150f, -0.055f), new Vector3(0.360f, 0.115f, 0.310f), 0.014f);

            // The front panel below the pan.
            kit.Slot = PANEL;
            kit.RoundedBox(new Vector3(0f, -0.145f, 0.190f), new Vector3(0.360f, 0.095f, 0.018f), 0.006f);

            // The seat cushion.
            kit.Slot = CUSHION;
            kit.RoundedBox(new Vector3(0f, -0.032f, 0.022f), new Vector3(0.385f, 0.062f, 0.385f), 0.024f);

            // The back frame and the headbox.
            kit.Slot = FRAME;
            // Positions pass through Back, and rb is also given as the box rotation, so the box
            // sits on and leans with the back. For example, Back(rb, 0, 0.42, -0.08) is pivot +
            // (0, 0.391, -0.173), which is (0, 0.351, -0.408).
            kit.RoundedBox(Back(rb, 0f, 0.420f, -0.080f), new Vector3(0.400f, 1.000f, 0.090f), 0.012f, rb, 4);
            kit.RoundedBox(Back(rb, 0f, 0.930f, -0.070f), new Vector3(0.270f, 0.360f, 0.105f), 0.018f, rb, 4);
            kit.Slot = PANEL;
            // The s loop runs twice, for -1 and +1, mirroring each part across the centreline;
            // here it gives two panels at x ±0.058.
            for (int s = -1; s <= 1; s += 2) kit.RoundedBox(Back(rb, s * 0.058f, 0.880f, -0.012f), new Vector3(0.094f, 0.25f, 0.018f), 0.006f, rb, 4);
            // The top cap and the shoulder blocks.
            kit.RoundedBox(Back(rb, 0f, 1.095f, -0.070f), new Vector3(0.230f, 0.05f, 0.120f), 0.022f, rb, 4);
            // Shoulder blocks at x ±0.175, still in the PANEL slot set above.
            for (int s = -1; s <= 1; s += 2) kit.RoundedBox(Back(rb, s * 0.175f, 0.720f, -0.035f), new Vector3(0.085f, 0.125f, 0.105f), 0.018f, rb, 4);
            // The back cushions.
            kit.Slot = CUSHION;
            kit.RoundedBox(Back(rb, 0f, 0.235f, 0.022f), new Vector3(0.360f, 0.42f, 0.050f), 0.018f, rb, 4);
            kit.RoundedBox(Back(rb, 0f, 0.565f, 0.030f), new Vector3(0.390f, 0.215f, 0.066f), 0.026f, rb, 4);
            kit.Slot = METAL;
            // Two curved metal hooks at the top of the back, mirrored by s.
            for (int s = -1; s <= 1; s += 2)
                kit.Tube(MeshKit.Curve(new[] { Back(rb, s * 0.090f, 1.110f, -0.050f), Back(rb, s * 0.170f, 1.170f, -0.030f), Back(rb, s * 0.285f, 1.110f, 0.020f) }, 6, false), 0.0085f, 8, false);

            // The shoulder straps with their buckles, and the lap belt halves.
            for (int i = 0; i < 2; i++)
            {
                // Half spacing for this side; the lap belt points below scale it, so s * 3.7 is
                // ±0.1924 and s * 0.8 is ±0.0416.
                float s = i == 0 ? -0.052f : 0.052f;
                // The strap's up is the raked back's forward, so the webbing lies flat against the
                // back cushion. Its points spread from s to 1.2 s going down.
                Web(kit, rb * Vector3.forward, 0.040f, Back(rb, s, 0.705f, 0.066f), Back(rb, s * 1.1f, 0.580f, 0.069f), Back(rb, s * 1.2f, 0.430f, 0.050f));
                // Web has left the kit on WEB; Buckle switches it to METAL, and the next Web call
                // switches it back.
                Buckle(kit, Back(rb, s * 1.15f, 0.505f, 0.075f), rb);
                // The lap belt uses world up because it lies on the flat seat cushion, not on the
                // back.
                Web(kit, Vector3.up, 0.042f, new Vector3(s * 3.7f, 0.002f, -0.100f), new Vector3(s * 2.4f, 0.012f, 0.000f), new Vector3(s * 0.8f, 0.012f, 0.070f));
            }

            // The firing handle loop between the knees and its stem.
            kit.Slot = WARN;
            // Base point for the firing loop; the stem below is placed relative to it.
            Vector3 neck = new Vector3(0f, 0.070f, 0.205f);
            // Ten hoop points, 0.04 wide and 0.062 tall, tilted back along (0, 0.96, 0.28). They
            // are smoothed as a closed curve and tubed as a closed ring.
            kit.Tube(MeshKit.Curve(Hoop(neck, Vector3.right, new Vector3(0f, 0.96f, 0.28f).normalized, 0.04f, 0.062f, 10), 3, true), 0.0105f, 8, true);
            // The stem runs from 0.075 below the loop centre to 0.04 above it, leaning slightly
            // forward.
            kit.Cylinder(neck + new Vector3(0f, -0.075f, -0.020f), neck + new Vector3(0f, 0.040f, 0.012f), 0.007f, 0.007f, 8);

            kit.Slot = HANDLE;
            // A single handle on the -x side only, with no mirrored copy.
            kit.RoundedBox(new Vector3(-0.18f, 0.012f, 0.145f), new Vector3(0.065f, 0.030f, 0.022f), 0.006f);

            // A hose running down the side of the frame.
            kit.Slot = DARK;
            // The first three points follow the raked back and the last is plain seat space. Back
            // already returns seat-space points, so the two kinds mix freely in one curve.
            kit.Tube(MeshKit.Curve(new[] { Back(rb, 0.236f, 0.520f, -0.075f), Back(rb, 0.262f, 0.420f, -0.100f), Back(rb, 0.250f, 0.240f, -0.030f), new Vector3(0.242f, -0.080f, -0.180f) }, 7, false), 0.0065f, 7);
            kit.Slot = TRIM;
            // A thin trim bar across the back at height 0.77, raked with the frame.
            kit.RoundedBox(Back(rb, 0f, 0.770f, -0.012f), new Vector3(0.190f, 0.014f, 0.014f), 0.003f, rb, 4);
            kit.Slot = DECAL;
            // Sits just in front of the front panel, whose centre is at z 0.190 and depth 0.018.
            kit.Decal(new Vector3(0f, -0.145f, 0.200f), Quaternion.identity, 0.13f, 0.046f);

            // Rivet lines appear only on the restocked look: 8 heads on each side at x ±0.23.
            if (rs) for (int side = -1; side <= 1; side += 2)
                    Rivets(kit, new Vector3(side * 0.230f, -0.195f, -0.25f), new Vector3(side * 0.230f, -0.195f, 0.10f), 7, 0.0048f);

            // The single motor sits under the pan box, and its exhaust tilts backward.
            Nozzle(kit, nozzles, new Vector3(0f, -0.205f, -0.075f), new Vector3(0f, -1f, -0.20f), 0.72f);
        }

        // -------------------------------------------------------------------- Cold war (Martin-Baker Mk7)

        static void ColdWar(MeshKit kit, bool rs, List<KeyValuePair<Vector3, Quaternion>> nozzles, bool mk7)
        {
            // A 15 degree rake, shared by both Cold War variants.
            Quaternion rb = Quaternion.AngleAxis(-15f, Vector3.right);

            // The side plates.
            SidePlate(kit, FRAME, 0.205f, 0.020f,
                V2(-0.285f, -0.265f), V2(0.100f, -0.245f), V2(0.255f, -0.145f), V2(0.275f, -0.035f),
                V2(0.200f, 0.050f), V2(0.050f, 0.012f), V2(-0.125f, 0.030f), BackP(rb, 0.460f, 0.035f),
                BackP(rb, 0.720f, -0.020f), BackP(rb, 0.720f, -0.115f), BackP(rb, -0.140f, -0.115f));

            // The crossmember between the plates.
            kit.Slot = FRAME;
            // The 0.42 thickness runs across x under the Side rotation, so the crossmember spans
            // the whole seat width between the plates at ±0.205.
            kit.Plate(new[] { V2(-0.200f, -0.235f), V2(0.200f, -0.235f), V2(0.200f, -0.215f), V2(-0.200f, -0.215f) }, 0.42f, Vector3.zero, Side);

            // The seat pan's front flange.
            kit.RoundedBox(new Vector3(0f, -0.135f, 0.245f), new Vector3(0.39f, 0.17f, 0.016f), 0.005f, Quaternion.AngleAxis(-20f, Vector3.right), 4);

            // The back panel.
            kit.RoundedBox(Back(rb, 0f, 0.310f, -0.090f), new Vector3(0.410f, 0.820f, 0.030f), 0.009f, rb, 4);

            // Rivet lines along the side plates.
            int rivN = rs ? 12 : 7;
            for (int side = -1; side <= 1; side += 2)
            {
                // Just outside the plate position of 0.205, so the heads stand on the plate's
                // face.
                float x = side * 0.2165f;
                // rivN gives 13 heads restocked or 8 stock; the second line uses two fewer, and
                // the vertical line fixes 4, which is 5 heads.
                Rivets(kit, new Vector3(x, -0.235f, -0.25f), new Vector3(x, -0.222f, 0.09f), rivN, 0.0055f);
                Rivets(kit, new Vector3(x, -0.008f, -0.10f), new Vector3(x, -0.014f, 0.17f), rivN - 2, 0.0055f);
                // This line follows the raked back edge, from height -0.08 to 0.66.
                Rivets(kit, Back(rb, x, -0.080f, -0.095f), Back(rb, x, 0.660f, -0.095f), rivN, 0.0055f);
                Rivets(kit, new Vector3(x, -0.200f, -0.05f), new Vector3(x, -0.030f, -0.05f), 4, 0.005f);
            }

            // Backbone and two side members, each carrying three pulleys.
            kit.Slot = METAL;
            // The backbone is METAL and sits behind the back panel, at depth -0.145.
            kit.RoundedBox(Back(rb, 0f, 0.530f, -0.145f), new Vector3(0.100f, 1.340f, 0.055f), 0.008f, rb, 4);
            for (int side = -1; side <= 1; side += 2)
            {
                kit.RoundedBox(Back(rb, side * 0.145f, 0.480f, -0.140f), new Vector3(0.025f, 1.220f, 0.040f), 0.006f, rb, 4);
                // Pulleys at heights 0.05, 0.52 and 0.99 on each side member.
                for (int p = 0; p < 3; p++)
                {
                    Vector3 c = Back(rb, side * 0.145f, 0.050f + p * 0.470f, -0.140f);
                    // Each pulley axis lies along the raked right vector, 0.06 long and centred on
                    // c.
                    kit.Cylinder(c - rb * Vector3.right * 0.030f, c + rb * Vector3.right * 0.030f, 0.018f, 0.018f, 12);
                }
            }
            // The ejection gun tubes up the back.
            kit.Cylinder(Back(rb, 0f, -0.140f, -0.188f), Back(rb, 0f, 0.620f, -0.188f), 0.040f, 0.040f, 18);
            // The gun steps down from radius 0.040 to 0.029 at height 0.62, the shared end point.
            kit.Cylinder(Back(rb, 0f, 0.620f, -0.188f), Back(rb, 0f, 1.160f, -0.188f), 0.029f, 0.029f, 18);
            // jUp is kept because the dark cap below starts there.
            Vector3 jDown = Back(rb, 0.105f, 0.920f, -0.165f), jUp = Back(rb, 0.105f, 1.250f, -0.170f);
            kit.Cylinder(jDown, jUp, 0.024f, 0.024f, 16);
            // DARK covers the head box and the cap.
            kit.Slot = DARK;
            kit.RoundedBox(Back(rb, 0f, 1.120f, -0.085f), new Vector3(0.300f, 0.190f, 0.130f), 0.030f, rb, 4);
            // A short cap, 0.035 long along the raked up axis, tapering from 0.031 to 0.026.
            kit.Cylinder(jUp, jUp + rb * new Vector3(0f, 0.035f, 0f), 0.031f, 0.026f, 16);

            // The cushion. The Mk7's is a separate removable one on a frame; the other is moulded in.
            kit.Slot = CUSHION;
            // The lower back cushion is shared by both variants.
            kit.RoundedBox(Back(rb, 0f, 0.2f, 0.018f), new Vector3(0.34f, 0.36f, 0.055f), 0.024f, rb, 4);
            // The Mk7 gets a narrower upper cushion, two side bolsters and a metal tube on the +x
            // side. The plain version gets one deep cushion with two side rolls.
            if (mk7)
            {
                kit.RoundedBox(Back(rb, 0f, 0.56f, 0.012f), new Vector3(0.26f, 0.38f, 0.055f), 0.024f, rb, 4);
                for (int side = -1; side <= 1; side += 2)
                    kit.RoundedBox(Back(rb, side * 0.135f, 0.68f, -0.005f), new Vector3(0.125f, 0.44f, 0.125f), 0.058f, rb, 4);
                // Switches to METAL for the tube alone.
                kit.Slot = METAL;
                kit.Tube(MeshKit.Curve(new[] {
                    Back(rb, 0.230f, 0.920f, -0.070f), Back(rb, 0.270f, 0.720f, -0.100f),
                    Back(rb, 0.235f, 0.520f, -0.095f), Back(rb, 0.225f, 0.340f, -0.090f) }, 6, false), 0.012f, 10, false);
                // Restores CUSHION so the headrest after the branch draws in the right slot;
                // without it the headrest would come out metal.
                kit.Slot = CUSHION;
            }
            else
            {
                // The non-Mk7 branch never leaves CUSHION, so it needs no reset.
                kit.RoundedBox(Back(rb, 0f, 0.58f, 0f), new Vector3(0.36f, 0.42f, 0.13f), 0.058f, rb, 4);
                for (int side = -1; side <= 1; side += 2)
                    kit.RoundedBox(Back(rb, side * 0.17f, 0.56f, 0.02f), new Vector3(0.075f, 0.36f, 0.11f), 0.035f, rb, 4);
            }
            // The headrest.
            kit.RoundedBox(Back(rb, 0f, 0.925f, 0.002f), new Vector3(0.235f, mk7 ? 0.11f : 0.15f, 0.105f), mk7 ? 0.040f : 0.046f, rb, 4);

            // The seat pads.
            kit.Slot = PAD;
            // Two pads at x ±0.098, in the PAD slot.
            for (int side = -1; side <= 1; side += 2)
                kit.RoundedBox(new Vector3(side * 0.098f, -0.032f, 0.050f), new Vector3(0.178f, 0.074f, 0.400f), 0.036f);

            // The seat pan, the shoulder straps, the lap belt halves and their buckles.
            kit.Slot = PANEL;
            // The pan box takes PANEL. The Web and Buckle calls below then leave the kit on METAL.
            kit.RoundedBox(new Vector3(0f, -0.12f, 0.025f), new Vector3(0.385f, 0.105f, 0.440f), 0.015f);
            for (int side = -1; side <= 1; side += 2)
            {
                // Four-point shoulder straps, so Web curves them. Each runs from ±0.075 at the top
                // out to ±0.105 and back in to ±0.055 at the base.
                Web(kit, rb * Vector3.forward, 0.052f, Back(rb, side * 0.075f, 0.79f, 0.07f), Back(rb, side * 0.095f, 0.62f, 0.078f), Back(rb, side * 0.105f, 0.38f, 0.060f), Back(rb, side * 0.055f, 0.17f, 0.060f));
                Web(kit, Vector3.up, 0.050f, new Vector3(side * 0.197f, 0.012f, -0.130f), new Vector3(side * 0.120f, 0.016f, -0.045f),
                    new Vector3(side * 0.035f, 0.014f, 0.035f));
                Buckle(kit, Back(rb, side * 0.100f, 0.48f, 0.082f), rb);
            }

            // A disc at the belt meeting point, drawn after the loop so it stays METAL.
            kit.Slot = METAL;
            kit.Cylinder(new Vector3(0f, 0.012f, 0.025f), new Vector3(0f, 0.030f, 0.025f), 0.034f, 0.034f, 18);

            // The face-blind handle over the headrest.
            kit.Slot = HANDLE;
            // End points of the face-blind bar, 0.34 apart, standing 0.12 in front of the raked
            // back.
            Vector3 bg0 = Back(rb, -0.170f, 1.090f, 0.120f), bg1 = Back(rb, 0.170f, 1.090f, 0.120f);
            // Three collinear points without Curve make a straight bar; the midpoint only splits
            // it.
            kit.Tube(new[] { bg0, Vector3.Lerp(bg0, bg1, 0.5f), bg1 }, 0.0165f, 10, false);
            // Side arms curve from each bar end back to x ±0.12 behind the headrest.
            for (int s = -1; s <= 1; s += 2) kit.Tube(MeshKit.Curve(new[] { Back(rb, s * 0.170f, 1.090f, 0.120f), Back(rb, s * 0.160f, 1.130f, 0.050f), Back(rb, s * 0.12f, 1.130f, -0.030f) }, 5, false), 0.0115f, 8, false);
            // The Mk7 adds two closed loops in front of the bar, tilted with the back through rb.
            if (mk7)
                for (int s = -1; s <= 1; s += 2) kit.Tube(MeshKit.Curve(Hoop(Back(rb, s * 0.085f, 1.030f, 0.155f), rb * Vector3.right, rb * new Vector3(0f, 0.92f, 0.38f).normalized, 0.058f, 0.075f, 10), 3, true), 0.0095f, 8, true);

            // The seat-pan firing handle between the knees.
            Vector3 neck = new Vector3(0f, 0.018f, 0.245f);
            // The neck is set lower and further forward than on the modern seat; this hoop is
            // 0.058 wide and 0.050 tall.
            kit.Tube(MeshKit.Curve(Hoop(neck, Vector3.right, new Vector3(0f, 0.80f, 0.60f).normalized, 0.058f, 0.050f, 10), 3, true), 0.0115f, 8, true);

            // Leg-restraint lines.
            kit.Slot = WEB;
            // Thin WEB tubes hanging below the front of the pan, mirrored by side.
            for (int side = -1; side <= 1; side += 2)
                kit.Tube(MeshKit.Curve(new[] { new Vector3(side * 0.150f, -0.165f, 0.235f), new Vector3(side * 0.180f, -0.250f, 0.270f), new Vector3(side * 0.140f, -0.300f, 0.190f) }, 5, false), 0.006f, 6, false);

            // Extra plates inside the main ones, at x ±0.178, in front of and below the pan.
            if (mk7)
                SidePlate(kit, FRAME, 0.178f, 0.018f, V2(0.200f, -0.200f), V2(0.340f, -0.255f), V2(0.405f, -0.170f), V2(0.335f, -0.075f), V2(0.250f, -0.060f));

            // The flange, decal offset and rotation all use the same -20 degree tilt.
            kit.Slot = DECAL;
            // The decal takes the flange's -20 degree tilt and sits 0.0098 along the flange's
            // normal from its centre, just past its 0.008 half thickness.
            kit.Decal(new Vector3(0f, -0.135f, 0.245f) + Quaternion.AngleAxis(-20f, Vector3.right) * new Vector3(0f, -0.0128f, 0.0098f), Quaternion.AngleAxis(-20f, Vector3.right), 0.12f, 0.042f);

            // Two motors, one each side, firing backward and outward.
            for (int side = -1; side <= 1; side += 2)
                Nozzle(kit, nozzles, new Vector3(side * 0.110f, -0.235f, -0.13f), new Vector3(side * 0.08f, -1f, -0.22f), 0.68f);
        }

        // -------------------------------------------------------------- World war 2

        static void WorldWar2(MeshKit kit, bool rs, List<KeyValuePair<Vector3, Quaternion>> nozzles)
        {
            // The steepest rake of all the variants, at 20 degrees.
            Quaternion rb = Quaternion.AngleAxis(-20f, Vector3.right);

            // The two back bars, each with a darker strip down its face.
            kit.Slot = METAL;
            // The slot toggles inside the loop: METAL for each bar and FRAME for its strip. It
            // ends on METAL, which is why FRAME is set again after the loop.
            for (int side = -1; side <= 1; side += 2)
            {
                // The bar is 0.062 deep at depth -0.085; the strip sits at -0.052, which is about
                // the bar's front face.
                kit.RoundedBox(Back(rb, side * 0.145f, 0.370f, -0.085f), new Vector3(0.050f, 1.280f, 0.062f), 0.006f, rb, 4);
                kit.Slot = FRAME;
                kit.RoundedBox(Back(rb, side * 0.145f, 0.370f, -0.052f), new Vector3(0.028f, 1.22f, 0.006f), 0.002f, rb, 4);
                kit.Slot = METAL;
            }

            // The head plate and the cross bars between the two back bars.
            kit.Slot = FRAME;
            // The head plate and the cross bars share FRAME.
            kit.RoundedBox(Back(rb, 0f, 0.82f, -0.075f), new Vector3(0.300f, 0.430f, 0.018f), 0.006f, rb, 4);
            // Cross bars at heights 0.10 and 0.46.
            for (int i = 0; i < 2; i++) kit.RoundedBox(Back(rb, 0f, 0.1f + i * 0.36f, -0.085f), new Vector3(0.280f, 0.035f, 0.035f), 0.006f, rb, 4);

            // The arched headrest plate.
            var headrest = new List<Vector2>();
            // The outline starts at the bottom edge and climbs the right side up to where the arch
            // begins.
            headrest.Add(new Vector2(-0.112f, -0.105f));
            headrest.Add(new Vector2(0.112f, -0.105f));
            headrest.Add(new Vector2(0.125f, -0.080f));
            headrest.Add(new Vector2(0.125f, 0.035f));
            // The loop runs i from 1 to 11, steps of 15 degrees, giving only the inner arch
            // points. The end points at 0 and 180 degrees are the explicit corners at ±0.125,
            // 0.035.
            for (int i = 1; i < 12; i++)
            {
                float u = i / 12f * Mathf.PI;
                // The arch is centred at (0, 0.035), 0.125 wide and 0.105 high, so its top, at i
                // of 6, reaches y 0.14.
                headrest.Add(new Vector2(Mathf.Cos(u) * 0.125f, 0.035f + Mathf.Sin(u) * 0.105f));
            }
            headrest.Add(new Vector2(-0.125f, 0.035f)); headrest.Add(new Vector2(-0.125f, -0.080f));
            // Drawn with rb as its rotation, so the outline lies in the plane of the raked back.
            kit.Slot = DARK; kit.Plate(headrest.ToArray(), 0.050f, Back(rb, 0f, 0.840f, -0.045f), rb);

            // The curved seat pan.
            var pan = new Vector3[9];
            // Nine points from the front of the pan (w of 0) to the back (w of 1).
            for (int i = 0; i < 9; i++)
            {
                // The local z here only feeds the cosine; the point's real depth runs from 0.205
                // down to -0.225.
                float w = i / 8f, z = Mathf.Lerp(-0.2f, 1.42f, w);
                // Tracing the ends: at w of 0 the height is -0.055 - 0.145 * 0.45, which is
                // -0.120. At w of 1 the first term drops out and 0.2 * (1 - cos 1.42) lifts the
                // height to about 0.115.
                pan[i] = new Vector3(0f, -0.055f - 0.145f * Mathf.Sin(Mathf.Clamp01(1f - w) * Mathf.PI * 0.5f) * 0.45f + 0.200f * (1f - Mathf.Cos(z)) * w, 0.205f - 0.430f * w);
            }
            // A strap 0.4 wide along the pan curve, with world up as its face direction.
            kit.Slot = PANEL; kit.Strap(MeshKit.Curve(pan, 3, false), Vector3.up, 0.400f, 0.012f);
            SidePlate(kit, PANEL, 0.200f, 0.014f, V2(-0.235f, -0.130f), V2(-0.060f, -0.170f), V2(0.130f, -0.120f),
                V2(0.215f, -0.055f), V2(0.150f, -0.015f), V2(-0.080f, -0.020f), V2(-0.215f, 0.060f));

            // Seat and back cushions.
            kit.Slot = CUSHION;
            kit.RoundedBox(new Vector3(0f, -0.030f, 0.018f), new Vector3(0.375f, 0.070f, 0.385f), 0.032f);
            kit.RoundedBox(Back(rb, 0f, 0.290f, 0.022f), new Vector3(0.325f, 0.520f, 0.050f), 0.024f, rb, 4);

            // Cushion studs.
            kit.Slot = METAL;
            for (int side = -1; side <= 1; side += 2)
                { kit.Sphere(Back(rb, side * 0.075f, 0.510f, 0.050f), 0.0090f, 8); kit.Sphere(Back(rb, side * 0.075f, 0.090f, 0.050f), 0.0090f, 8); }

            // Crossed shoulder straps, lap belt halves, the side rails and the foot stirrups.
            for (int side = -1; side <= 1; side += 2)
            {
                // The lower two points use -side, so each shoulder strap crosses to the opposite
                // side going down.
                Web(kit, rb * Vector3.forward, 0.050f, Back(rb, side * 0.120f, 0.620f, -0.020f), Back(rb, side * 0.070f, 0.530f, 0.058f), Back(rb, -side * 0.090f, 0.280f, 0.056f), Back(rb, -side * 0.150f, 0.070f, 0.055f));
                Web(kit, Vector3.up, 0.050f, new Vector3(side * 0.200f, 0.012f, -0.100f), new Vector3(side * 0.130f, 0.012f, 0.000f), new Vector3(side * 0.035f, 0.012f, 0.060f));
                // DARK covers the side rail and stirrup; METAL at the end of the loop covers the
                // brace. The next iteration's Web sets WEB again.
                kit.Slot = DARK;
                float rx = side * 0.235f;
                // The side rail is a six-point curve at x ±0.235 that arches over the front of the
                // seat.
                kit.Tube(MeshKit.Curve(new[] { new Vector3(rx, -0.110f, 0.030f), new Vector3(rx, 0.090f, 0.020f), new Vector3(rx, 0.175f, 0.080f), new Vector3(rx, 0.160f, 0.200f), new Vector3(rx, -0.030f, 0.260f), new Vector3(rx, -0.120f, 0.270f) }, 6, false), 0.0135f, 10, false);
                float sx = side * 0.075f, sx2 = side * 0.190f;
                // The stirrup's four corners: the inner top, inner bottom, outer bottom and outer
                // top.
                Vector3[] stirrup = { new Vector3(sx, -0.150f, 0.220f), new Vector3(sx, -0.265f, 0.470f), new Vector3(sx2, -0.265f, 0.470f), new Vector3(sx2, -0.150f, 0.220f) };
                kit.Tube(new[] { stirrup[0], stirrup[1] }, 0.0115f, 8, false); kit.Tube(new[] { stirrup[1], stirrup[2] }, 0.0115f, 8, false); kit.Tube(new[] { stirrup[2], stirrup[3] }, 0.0115f, 8);
                // Spheres with the tube radius of 0.0115 sit on the two bottom corners where the
                // segments meet.
                kit.Sphere(stirrup[1], 0.0115f, 8); kit.Sphere(stirrup[2], 0.0115f, 8);
                kit.Tube(new[] { new Vector3(sx, -0.225f, 0.385f), new Vector3(sx2, -0.225f, 0.385f) }, 0.0090f, 8);
                kit.Tube(new[] { new Vector3(sx, -0.185f, 0.300f), new Vector3(sx2, -0.185f, 0.300f) }, 0.0090f, 8);
                kit.Slot = METAL;
                // A brace from the pan to the bottom of each back bar.
                kit.Tube(new[] { new Vector3(side * 0.130f, -0.100f, 0.100f), Back(rb, side * 0.145f, -0.170f, -0.070f) }, 0.0120f, 10, false);
            }

            // The gun tube behind the back, with its collars.
            kit.Slot = METAL;
            Vector3 tA = Back(rb, 0f, -0.270f, -0.105f), tB = Back(rb, 0f, 0.740f, -0.105f);
            // The gun tube tapers from 0.036 at the bottom to 0.030 at the top. Its bottom point
            // tA is also where the nozzle is placed below.
            kit.Cylinder(tA, tB, 0.036f, 0.030f, 18, true, true);
            kit.Slot = TRIM;
            // Collars at heights -0.14, 0.17 and 0.48. Each is 0.016 long with radius 0.043, wider
            // than the tube.
            for (int i = 0; i < 3; i++) { Vector3 c = Back(rb, 0f, -0.14f + i * 0.31f, -0.105f); kit.Cylinder(c, c + rb * new Vector3(0f, 0.016f, 0f), 0.043f, 0.043f, 18); }

            // The firing lever beside the seat.
            kit.Slot = WARN;
            // The lever is on the +x side; the ball at the top of the stem is drawn next.
            Vector3 grip = new Vector3(0.232f, 0.030f, -0.030f), stem = grip + new Vector3(0.012f, 0.110f, 0.055f);
            kit.Cylinder(grip, stem, 0.0075f, 0.0065f, 8);
            kit.Sphere(stem, 0.0170f, 12);

            // The rivet line down each side of the pan.
            int rvn = rs ? 8 : 4;
            for (int side = -1; side <= 1; side += 2)
                Rivets(kit, new Vector3(side * 0.2085f, -0.130f, -0.160f), new Vector3(side * 0.2085f, -0.090f, 0.140f), rvn, 0.0050f);

            // The throat matches the gun tube's bottom point. The exhaust (0, -1, -0.05) is turned
            // by rb, so it follows the rake.
            Nozzle(kit, nozzles, Back(rb, 0f, -0.270f, -0.105f), rb * new Vector3(0f, -1f, -0.05f), 0.70f);
        }

        // -------------------------------------------------------------- US-16E

        static void US16E(MeshKit kit, bool rs, List<KeyValuePair<Vector3, Quaternion>> nozzles)
        {
            // A 16 degree rake.
            Quaternion rb = Quaternion.AngleAxis(-16f, Vector3.right);

            SidePlate(kit, FRAME, 0.205f, 0.024f,
                V2(-0.300f, -0.235f), V2(0.110f, -0.235f), V2(0.270f, -0.190f), V2(0.325f, -0.075f),
                V2(0.285f, -0.015f), V2(0.130f, -0.015f), V2(-0.080f, -0.030f), BackP(rb, 0.330f, 0.012f),
                BackP(rb, 0.550f, -0.040f), BackP(rb, 0.550f, -0.115f), BackP(rb, -0.120f, -0.115f));
            // The inset panel is thicker than the frame plate (0.029 against 0.024).
            SidePlate(kit, PANEL, 0.205f, 0.029f,
                V2(-0.210f, -0.200f), V2(0.080f, -0.200f), V2(0.130f, -0.080f), V2(-0.210f, -0.080f));

            // The skirt crossmember and the back frame.
            kit.Slot = FRAME;
            // A wide skirt box under the seat cushions.
            kit.RoundedBox(new Vector3(0f, -0.100f, 0.020f), new Vector3(0.39f, 0.120f, 0.430f), 0.012f);
            kit.RoundedBox(Back(rb, 0f, 0.420f, -0.085f), new Vector3(0.340f, 1.000f, 0.075f), 0.012f, rb, 4);

            // The seat cushions.
            kit.Slot = CUSHION;
            // Split cushions at x ±0.098, each 0.18 wide.
            for (int side = -1; side <= 1; side += 2)
                kit.RoundedBox(new Vector3(side * 0.098f, -0.022f, 0.055f), new Vector3(0.180f, 0.066f, 0.450f), 0.032f);

            // The back cushion.
            kit.Slot = CUSHION;
            kit.RoundedBox(Back(rb, 0f, 0.300f, 0.018f), new Vector3(0.330f, 0.580f, 0.052f), 0.024f, rb, 4);

            // The headbox and its top strip.
            kit.Slot = FRAME;
            // The headbox is wider (0.43) than the back frame (0.34).
            kit.RoundedBox(Back(rb, 0f, 0.990f, -0.050f), new Vector3(0.430f, 0.300f, 0.170f), 0.020f, rb, 4);
            kit.Slot = PANEL;
            kit.RoundedBox(Back(rb, 0f, 1.150f, -0.055f), new Vector3(0.390f, 0.025f, 0.135f), 0.006f, rb, 4);

            // The two round head pads.
            kit.Slot = CUSHION;
            for (int c = -1; c <= 1; c += 2)
            {
                // The three depths are -0.025, 0.030 and 0.050, so the straight part is 0.055 deep
                // and the tapered face 0.020.
                Vector3 padBack = Back(rb, c * 0.105f, 0.820f, -0.025f);
                Vector3 padMid = Back(rb, c * 0.105f, 0.820f, 0.030f);
                Vector3 padFace = Back(rb, c * 0.105f, 0.820f, 0.050f);
                // The flags differ from the second piece, which reverses them.
                kit.Cylinder(padBack, padMid, 0.085f, 0.085f, 24, true, false);
                // Both pieces share padMid, so the pad reads as one shape: a straight back and a
                // face tapering from 0.085 to 0.066.
                kit.Cylinder(padMid, padFace, 0.085f, 0.066f, 24, false, true);
            }
            // The warning triangle on the headbox.
            kit.Slot = WARN;
            // The triangle is 0.036 across, with its apex pointing down, and sits on the headbox
            // face through rb.
            kit.Plate(new[] { V2(-0.018f, 0.018f), V2(0.018f, 0.018f), V2(0.000f, -0.018f) }, 0.004f, Back(rb, 0f, 1.030f, 0.038f), rb);
            // The gun tube beside the back frame.
            kit.Slot = METAL;
            // The gun tube is on the +x side, 0.4 tall along the rake.
            Vector3 nc0 = Back(rb, 0.200f, 0.560f, -0.130f), nc1 = Back(rb, 0.200f, 0.960f, -0.135f);
            kit.Cylinder(nc0, nc1, 0.030f, 0.030f, 18);

            // Shoulder straps, lap belt halves and the row of studs on the front of the pan.
            for (int side = -1; side <= 1; side += 2)
            {
                // Straight three-point straps, curved by Web, narrowing toward ±0.055 at the base.
                Web(kit, rb * Vector3.forward, 0.050f, Back(rb, side * 0.090f, 0.700f, 0.050f), Back(rb, side * 0.100f, 0.500f, 0.052f), Back(rb, side * 0.055f, 0.130f, 0.052f));
                Web(kit, Vector3.up, 0.048f, new Vector3(side * 0.190f, 0.018f, -0.120f), new Vector3(side * 0.110f, 0.018f, -0.040f), new Vector3(side * 0.025f, 0.018f, 0.020f));
                kit.Slot = TRIM;
                // TRIM is set inside the loop and the next Web resets it. Three studs per side sit
                // at x offsets 0.055, 0.110 and 0.165, each running 0.080 forward and dipping
                // 0.014.
                for (int i = 0; i < 3; i++) { Vector3 c = new Vector3(side * (0.055f + i * 0.055f), -0.225f, 0.170f); kit.Cylinder(c, c + new Vector3(0f, -0.014f, 0.080f), 0.017f, 0.017f, 10); }
            }

            // The belt release.
            kit.Slot = METAL;
            // The belt release is drawn after the loop, so it is set to METAL explicitly.
            kit.Cylinder(new Vector3(0f, 0.012f, 0f), new Vector3(0f, 0.026f, 0f), 0.036f, 0.036f, 18);

            // The firing handle loop between the knees.
            kit.Slot = WARN;
            Vector3 neck = new Vector3(0f, 0.070f, 0.170f);
            // A narrow, tall loop: 0.035 wide and 0.075 tall.
            kit.Tube(MeshKit.Curve(Hoop(neck, Vector3.right, new Vector3(0f, 0.96f, 0.28f).normalized, 0.035f, 0.075f, 10), 3, true), 0.0075f, 8, true);

            // One motor, centred under the pan.
            Nozzle(kit, nozzles, new Vector3(0f, -0.235f, -0.090f), new Vector3(0f, -1f, -0.20f), 0.72f);
        }

        // -------------------------------------------------------------------- K-36

        static void K36(MeshKit kit, bool rs, List<KeyValuePair<Vector3, Quaternion>> nozzles)
        {
            // A 15 degree rake.
            Quaternion rb = Quaternion.AngleAxis(-15f, Vector3.right);

            SidePlate(kit, FRAME, 0.205f, 0.024f,
                V2(-0.290f, -0.250f), V2(0.130f, -0.250f), V2(0.270f, -0.190f), V2(0.300f, -0.030f),
                V2(0.230f, 0.075f), V2(0.130f, 0.025f), V2(-0.140f, 0.025f), BackP(rb, 0.620f, 0.010f),
                BackP(rb, 0.780f, -0.030f), BackP(rb, 0.780f, -0.120f), BackP(rb, -0.110f, -0.120f));

            // The seat bucket and the back frame.
            kit.Slot = FRAME;
            // The seat bucket is a deep box (0.2 tall) under the cushions.
            kit.RoundedBox(new Vector3(0f, -0.130f, 0.015f), new Vector3(0.390f, 0.200f, 0.420f), 0.014f);
            kit.RoundedBox(Back(rb, 0f, 0.480f, -0.085f), new Vector3(0.380f, 1.120f, 0.075f), 0.018f, rb, 4);

            // The seat cushions.
            kit.Slot = CUSHION;
            for (int side = -1; side <= 1; side += 2)
                kit.RoundedBox(new Vector3(side * 0.098f, -0.022f, 0.035f), new Vector3(0.178f, 0.070f, 0.400f), 0.035f);

            // The back cushion with its rounded top.
            var backCushion = new List<Vector2>();
            // The cushion outline runs bottom left, bottom right, then up the right side to 0.2.
            backCushion.Add(new Vector2(-0.165f, -0.360f)); backCushion.Add(new Vector2(0.165f, -0.360f)); backCushion.Add(new Vector2(0.175f, 0.200f));
            // Unlike the WW2 headrest, i goes from 0 to 12 inclusive, so both arch ends are
            // included. The arch runs from (0.145, 0.36) over (0, 0.48) to (-0.145, 0.36).
            for (int i = 0; i <= 12; i++) { float u = i / 12f * Mathf.PI; backCushion.Add(new Vector2(Mathf.Cos(u) * 0.145f, 0.360f + Mathf.Sin(u) * 0.120f)); }
            backCushion.Add(new Vector2(-0.175f, 0.200f));
            // rb is the plate rotation, so the outline lies in the raked back plane.
            kit.Slot = CUSHION; kit.Plate(backCushion.ToArray(), 0.055f, Back(rb, 0f, 0.420f, 0.018f), rb);

            // The warning tag on the back cushion.
            kit.Slot = WARN;
            // A thin warning tag on the cushion's face.
            kit.RoundedBox(Back(rb, 0f, 0.560f, 0.052f), new Vector3(0.120f, 0.09f, 0.006f), 0.002f, rb, 4);

            // The shoulder bolsters, the harness cables and the lap belt halves.
            kit.Slot = DARK;
            // The slot runs DARK for the bolster, METAL for the cable, WEB for the lap belt, then
            // DARK again. The next iteration's bolster therefore starts in DARK.
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 ca = Back(rb, side * 0.205f, 0.720f, -0.075f);
                // Each bolster is 0.15 long along the raked forward axis and widens from 0.048 to
                // 0.052.
                kit.Cylinder(ca, ca + rb * new Vector3(0f, 0f, 0.150f), 0.048f, 0.052f, 20);
                kit.Slot = METAL;
                kit.Tube(MeshKit.Curve(new[] { Back(rb, side * 0.120f, 0.760f, 0.055f), Back(rb, side * 0.070f, 0.560f, 0.066f), Back(rb, side * 0.075f, 0.300f, 0.055f) }, 5, false), 0.005f, 6, false);
                Web(kit, Vector3.up, 0.044f, new Vector3(side * 0.195f, 0.017f, -0.110f), new Vector3(side * 0.100f, 0.017f, -0.020f), new Vector3(side * 0.025f, 0.017f, 0.040f));
                kit.Slot = DARK;
            }

            // The belt release.
            kit.Slot = TRIM;
            // The release is tilted 10 degrees about x.
            kit.RoundedBox(new Vector3(0f, 0.022f, 0.130f), new Vector3(0.050f, 0.012f, 0.120f), 0.003f, Quaternion.AngleAxis(-10f, Vector3.right), 4);

            // The firing handle loop between the knees.
            kit.Slot = WARN;
            Vector3 neck = new Vector3(0f, 0.065f, 0.195f);
            // The hoop is nearly round: 0.050 wide and 0.052 tall.
            kit.Tube(MeshKit.Curve(Hoop(neck, Vector3.right, new Vector3(0f, 0.90f, 0.42f).normalized, 0.050f, 0.052f, 10), 3, true), 0.0095f, 8, true);

            // Two motors mirrored at x ±0.09, each exhausting outward by 0.05 in x. The left one
            // is listed first.
            Nozzle(kit, nozzles, new Vector3(-0.090f, -0.250f, -0.100f), new Vector3(-0.05f, -1f, -0.20f), 0.66f);
            Nozzle(kit, nozzles, new Vector3(0.090f, -0.250f, -0.100f), new Vector3(0.05f, -1f, -0.20f), 0.66f);
        }

        // -------------------------------------------------------------- Soviet KM-1

        static void KM1(MeshKit kit, bool rs, List<KeyValuePair<Vector3, Quaternion>> nozzles)
        {
            // A 14 degree rake.
            Quaternion rb = Quaternion.AngleAxis(-14f, Vector3.right);

            // The back plate.
            var turtle = new[] { new Vector2(-0.160f, -0.020f), new Vector2(0.160f, -0.020f), new Vector2(0.200f, 0.050f),
                                 new Vector2(0.235f, 0.420f), new Vector2(0.215f, 0.600f), new Vector2(0.155f, 0.660f),
                                 new Vector2(-0.155f, 0.660f), new Vector2(-0.215f, 0.600f), new Vector2(-0.235f, 0.420f), new Vector2(-0.200f, 0.050f) };
            // The flange straps below are drawn directly with Strap, so they stay in the FRAME slot.
            kit.Slot = FRAME; kit.Plate(turtle, 0.024f, Back(rb, 0f, 0.200f, 0f), rb);

            // The side flanges along the back plate's edges.
            for (int s = -1; s <= 1; s += 2)
                kit.Strap(new[]{ Back(rb, s * 0.205f, 0.200f, 0.018f), Back(rb, s * 0.232f, 0.600f, 0.018f), Back(rb, s * 0.212f, 0.800f, 0.018f) }, rb * Vector3.right * s, 0.045f, 0.012f);

            // The back panel, the headrest and the back cushion.
            kit.Slot = PANEL;
            // The panel sits on the back plate's face, raked with it.
            kit.RoundedBox(Back(rb, 0f, 0.550f, 0.016f), new Vector3(0.210f, 0.320f, 0.012f), 0.008f, rb, 4);
            kit.Slot = CUSHION;
            // The headrest at height 0.91, then the back cushion at 0.28.
            kit.RoundedBox(Back(rb, 0f, 0.910f, 0.018f), new Vector3(0.300f, 0.170f, 0.075f), 0.035f, rb, 4);
            kit.RoundedBox(Back(rb, 0f, 0.280f, 0.022f), new Vector3(0.280f, 0.300f, 0.050f), 0.022f, rb, 4);

            // The cross tube behind the back, the gun tube and the two rails.
            kit.Slot = METAL;
            // The cross tube spans x ±0.235, matching the back plate's widest points.
            kit.Tube(new[] { Back(rb, -0.235f, 0.140f, -0.015f), Back(rb, 0.235f, 0.140f, -0.015f) }, 0.015f, 12);
            // The gun tube's bottom end at height -0.2 is the throat used by the nozzle at the
            // end.
            kit.Cylinder(Back(rb, 0f, -0.200f, -0.075f), Back(rb, 0f, 1.030f, -0.075f), 0.034f, 0.034f, 18);
            // Rails at x ±0.125.
            for (int side = -1; side <= 1; side += 2)
                kit.RoundedBox(Back(rb, side * 0.125f, 0.420f, -0.060f), new Vector3(0.028f, 1.150f, 0.040f), 0.006f, rb, 4);

            // The side plates framing the seat pan.
            SidePlate(kit, FRAME, 0.205f, 0.020f,
                V2(-0.170f, -0.200f), V2(0.130f, -0.200f), V2(0.290f, -0.115f), V2(0.335f, 0.010f),
                V2(0.270f, 0.030f), V2(0.180f, -0.010f), V2(-0.130f, 0.020f));
            // The seat pan.
            kit.Slot = FRAME; kit.RoundedBox(new Vector3(0f, -0.105f, 0.030f), new Vector3(0.390f, 0.050f, 0.390f), 0.008f);

            // The seat cushion.
            kit.Slot = CUSHION; kit.RoundedBox(new Vector3(0f, -0.040f, 0.030f), new Vector3(0.360f, 0.075f, 0.370f), 0.024f);

            // The lap belt halves.
            Web(kit, Vector3.up, 0.042f, new Vector3(-0.120f, 0.004f, -0.090f), new Vector3(-0.030f, 0.008f, 0.040f), new Vector3(0.000f, 0.008f, 0.130f));
            // This is the mirror of the belt above; the two halves meet at (0, 0.008, 0.13).
            Web(kit, Vector3.up, 0.042f, new Vector3(0.120f, 0.004f, -0.090f), new Vector3(0.030f, 0.008f, 0.040f), new Vector3(0.000f, 0.008f, 0.130f));

            // The belt buckle.
            kit.Slot = TRIM;
            // The buckle sits between the belt ends, at z 0.085.
            kit.RoundedBox(new Vector3(0f, 0.012f, 0.085f), new Vector3(0.042f, 0.012f, 0.032f), 0.003f);

            // The leg rods, the foot rests and their guards.
            for (int s = -1; s <= 1; s += 2)
            {
                // Each part here sets its own slot, so the loop does not depend on the slot left
                // from the last iteration.
                float rx = s * 0.125f;
                kit.Slot = METAL;
                // Leg rods run down and forward from the pan front to the foot rest.
                kit.Tube(new[]{ new Vector3(rx, -0.140f, 0.200f), new Vector3(rx, -0.285f, 0.400f) }, 0.014f, 10);
                // Foot rests tilted -18 degrees about x.
                kit.Slot = PANEL; kit.RoundedBox(new Vector3(rx, -0.305f, 0.450f), new Vector3(0.115f, 0.030f, 0.15f), 0.008f, Quaternion.AngleAxis(-18f, Vector3.right), 4);
                // The guard plates use Side, so their V2 points are depth and height. They sit at
                // x ±0.185, 0.06 outside the rod.
                kit.Slot = FRAME; kit.Plate(new[] { V2(0.385f, -0.310f), V2(0.525f, -0.355f), V2(0.525f, -0.285f), V2(0.430f, -0.230f) }, 0.012f, new Vector3(rx + s * 0.06f, 0f, 0f), Side);
                // A WEB strip on each foot rest, with the same tilt.
                kit.Slot = WEB; kit.RoundedBox(new Vector3(rx, -0.285f, 0.470f), new Vector3(0.090f, 0.012f, 0.030f), 0.003f, Quaternion.AngleAxis(-18f, Vector3.right), 4);
            }

            // WARN covers the firing loop between the knees.
            kit.Slot = WARN;
            // The loop is 0.052 wide and 0.040 tall.
            kit.Tube(MeshKit.Curve(Hoop(new Vector3(0f, 0.040f, 0.225f), Vector3.right, new Vector3(0f, 0.80f, 0.60f).normalized, 0.052f, 0.040f, 10), 3, true), 0.009f, 8, true);

            // The throat is the gun tube's bottom point, and the exhaust follows the rake.
            Nozzle(kit, nozzles, Back(rb, 0f, -0.200f, -0.075f), rb * new Vector3(0f, -1f, -0.06f), 0.74f);
        }

        // ---------------------------------------------------------------- He 219A

        static void He219(MeshKit kit, bool rs, List<KeyValuePair<Vector3, Quaternion>> nozzles)
        {
            // A 13 degree rake, the same as the modern seat.
            Quaternion rb = Quaternion.AngleAxis(-13f, Vector3.right);

            // The last five outline points climb the back to 1.04, which gives this seat the
            // tallest plate.
            SidePlate(kit, FRAME, 0.210f, 0.022f,
                V2(-0.265f, -0.200f), V2(0.130f, -0.200f), V2(0.235f, -0.110f), V2(0.240f, 0.015f),
                V2(0.135f, 0.045f), V2(-0.115f, 0.075f), BackP(rb, 0.720f, 0.060f), BackP(rb, 1.000f, 0.020f),
                BackP(rb, 1.040f, -0.050f), BackP(rb, 1.000f, -0.100f), BackP(rb, -0.080f, -0.100f));

            // The pan tray's lower edge.
            kit.Slot = FRAME;
            // A wide box, 0.41 across, under the cushion.
            kit.RoundedBox(new Vector3(0f, -0.145f, 0f), new Vector3(0.410f, 0.110f, 0.400f), 0.012f);

            // The back plate and the rivet lines along the plates.
            kit.Slot = FRAME;
            kit.RoundedBox(Back(rb, 0f, 0.460f, -0.085f), new Vector3(0.410f, 1.080f, 0.024f), 0.008f, rb, 4);
            // 17 heads per line restocked and 10 stock. The second line has two fewer, and the pan
            // line has 8 or 5.
            int rivn = rs ? 16 : 9;
            for (int s = -1; s <= 1; s += 2)
            {
                // Just outside the 0.210 plate position.
                float x = s * 0.2215f;
                // The rear rivet line follows the raked back, from height -0.03 to 0.97.
                Rivets(kit, Back(rb, x, -0.030f, -0.088f), Back(rb, x, 0.970f, -0.088f), rivn, 0.0055f);
                Rivets(kit, Back(rb, x, 0.100f, 0.040f), Back(rb, x, 0.960f, 0.012f), rivn - 2, 0.0055f);
                Rivets(kit, new Vector3(x, -0.183f, -0.21f), new Vector3(x, -0.183f, 0.11f), rs ? 7 : 4, 0.0055f);
            }

            // The seat, back and head cushions.
            kit.Slot = CUSHION;  kit.RoundedBox(new Vector3(0f, -0.040f, 0.015f), new Vector3(0.385f, 0.110f, 0.400f), 0.050f);
            kit.Slot = CUSHION;
            // The back cushion and head cushion are both raked with rb.
            kit.RoundedBox(Back(rb, 0f, 0.310f, 0.012f), new Vector3(0.360f, 0.560f, 0.075f), 0.035f, rb, 4);
            kit.RoundedBox(Back(rb, 0f, 0.870f, 0.0f), new Vector3(0.300f, 0.260f, 0.095f), 0.046f, rb, 4);

            // The gun cylinder on the starboard side, with two collars.
            kit.Slot = METAL;
            // The gun cylinder sits on the +x side, outside the back at x 0.262.
            Vector3 gun0 = Back(rb, 0.262f, 0.05f, -0.055f), gun1 = Back(rb, 0.262f, 0.84f, -0.055f);
            kit.Cylinder(gun0, gun1, 0.033f, 0.033f, 18);
            kit.Slot = TRIM;
            // The collars sit a quarter and three quarters of the way along the gun. Each is 0.022
            // long with radius 0.040, wider than the gun's 0.033.
            for (int i = 0; i < 2; i++) { var c = Vector3.Lerp(gun0, gun1, 0.25f + i * 0.5f); kit.Cylinder(c, c + rb * new Vector3(0f, 0.022f, 0f), 0.040f, 0.040f, 18); }

            // The guide rail up the back.
            kit.Slot = METAL;
            // The guide rail runs behind the back plate, at depth -0.122.
            kit.RoundedBox(Back(rb, 0f, 0.500f, -0.122f), new Vector3(0.090f, 1.180f, 0.050f), 0.008f, rb, 4);

            // Shoulder straps and the lap belt.
            for (int s = -1; s <= 1; s += 2)
                Web(kit, rb * Vector3.forward, 0.050f, Back(rb, s * 0.100f, 0.720f, 0.052f), Back(rb, s * 0.110f, 0.450f, 0.056f), Back(rb, s * 0.120f, 0.100f, 0.054f));
            // A single five-point strap across the whole lap, symmetric about x of 0.
            Web(kit, Vector3.up, 0.052f, new Vector3(-0.205f, 0.020f, -0.090f), new Vector3(-0.100f, 0.022f, -0.020f), new Vector3(0f, 0.022f, 0.010f),
                new Vector3(0.100f, 0.022f, -0.020f), new Vector3(0.205f, 0.020f, -0.090f));

            // The belt buckle.
            kit.Slot = METAL; kit.RoundedBox(new Vector3(0f, 0.026f, 0.012f), new Vector3(0.060f, 0.014f, 0.042f), 0.004f);

            // The firing lever on the port side.
            kit.Slot = WARN;
            // The lever is on the -x side, a mirror of the WW2 lever's placement.
            Vector3 grip = new Vector3(-0.225f, 0.020f, 0.030f), stem = grip + new Vector3(-0.014f, 0.105f, 0.055f);
            kit.Cylinder(grip, stem, 0.0075f, 0.0065f, 8);
            // A ball at the top of the stem, with radius 0.017.
            kit.Sphere(stem, 0.017f, 12);

            // The throat sits 0.02 below the gun's lower end on the same line. The exhaust leans
            // toward +x and backward, and rb tilts it with the rake.
            Nozzle(kit, nozzles, Back(rb, 0.262f, 0.03f, -0.055f), rb * new Vector3(0.06f, -1f, -0.08f), 0.62f);
        }
    }
}
