/*
 * Holds a fixed catalogue of seat variants built once in the static constructor, each grouped
 * under an era id. Make fills the canopy and flame colours from the era and, when no ReStock
 * palette is given, derives one from the stock palette through Re. Lookups go through Get, which
 * maps retired ids and falls back to the first entry, or ForEra, which filters by era. SeatTheme
 * decides which of a variant's two palettes applies, and SeatModelResult carries a built seat's
 * root and nozzle transforms.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// One seat/parachute/flame look, grouped by era: a stock and a ReStock
    /// palette, the canopy colours and gore count, the parachute part to use
    /// and the ejection flame colours and size.
    /// </summary>
    public class SeatVariant
    {
        /// <summary>
        /// Alpha is always 1, so every colour built here is opaque.
        /// </summary>
        static Color C(float r, float g, float b) { return new Color(r, g, b, 1f); }

        /// <summary>
        /// The dark colour is fixed for every stock palette; only the other seven colours and the
        /// two gloss values vary.
        /// </summary>
        static SeatPalette P(Color frame, Color panel, Color cushion, Color metal, Color accent, Color web, Color warn,
            float fg, float mg)
        {
            return new SeatPalette
            {
                frame = frame, panel = panel, cushion = cushion, metal = metal, accent = accent,
                dark = C(0.05f, 0.05f, 0.052f), webbing = web, warning = warn,
                frameGloss = fg, metalGloss = mg
            };
        }

        /// <summary>The ReStock dressing derived from a stock palette: darker colours and more gloss.</summary>
        static SeatPalette Re(SeatPalette p)
        {
            // With the US16E stock frame (0.25, 0.255, 0.27) the ReStock frame becomes about
            // (0.145, 0.148, 0.157), frame gloss rises from 0.24 to 0.31, and metal gloss from
            // 0.42 to 0.64.
            return new SeatPalette
            {
                frame = p.frame * 0.58f,
                panel = p.panel * 0.76f,
                cushion = p.cushion * 0.72f,
                metal = p.metal * 0.8f,
                accent = p.accent * 0.82f,
                dark = C(0.028f, 0.028f, 0.03f),
                webbing = p.webbing * 0.72f,
                warning = p.warning * 0.86f,
                frameGloss = p.frameGloss + 0.07f,
                metalGloss = p.metalGloss + 0.22f
            };
        }

        public string id, era, title;
        public SeatPalette stock;
        public SeatPalette restock;

        // Parachute canopy
        public Color chuteA, chuteB;

        // Ejection flame
        public Color flameCore, flameMid, flameOuter;
        /// <summary>
        /// Defaults that Make overwrites, so every catalogued variant ends up with era-specific
        /// flame sizes.
        /// </summary>
        public float flameLength = 1f, flameWidth = 1f;
        public int gores = 16;
        /// <summary>
        /// Holds a part name; each catalogue entry sets it to parachuteSingle, parachuteRadial or
        /// parachuteLarge.
        /// </summary>
        public string chutePart = "parachuteSingle";

        /// <summary>
        /// Any era other than modern or coldwar takes the last branch, so an unknown era gets the
        /// World War II canopy and flame.
        /// </summary>
        static SeatVariant Make(string id, string era, string title, string chute, int gores,
            SeatPalette stock, SeatPalette restock = null)
        {
            var v = new SeatVariant { id = id, era = era, title = title, chutePart = chute, gores = gores,
                stock = stock, restock = restock ?? Re(stock) };
            if (era == "modern") {
                v.chuteA = C(0.92f, 0.46f, 0.08f); v.chuteB = C(0.94f, 0.94f, 0.9f);
                v.flameCore = C(1f, 0.96f, 0.86f); v.flameMid = C(1f, 0.7f, 0.28f); v.flameOuter = C(1f, 0.34f, 0.07f);
                v.flameLength = 1.05f; v.flameWidth = 0.92f;
            } else if (era == "coldwar") {
                v.chuteA = C(0.95f, 0.45f, 0.08f); v.chuteB = C(0.95f, 0.94f, 0.9f);
                v.flameCore = C(1f, 0.9f, 0.66f); v.flameMid = C(1f, 0.56f, 0.15f); v.flameOuter = C(1f, 0.25f, 0.04f);
                v.flameLength = 1.2f; v.flameWidth = 1.05f;
            } else {
                v.chuteA = C(0.86f, 0.83f, 0.7f); v.chuteB = C(0.76f, 0.72f, 0.58f);
                v.flameCore = C(1f, 0.82f, 0.5f); v.flameMid = C(1f, 0.46f, 0.11f); v.flameOuter = C(0.9f, 0.2f, 0.04f);
                v.flameLength = 0.55f; v.flameWidth = 1.15f;
            }
            return v;
        }

        /// <summary>
        /// Parallel to EraTitles by index: EraIds[1] is coldwar and EraTitles[1] is Cold War.
        /// </summary>
        public static readonly string[] EraIds = { "modern", "coldwar", "ww2" };
        public static readonly string[] EraTitles = { "Modern", "Cold War", "World War II" };

        /// <summary>
        /// Insertion order matters: All[0], the modern ACES II entry, is the fallback for unknown
        /// ids.
        /// </summary>
        public static readonly List<SeatVariant> All;

        static SeatVariant()
        {
            var all = new List<SeatVariant>();
            // Modern
            all.Add(Make("modern", "modern", "ACES II", "parachuteRadial", 20,
                P(C(0.6f, 0.62f, 0.62f), C(0.4f, 0.42f, 0.43f), C(0.3f, 0.32f, 0.31f), C(0.27f, 0.28f, 0.3f),
                    C(0.95f, 0.5f, 0.1f), C(0.2f, 0.25f, 0.21f), C(0.95f, 0.72f, 0.12f), 0.28f, 0.45f),
                P(C(0.31f, 0.32f, 0.34f), C(0.7f, 0.68f, 0.61f), C(0.15f, 0.165f, 0.17f), C(0.22f, 0.225f, 0.24f),
                    C(0.78f, 0.36f, 0.075f), C(0.12f, 0.14f, 0.13f), C(0.82f, 0.6f, 0.1f), 0.36f, 0.7f)));
            all.Add(Make("us16e", "modern", "Martin-Baker US16E", "parachuteRadial", 20,
                P(C(0.25f, 0.255f, 0.27f), C(0.33f, 0.34f, 0.36f), C(0.17f, 0.175f, 0.19f), C(0.30f, 0.31f, 0.33f),
                    C(0.28f, 0.52f, 0.62f), C(0.08f, 0.085f, 0.09f), C(0.95f, 0.72f, 0.10f), 0.24f, 0.42f),
                null));
            all.Add(Make("k36", "modern", "Zvezda K-36D", "parachuteLarge", 18,
                P(C(0.31f, 0.34f, 0.33f), C(0.36f, 0.40f, 0.36f), C(0.34f, 0.43f, 0.31f), C(0.25f, 0.26f, 0.27f),
                    C(0.92f, 0.40f, 0.08f), C(0.58f, 0.58f, 0.52f), C(0.78f, 0.12f, 0.10f), 0.26f, 0.42f),
                null));
            // Cold War
            all.Add(Make("coldwar", "coldwar", "Martin-Baker Mk 4/5", "parachuteSingle", 16,
                P(C(0.25f, 0.265f, 0.275f), C(0.34f, 0.36f, 0.32f), C(0.66f, 0.58f, 0.42f), C(0.3f, 0.31f, 0.32f),
                    C(0.9f, 0.62f, 0.12f), C(0.47f, 0.42f, 0.27f), C(0.95f, 0.72f, 0.1f), 0.34f, 0.42f),
                P(C(0.17f, 0.18f, 0.19f), C(0.26f, 0.28f, 0.25f), C(0.47f, 0.42f, 0.31f), C(0.24f, 0.25f, 0.26f),
                    C(0.72f, 0.46f, 0.09f), C(0.31f, 0.28f, 0.18f), C(0.8f, 0.58f, 0.09f), 0.38f, 0.66f)));
            all.Add(Make("mk7", "coldwar", "Martin-Baker Mk 7", "parachuteSingle", 16,
                P(C(0.15f, 0.155f, 0.16f), C(0.3f, 0.34f, 0.25f), C(0.38f, 0.45f, 0.28f), C(0.30f, 0.31f, 0.32f),
                    C(0.25f, 0.42f, 0.23f), C(0.74f, 0.64f, 0.26f), C(0.95f, 0.72f, 0.1f), 0.28f, 0.42f),
                null));
            all.Add(Make("km1", "coldwar", "KM-1", "parachuteLarge", 18,
                P(C(0.6f, 0.7f, 0.68f), C(0.44f, 0.54f, 0.53f), C(0.6f, 0.58f, 0.5f), C(0.46f, 0.47f, 0.47f),
                    C(0.78f, 0.2f, 0.13f), C(0.76f, 0.71f, 0.58f), C(0.9f, 0.7f, 0.2f), 0.3f, 0.55f),
                null));
            // World War II
            all.Add(Make("ww2", "ww2", "Heinkel He 162", "parachuteSingle", 16,
                P(C(0.66f, 0.68f, 0.67f), C(0.50f, 0.52f, 0.50f), C(0.36f, 0.39f, 0.25f), C(0.72f, 0.73f, 0.72f),
                    C(0.72f, 0.58f, 0.32f), C(0.72f, 0.66f, 0.5f), C(0.72f, 0.2f, 0.12f), 0.30f, 0.60f),
                P(C(0.40f, 0.42f, 0.41f), C(0.30f, 0.32f, 0.30f), C(0.24f, 0.27f, 0.17f), C(0.48f, 0.49f, 0.49f),
                    C(0.48f, 0.36f, 0.17f), C(0.52f, 0.47f, 0.34f), C(0.55f, 0.15f, 0.09f), 0.34f, 0.74f)));
            all.Add(Make("he219", "ww2", "Heinkel He 219", "parachuteSingle", 16,
                P(C(0.34f, 0.37f, 0.33f), C(0.26f, 0.28f, 0.25f), C(0.27f, 0.17f, 0.11f), C(0.48f, 0.49f, 0.48f),
                    C(0.62f, 0.50f, 0.28f), C(0.56f, 0.51f, 0.38f), C(0.72f, 0.20f, 0.12f), 0.20f, 0.52f),
                null));
            // Assigned only after every entry is added, so All is never seen partly filled.
            All = all;
        }

        /// <summary>
        /// Returns a new list in catalogue order each call; an unknown era gives an empty list,
        /// never null.
        /// </summary>
        public static List<SeatVariant> ForEra(string era)
        {
            var o = new List<SeatVariant>();
            foreach (var v in All)
                if (v.era == era)
                    o.Add(v);
            return o;
        }

        /// <summary>
        /// Never returns null: an unknown id gives All[0], and a retired id such as kosmo becomes
        /// coldwar and resolves to the Mk 4/5 entry.
        /// </summary>
        public static SeatVariant Get(string id)
        {
            // Retired ids still occur in existing saves.
            if (id == "aces" || id == "spectre")
                id = "modern";
            else if (id == "mk10" || id == "zvezda" || id == "kosmo")
                id = "coldwar";
            foreach (var v in All)
                if (v.id == id)
                    return v;
            return All[0];
        }
    }

    /// <summary>
    /// Picks between a variant's stock and restock palettes from the seatTheme setting.
    /// </summary>
    public static class SeatTheme
    {
        /// <summary>
        /// Which dressing to apply. Unless the setting names "restock" or
        /// "stock", it follows whether ReStock is installed, detected once by
        /// its GameData folder or a loaded assembly of that name.
        /// </summary>
        static int detected = -1;
        /// <summary>
        /// Any other value, such as an empty or null setting, falls through to detection.
        /// </summary>
        public static bool UseReStock(EjectionSettings s)
        {
            if (s.seatTheme == "restock") return true;
            if (s.seatTheme == "stock") return false;
            if (detected < 0)
            {
                // The folder check sets 0 or 1, and the assembly scan can only raise it to 1, so
                // either sign of ReStock is enough.
                detected = System.IO.Directory.Exists(System.IO.Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/ReStock")) ? 1 : 0;
                foreach (var a in AssemblyLoader.loadedAssemblies)
                    if (string.Equals(a.name, "Restock", System.StringComparison.OrdinalIgnoreCase))
                        detected = 1;
            }
            // The cached result persists for the session, so installing ReStock later needs a
            // restart to be noticed.
            return detected == 1;
        }
    }

    /// <summary>
    /// Carries a built seat: the root object to parent or reuse and the list of nozzle transforms.
    /// </summary>
    public class SeatModelResult
    {
        public GameObject root;
        /// <summary>
        /// Starts empty rather than null, so callers can iterate it without a check.
        /// </summary>
        public List<Transform> nozzles = new List<Transform>();
    }
}
