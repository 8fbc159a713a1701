/*
 * Adds optional ejection seats to a crewed Kerbal Space Program part. In the editor the player
 * installs them, tunes the seat and ejection settings, and sees a throttled clearance analysis and
 * an optional 3D preview; mass and cost are added only while installed. In flight, the EJECT event
 * or the Abort action hands control to EjectionDirector.Run. ApplyCabinDamage then stores the
 * canopy cut in part-local space and opens the cabin. Update keeps calling RefreshCabin to recut
 * the interior, respawn kerbals who have no helmet, and mirror the seated kerbals through the cut.
 * After a reload, canopyGone makes OnStart replay the damage from a coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// Optional ejection seats for crewed parts. Nothing is fitted by default - install from the
    /// right-click menu in the editor.
    /// </summary>
    public class ModuleEjectionSeat : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// Every tweakable, event and the status line share this group key, so they appear together
        /// in one collapsible section of the part menu under GROUP_TITLE.
        /// </summary>
        private const string GROUP = "ejectionSeats";
        private const string GROUP_TITLE = "Ejection Seats";

        /// <summary>
        /// installed gates nearly everything. Update returns at once, the tweakables are hidden,
        /// mass and cost are zero, and in flight OnStart disables the module. canopyGone is set by
        /// ApplyCabinDamage when the canopy is blown, and on a flight load it starts RestoreDamage.
        /// </summary>
        [KSPField(isPersistant = true)] public bool installed;
        [KSPField(isPersistant = true)] public bool expended;
        [KSPField(isPersistant = true)] public bool canopyGone;

        // these double as part config keys so a hull can default them
        [KSPField(isPersistant = true, guiName = "Era", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_ChooseOption(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public string seatEra = "modern";
        /// <summary>
        /// OnStart resolves this through SeatVariant.Get. ApplySeatOptions keeps it inside seatEra
        /// and replaces it with the era's first seat when it belongs to another era.
        /// </summary>
        [KSPField(isPersistant = true, guiName = "Seat", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_ChooseOption(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public string seatVariant = "modern";
        /// <summary>
        /// Changing any tweakable through the editor UI fires OnTweaked, which OnStart hooks
        /// through tweakFields. The analysis is marked dirty and an open preview is rebuilt at
        /// once.
        /// </summary>
        [KSPField(isPersistant = true, guiName = "Ejection force", guiUnits = " g", guiFormat = "F0", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE)]
        [UI_FloatRange(minValue = 5f, maxValue = 50f, stepIncrement = 1f, scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public float ejectionG = 14f;
        [KSPField(isPersistant = true, guiName = "Rocket burn", guiUnits = " s", guiFormat = "F2", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE)]
        [UI_FloatRange(minValue = 0.2f, maxValue = 1.5f, stepIncrement = 0.05f, scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public float burnTime = 0.5f;
        /// <summary>
        /// ejectPitch and ejectYaw go straight into CockpitAnalyzer.Analyze from Update,
        /// BuildPreview and RestoreDamage. The editor status, the preview arrows and the restored
        /// hull cut therefore all use the same angles.
        /// </summary>
        [KSPField(isPersistant = true, guiName = "Pitch angle", guiUnits = "°", guiFormat = "F1", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE)]
        [UI_FloatRange(minValue = -10f, maxValue = 10f, stepIncrement = 0.5f, scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public float ejectPitch = 0f;
        [KSPField(isPersistant = true, guiName = "Yaw angle", guiUnits = "°", guiFormat = "F1", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE)]
        [UI_FloatRange(minValue = -10f, maxValue = 10f, stepIncrement = 0.5f, scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public float ejectYaw = 0f;
        [KSPField(isPersistant = true, guiName = "Chute delay", guiUnits = " s", guiFormat = "F1", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_FloatRange(minValue = 1f, maxValue = 2f, stepIncrement = 0.1f, scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public float chuteDelay = 1.5f;
        /// <summary>
        /// Unlike seatEra and seatVariant, whose option lists are filled at runtime, the parachute
        /// choices are fixed here in the attribute.
        /// </summary>
        [KSPField(isPersistant = true, guiName = "Parachute", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_ChooseOption(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor, options = new[] { "auto", "seat", "eva" }, display = new[] { "Auto", "Seat chute", "Kerbal's EVA chute" })]
        public string chuteType = "auto";
        [KSPField(isPersistant = true, guiName = "Chute open time", guiUnits = " s", guiFormat = "F1", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_FloatRange(minValue = 1f, maxValue = 10f, stepIncrement = 0.25f, scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public float chuteOpenTime = 5f;
        /// <summary>
        /// blowCanopy decides whether ApplyCabinDamage records the cut columns and sets canopyGone,
        /// and whether RestoreDamage cuts the hull again. Either it or showInterior makes cabinOpen
        /// true.
        /// </summary>
        [KSPField(isPersistant = true, guiName = "Blow canopy first", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_Toggle(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public bool blowCanopy = true;
        [KSPField(isPersistant = true, guiName = "Show interior after", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE),
         UI_Toggle(scene = UI_Scene.Editor, affectSymCounterparts = UI_Scene.Editor)]
        public bool showInterior = true;

        /// <summary>
        /// status is not persisted. The editor sets it from the analysis summary or "analysis
        /// failed"; in flight it is set from the crew count and the expended flag.
        /// </summary>
        [KSPField(guiName = "Ejection", guiActive = true, guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE)]
        public string status = "";

        /// <summary>
        /// Each entry is used as a key into Fields by OnStart and RefreshUI, so it must name a
        /// field declared above. status is left out on purpose because RefreshUI shows it in flight
        /// as well.
        /// </summary>
        private static readonly string[] tweakFields = { "seatEra", "seatVariant", "ejectionG", "burnTime", "ejectPitch", "ejectYaw", "chuteDelay", "chuteType", "chuteOpenTime", "blowCanopy", "showInterior" };
        /// <summary>
        /// analysisDirty starts true, so the first editor Update runs an analysis.
        /// </summary>
        private bool analysisDirty = true;
        /// <summary>
        /// ejecting stops Eject from starting a second run while one is under way.
        /// </summary>
        private bool ejecting;
        /// <summary>
        /// nextAnalysis is a realtimeSinceStartup deadline that limits editor analyses to one per
        /// half second.
        /// </summary>
        private float nextAnalysis;
        private bool previewOn;
        private GameObject preview;
        /// <summary>
        /// optionsEra is the era the seat dropdown was last built for. Update compares it with
        /// seatEra to notice that the era picker changed.
        /// </summary>
        private string optionsEra;

        /// <summary>
        /// The order matters here. Stale preview objects are removed first, then the variant and
        /// era are made consistent and both pickers filled, and only then are the handlers hooked.
        /// RefreshUI runs last so visibility matches the loaded installed flag.
        /// </summary>
        public override void OnStart(StartState state)
        {
            // drop generated preview objects that ended up saved under the part
            foreach (EjectionGenerated old in part.GetComponentsInChildren<EjectionGenerated>(true))
            {
                // The part's own object is skipped so that a marker sitting on the part root
                // cannot destroy the whole part.
                if (old != null && old.gameObject != part.gameObject) Destroy(old.gameObject);
            }
            // The stored id is rewritten with the one Get resolves, and the era is then taken from
            // that seat. A seatEra given in the part config is therefore overridden by the
            // variant's era.
            seatVariant = SeatVariant.Get(seatVariant).id;
            seatEra = SeatVariant.Get(seatVariant).era;
            var opt = Fields["seatEra"].uiControlEditor as UI_ChooseOption;
            // The era attribute declares no options, so they are supplied here from SeatVariant's
            // era tables.
            if (opt != null) { opt.options = SeatVariant.EraIds; opt.display = SeatVariant.EraTitles; }
            ApplySeatOptions();
            foreach (string f in tweakFields) Fields[f].OnValueModified += OnTweaked;
            if (HighLogic.LoadedSceneIsEditor)
            {
                GameEvents.onEditorShipModified.Add(OnShipModified);
            }
            if (HighLogic.LoadedSceneIsFlight && installed && canopyGone)
            {
                // let the rest of the part start up before the hull geometry is cut
                StartCoroutine(RestoreDamage());
            }
            RefreshUI();
            if (HighLogic.LoadedSceneIsFlight && !installed) enabled = false;
        }

        private void OnDestroy()
        {
            // The handler is removed and any preview destroyed, so a destroyed part leaves no
            // event callback or preview object behind.
            GameEvents.onEditorShipModified.Remove(OnShipModified);
            ClearPreview();
        }

        // the seat dropdown within the chosen era, rebuilt when either picker changes
        private void ApplySeatOptions()
        {
            // Example: the player switches the era picker to an era X. The current seat's era is
            // no longer X, so seatVariant becomes the first seat of ForEra(X), and the dropdown
            // lists only X's seats. An era with no seats falls back to the first entry of EraIds.
            var seatOpt = Fields["seatVariant"].uiControlEditor as UI_ChooseOption;
            List<SeatVariant> eraSeats = SeatVariant.ForEra(seatEra);
            if (eraSeats.Count == 0) { seatEra = SeatVariant.EraIds[0]; eraSeats = SeatVariant.ForEra(seatEra); }
            if (SeatVariant.Get(seatVariant).era != seatEra) seatVariant = eraSeats[0].id;
            if (seatOpt != null)
            {
                var ids = new List<string>(); var names = new List<string>();
                foreach (SeatVariant v in eraSeats) { ids.Add(v.id); names.Add(v.title); }
                seatOpt.options = ids.ToArray(); seatOpt.display = names.ToArray();
            }
            // Recording the era last is what stops Update from rebuilding the dropdown on every
            // frame.
            optionsEra = seatEra;
        }

        /// <summary>
        /// Any ship change, such as a part attached near the cockpit, can change what blocks the
        /// seats. This only marks the analysis dirty and leaves the work to Update's throttle.
        /// </summary>
        private void OnShipModified(ShipConstruct s) { analysisDirty = true; }
        private void OnTweaked(object o)
        {
            analysisDirty = true;
            // The preview is rebuilt at once, and BuildPreview also refreshes status. The dirty
            // flag still triggers the throttled analysis later.
            if (previewOn) BuildPreview();
        }

        public override string GetInfo()
        {
            return "Ejection seats can be installed from this part's right-click menu in the editor.";
        }

        public override string GetModuleDisplayName()
        {
            return "Ejection Seats (optional)";
        }

        private void Update()
        {
            if (!installed) return;

            // the era picker changed: rebuild the seat dropdown
            if (HighLogic.LoadedSceneIsEditor && optionsEra != seatEra)
            {
                ApplySeatOptions();
                analysisDirty = true;
                if (previewOn) BuildPreview();
                MonoUtilities.RefreshPartContextWindow(part);
            }

            // The dirty flag is cleared before analysing so that a throwing analysis does not
            // retry every frame. Example: an analysis at t=10.0 sets the next slot to 10.5. A
            // tweak at 10.2 leaves the flag dirty, and the analysis runs on the first frame after
            // 10.5.
            if (HighLogic.LoadedSceneIsEditor && analysisDirty && Time.realtimeSinceStartup > nextAnalysis)
            {
                analysisDirty = false;
                nextAnalysis = Time.realtimeSinceStartup + 0.5f;
                try
                {
                    EjectionPlan plan = CockpitAnalyzer.Analyze(part, ejectPitch, ejectYaw, EjectionSettings.Get());
                    status = plan.Summary();
                }
                catch (Exception e)
                {
                    status = "analysis failed";
                    Log.Warn(e.ToString());
                }
            }

            // the cockpit interior copy is a flight camera thing: visible from outside only
            if (HighLogic.LoadedSceneIsFlight && interiorCopy != null)
            {
                CameraManager cm = CameraManager.Instance;
                // The copy is hidden only while this vessel is active and the camera is in IVA or
                // Internal mode. SetActive is called only when the state actually changes.
                bool ivaActive = cm != null && vessel == FlightGlobals.ActiveVessel
                    && (cm.currentCameraMode == CameraManager.CameraMode.IVA ||
                        cm.currentCameraMode == CameraManager.CameraMode.Internal);
                if (interiorCopy.activeSelf == ivaActive) interiorCopy.SetActive(!ivaActive);
            }

            // EVA / kerbal transfer rebuilds the cabin interior: recut it and re-home the copy,
            // otherwise the new crew mesh pokes through the solid capsule.
            if (HighLogic.LoadedSceneIsFlight && cabinOpen &&
                part.internalModel != null && part.internalModel != cutIM) nextCabinPoll = 0f;
            if (HighLogic.LoadedSceneIsFlight && cabinOpen && Time.realtimeSinceStartup > nextCabinPoll)
            {
                // poll fast while the interior is settling (spawn, seat swaps), slowly at rest
                bool settling = Time.realtimeSinceStartup - imStableSince < 3f;
                nextCabinPoll = Time.realtimeSinceStartup + (settling ? 0.05f : 0.5f);
                try { RefreshCabin(false); }
                catch (Exception e) { Log.Warn("cabin refresh: " + e.Message); }
            }

            // refresh the flight status when the crew count or the expended state changes
            if (HighLogic.LoadedSceneIsFlight)
            {
                // shownCrew starts at -1, which no crew count equals, so the first flight frame
                // always writes status. Expended takes priority over the crew message.
                int crew = part.protoModuleCrew.Count;
                if (crew != shownCrew || expended != shownExpendedFlag)
                {
                    shownCrew = crew; shownExpendedFlag = expended;
                    if (expended) status = "Expended";
                    else if (crew == 0) status = "Armed (no crew)";
                    else status = "ARMED - " + crew + " seat(s)";
                }
            }
        }

        private int shownCrew = -1;
        private bool shownExpendedFlag;

        // --- UI ---

        public void RefreshUI()
        {
            // Tweakables are shown only in the editor and only once installed. The status line is
            // shown in both scenes when installed.
            foreach (string f in tweakFields)
            {
                Fields[f].guiActiveEditor = installed;
                Fields[f].guiActive = false;
            }
            Fields["status"].guiActiveEditor = installed;
            Fields["status"].guiActive = installed;
            // Install and Remove are never offered together.
            Events["InstallSeats"].guiActiveEditor = !installed;
            Events["RemoveSeats"].guiActiveEditor = installed;
            Events["TogglePreview"].guiActiveEditor = installed;
            Events["TogglePreview"].guiName = previewOn ? "Hide ejection preview" : "Show ejection preview";
            Events["EjectEvent"].guiActive = installed && !expended;
            // The EJECT button is also offered when the vessel is not under command, and it
            // disappears once the seats are expended.
            Events["EjectEvent"].guiActiveUncommand = installed && !expended;
            BaseAction act = Actions["ActionEject"];
            act.active = installed; act.activeEditor = installed;
            MonoUtilities.RefreshPartContextWindow(part);
        }

        /// <summary>
        /// Removing the seats also turns off and destroys the preview, because its toggle button is
        /// about to be hidden.
        /// </summary>
        private void SetInstalled(bool v)
        {
            installed = v;
            analysisDirty = true;
            if (!v) { previewOn = false; ClearPreview(); }
            RefreshUI();
        }

        [KSPEvent(guiName = "Install ejection seats", guiActiveEditor = true, groupName = GROUP, groupDisplayName = GROUP_TITLE)]
        public void InstallSeats()
        {
            // Symmetry counterparts are changed directly because affectSymCounterparts only
            // applies to field edits. Firing onEditorShipModified lets listeners, including this
            // module's OnShipModified, see the new mass and cost.
            SetInstalled(true);
            foreach (Part p in part.symmetryCounterparts)
            {
                ModuleEjectionSeat m = p.FindModuleImplementing<ModuleEjectionSeat>();
                if (m != null) m.SetInstalled(true);
            }
            if (EditorLogic.fetch != null) GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        [KSPEvent(guiName = "Remove ejection seats", guiActiveEditor = false, groupName = GROUP, groupDisplayName = GROUP_TITLE)]
        public void RemoveSeats()
        {
            SetInstalled(false);
            foreach (Part p in part.symmetryCounterparts)
            {
                ModuleEjectionSeat m = p.FindModuleImplementing<ModuleEjectionSeat>();
                if (m != null) m.SetInstalled(false);
            }
            if (EditorLogic.fetch != null) GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        [KSPEvent(guiName = "Show ejection preview", guiActiveEditor = false, groupName = GROUP, groupDisplayName = GROUP_TITLE)]
        public void TogglePreview()
        {
            // The button label follows previewOn through RefreshUI.
            previewOn = !previewOn;
            if (previewOn) BuildPreview(); else ClearPreview();
            RefreshUI();
        }

        [KSPEvent(guiName = "EJECT", guiActive = false, groupName = GROUP, groupDisplayName = GROUP_TITLE)]
        public void EjectEvent()
        {
            Eject();
        }

        [KSPAction(guiName = "Eject crew", actionGroup = KSPActionGroup.Abort)]
        public void ActionEject(KSPActionParam p)
        {
            // Only Activate and Toggle eject, so a deactivate trigger from the action group does
            // nothing.
            if (p.type == KSPActionType.Activate || p.type == KSPActionType.Toggle) Eject();
        }

        public void Eject()
        {
            // Checks run in this order: flight scene, seats installed, not expended, no run
            // already under way, then crew present.
            if (!HighLogic.LoadedSceneIsFlight || !installed || expended || ejecting) return;
            if (part.protoModuleCrew.Count == 0)
            {
                ScreenMessages.PostScreenMessage("No crew in " + part.partInfo.title + " to eject.", 3f);
                return;
            }
            // ejection needs real physics; drop out of warp first
            if (vessel.packed || (TimeWarp.CurrentRate > 1f && TimeWarp.WarpMode == TimeWarp.Modes.HIGH))
            {
                TimeWarp.SetRate(0, true, true);
                ScreenMessages.PostScreenMessage("Ejection needs physics - dropping out of warp, try again.", 3f);
                return;
            }
            ejecting = true;
            // ejecting guards this method against a second run. The public ejectionInProgress is
            // read by RefreshCabin to hold back helmet respawns during the ejection.
            ejectionInProgress = true;
            ScreenMessages.PostScreenMessage("<color=#ffaa00>EJECT EJECT EJECT</color>", 2f, ScreenMessageStyle.UPPER_LEFT);

            EjectionDirector.Run(this);
        }

        /// <summary>Records the canopy cut of a finished plan and opens the cabin.</summary>
        public void ApplyCabinDamage(EjectionPlan plan)
        {
            // The cut columns are stored in the part's local frame, because the part keeps moving
            // after the ejection. WorldCols converts them back whenever a cut is applied.
            if (blowCanopy && plan != null)
            {
                canopyGone = true;
                localCols = new List<HullCutter.Column>();
                foreach (HullCutter.Column c in plan.columns)
                {
                    HullCutter.Column l = c;
                    l.origin = part.transform.InverseTransformPoint(c.origin);
                    l.dir = part.transform.InverseTransformDirection(c.dir);
                    localCols.Add(l);
                }
            }
            // RefreshCabin is called with force so the cabin is recut even when the internal model
            // has not changed.
            cabinOpen = blowCanopy || showInterior;
            RefreshCabin(true);
        }

        private List<HullCutter.Column> WorldCols()
        {
            // Returns null while no cut has been recorded. Direction vectors are normalised again
            // after the transform.
            if (localCols == null) return null;
            var w = new List<HullCutter.Column>();
            foreach (HullCutter.Column c in localCols)
            {
                HullCutter.Column cc = c;
                cc.origin = part.transform.TransformPoint(c.origin);
                cc.dir = part.transform.TransformDirection(c.dir).normalized;
                w.Add(cc);
            }
            return w;
        }

        /// <summary>Keeps the cabin look in step with the (possibly just rebuilt) flight IVA: slices
        /// the interior geometry and mirrors the seat kerbals through the cut as cloned meshes.</summary>
        private void RefreshCabin(bool force)
        {
            EjectionSettings s = EjectionSettings.Get();
            bool newIM = part.internalModel != null && part.internalModel != cutIM;
            if (force || newIM || (showInterior && interiorCopy == null && part.internalModel != null))
            {
                cutIM = part.internalModel;
                imStableSince = Time.realtimeSinceStartup;
                helmetTried.Clear();
                bool wasCut = cutIM != null && localCols != null;
                // When the IVA itself was cut, Build receives null columns; otherwise Build
                // receives the columns.
                if (wasCut) InteriorReveal.CutIVA(part, WorldCols(), s);
                if (showInterior)
                {
                    // Mirrors are parented under the interior copy, so they are destroyed and
                    // cleared together with it and recreated below under the new copy.
                    if (interiorCopy != null) Destroy(interiorCopy);
                    foreach (KeyValuePair<Kerbal, KerbalMirror> kv in mirrors)
                        if (kv.Value != null) Destroy(kv.Value.gameObject);
                    mirrors.Clear();
                    interiorCopy = InteriorReveal.Build(part, wasCut ? null : WorldCols(), s);
                }
            }
            // after a helmet respawn, reset the crew portraits; a helmet-less crew member gets
            // respawned once the interior has been stable a little while
            if (portraitResetPending && !force)
            {
                // The flag is set during a respawn on an earlier call, and the reset happens on a
                // later unforced poll. It applies only to the active vessel.
                portraitResetPending = false;
                try
                {
                    var gallery = KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance;
                    if (gallery != null && vessel != null && vessel == FlightGlobals.ActiveVessel)
                        gallery.StartReset(vessel);
                }
                catch (Exception e) { Log.Dbg("portrait reset failed: " + e.Message); }
            }

            InternalModel im = part.internalModel;
            if (im == null || im.seats == null) return;
            bool missingHelmet = false;
            foreach (InternalSeat seat in im.seats)
            {
                // Helmet handling is skipped unless cut columns are recorded, so a cabin shown
                // only for its interior keeps its crew as they are.
                if (seat == null || localCols == null) continue;
                // model props check this flag to attach helmets and visors
                seat.allowCrewHelmet = true;
                Kerbal k = seat.kerbalRef;
                if (k == null || k.protoCrewMember == null) continue;
                k.protoCrewMember.hasHelmetOn = true;
                k.protoCrewMember.hasNeckRingOn = true;
                if (k.helmetTransform == null || !k.showHelmet)
                {
                    // skip crew we already tried this interior, so a respawn that doesn't
                    // produce a helmet isn't retried every poll
                    if (!helmetTried.Contains(k.protoCrewMember.name)) missingHelmet = true;
                }
            }
            // Example: a new IVA is cut at t=100. Polls run every 0.05 s, and the first respawn is
            // tried on the first poll after 100.25, provided the settings allow it and no ejection
            // is in progress.
            if (missingHelmet && s.ivaHelmetRespawn && !ejectionInProgress &&
                Time.realtimeSinceStartup - imStableSince > 0.25f)
            {
                var gallery = KSP.UI.Screens.Flight.KerbalPortraitGallery.Instance;
                foreach (InternalSeat seat in im.seats)
                {
                    if (seat == null) continue;
                    Kerbal k = seat.kerbalRef;
                    if (k == null || k.protoCrewMember == null) continue;
                    if (k.helmetTransform != null && k.showHelmet) continue;
                    ProtoCrewMember proto = seat.crew ?? k.protoCrewMember;
                    if (helmetTried.Contains(proto.name)) continue;
                    // The name is recorded before the attempt, so a respawn that throws is not
                    // retried on every poll.
                    helmetTried.Add(proto.name);
                    try
                    {
                        // fully release the helmet-less kerbal before the seat spawns a new one
                        if (gallery != null) gallery.UnregisterActiveCrew(k);
                        seat.allowCrewHelmet = true;
                        seat.kerbalRef = null;
                        if (proto.KerbalRef == k) proto.KerbalRef = null;
                        // The kerbal is deactivated first because Unity's Destroy takes effect
                        // only at the end of the frame. The seat and the crew record are cleared
                        // of the old kerbal before SpawnCrew creates a new one.
                        k.gameObject.SetActive(false);
                        Destroy(k.gameObject);
                        seat.SpawnCrew();
                        portraitResetPending = true;
                        Log.Dbg("respawned " + proto.name + " with helmet: " + (seat.kerbalRef != null ? "ok" : "FAILED"));
                    }
                    catch (Exception e) { Log.Dbg("helmet respawn failed: " + e.Message); }
                }
            }

            // mirror each occupied seat's kerbal into the cut interior
            if (s.debug)
            {
                // The per-seat state string is logged only when it changes, so a cabin at rest
                // does not flood the log at the poll rate.
                string state = "";
                foreach (InternalSeat seat in im.seats)
                {
                    if (seat == null) continue;
                    Kerbal k = seat.kerbalRef;
                    KerbalMirror m = null;
                    if (k != null) mirrors.TryGetValue(k, out m);
                    state += "[" + (k == null ? "empty" : k.name +
                        (k.helmetTransform != null ? " helmet" : " no-helmet") +
                        (m == null ? " no-mirror" : (m.Valid ? " mirror-ok" : " mirror-stale"))) + "]";
                }
                if (state != lastCabinState) { lastCabinState = state; Log.Info("cabin: " + state); }
            }
            foreach (InternalSeat seat in im.seats)
            {
                if (seat == null) continue;
                Kerbal k = seat.kerbalRef;
                if (k == null || !showInterior || interiorCopy == null) continue;
                KerbalMirror m;
                // A kerbal gets a new mirror when it has none or its mirror reports itself
                // invalid. The old mirror is destroyed first.
                if (!mirrors.TryGetValue(k, out m) || m == null || !m.Valid)
                {
                    if (m != null) Destroy(m.gameObject);
                    m = KerbalMirror.Create(k, interiorCopy.transform, im, s);
                    mirrors[k] = m;
                    Log.Dbg("mirrored IVA kerbal " + k.name + ": " + m.RendererCount + " renderers");
                }
            }
            // drop mirrors whose kerbal despawned or whose seat emptied
            var stale = new List<Kerbal>();
            // Unity's overloaded null check makes destroyed kerbals and mirrors compare equal to
            // null, so this removes entries for objects destroyed since they were added, such as a
            // kerbal replaced by a helmet respawn.
            foreach (KeyValuePair<Kerbal, KerbalMirror> kv in mirrors)
                if (kv.Key == null || kv.Value == null) stale.Add(kv.Key);
            foreach (Kerbal k in stale) mirrors.Remove(k);
        }

        private void ClearPreview()
        {
            if (preview != null) Destroy(preview);
            preview = null;
        }

        private void BuildPreview()
        {
            ClearPreview();
            // Outside the editor the preview is only cleared. If the analysis fails, the error is
            // logged and no preview is built.
            if (!HighLogic.LoadedSceneIsEditor) return;
            EjectionSettings s = EjectionSettings.Get();
            EjectionPlan plan;
            try { plan = CockpitAnalyzer.Analyze(part, ejectPitch, ejectYaw, s); }
            catch (Exception e) { Log.Warn(e.ToString()); return; }
            status = plan.Summary();

            preview = new GameObject("EjectionSeat_Preview");
            // The EjectionGenerated marker lets OnStart remove any preview that was saved under
            // the part.
            preview.AddComponent<EjectionGenerated>();
            preview.transform.SetParent(part.transform, false);

            // arrows along each seat's ejection path, ending where the seat is shown
            SeatVariant variant = SeatVariant.Get(seatVariant);
            foreach (SeatPose sp in plan.seats)
            {
                bool clear = sp.obstructions.Count == 0;
                // Example: an exitDistance of 1.2 gives max(3, 3.7) = 3.7 m, while 0 gives the 3 m
                // minimum, so short paths stay visible.
                float dist = Mathf.Max(3f, sp.exitDistance + 2.5f);
                GameObject arrow = new GameObject("path");
                arrow.transform.SetParent(preview.transform, false);
                var lr = arrow.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = 2;
                // Points are converted into the arrow's local space so the line moves with the
                // part while it is dragged in the editor.
                lr.SetPosition(0, arrow.transform.InverseTransformPoint(sp.pos));
                lr.SetPosition(1, arrow.transform.InverseTransformPoint(sp.pos + sp.ejectDir * dist));
                lr.startWidth = 0.06f;
                lr.endWidth = 0.015f;
                // The path is drawn green when nothing obstructs it and red when it is blocked.
                lr.sharedMaterial = MatLib.Emissive(clear ? new Color(0.2f, 1f, 0.3f) : new Color(1f, 0.2f, 0.15f));

                // the seat at the end of its path, and the seat in its seated position
                GameObject shown = SeatModel.Build(variant, s.seatScale).root;
                shown.transform.position = sp.pos + sp.ejectDir * dist + sp.Rotation * s.kerbalSeatOffset;
                shown.transform.rotation = sp.Rotation * Quaternion.Euler(s.kerbalSeatRotation);
                // Both models are placed in world space first, then reparented with
                // worldPositionStays true so they keep that pose.
                shown.transform.SetParent(preview.transform, true);
                GameObject seated = SeatModel.Build(variant, s.seatScale).root;
                seated.transform.position = sp.pos + sp.Rotation * s.kerbalSeatOffset;
                seated.transform.rotation = sp.Rotation * Quaternion.Euler(s.kerbalSeatRotation);
                seated.transform.SetParent(preview.transform, true);
            }
            // canopies that go with the seats
            foreach (MeshFilter mf in plan.canopy)
            {
                GameObject marker = new GameObject("canopyMarker");
                marker.transform.SetParent(preview.transform, false);
                var lr = marker.AddComponent<LineRenderer>();
                // outline of the canopy's top face
                Bounds b = mf.GetComponent<Renderer>().bounds;
                lr.useWorldSpace = false;
                lr.loop = true;
                Vector3 e = b.extents;
                Vector3[] corners = {
                    b.center + new Vector3(-e.x, e.y, -e.z), b.center + new Vector3( e.x, e.y, -e.z),
                    b.center + new Vector3( e.x, e.y,  e.z), b.center + new Vector3(-e.x, e.y,  e.z)
                };
                lr.positionCount = corners.Length;
                for (int i = 0; i < corners.Length; i++) lr.SetPosition(i, marker.transform.InverseTransformPoint(corners[i]));
                lr.startWidth = lr.endWidth = 0.025f;
                lr.sharedMaterial = MatLib.Emissive(new Color(0.3f, 0.7f, 1f));
            }
        }

        // --- mass and cost ---

        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit)
        {
            if (!installed) return 0f;
            // Example: a per-crew mass of 0.05 on a three-seat part adds 0.15. A part with zero
            // crew capacity is still charged for one seat.
            return EjectionSettings.Get().seatMassPerCrew * Mathf.Max(1, part.CrewCapacity);
        }

        public ModifierChangeWhen GetModuleMassChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        public float GetModuleCost(float defaultCost, ModifierStagingSituation sit)
        {
            if (!installed) return 0f;
            return EjectionSettings.Get().seatCostPerCrew * Mathf.Max(1, part.CrewCapacity);
        }

        public ModifierChangeWhen GetModuleCostChangeWhen()
        {
            return ModifierChangeWhen.FIXED;
        }

        // --- cabin cut + interior reveal ---

        private List<HullCutter.Column> localCols;
        private GameObject interiorCopy;
        private InternalModel cutIM;          // the internal model the cut was applied to
        // mirror clones, by the IVA kerbal they copy
        private readonly Dictionary<Kerbal, KerbalMirror> mirrors = new Dictionary<Kerbal, KerbalMirror>();
        /// <summary>
        /// helmetTried holds the names of crew already given a helmet respawn in the current
        /// interior.
        /// </summary>
        private readonly HashSet<string> helmetTried = new HashSet<string>();
        private string lastCabinState = "";
        private float nextCabinPoll;
        private bool cabinOpen;               // the cabin is kept cut/revealed (canopy off, or shown with interior)
        private bool portraitResetPending;
        [NonSerialized] public bool ejectionInProgress;
        /// <summary>
        /// imStableSince is the realtime at which the current interior was last cut. It sets the
        /// fast-poll window and the delay before a helmet respawn.
        /// </summary>
        private float imStableSince;

        /// <summary>
        /// Waits ten frames, then runs the analysis again with the current angles, because the cut
        /// columns are not saved. The hull is cut only when blowCanopy is set, and ApplyCabinDamage
        /// then records the columns and opens the cabin. A failure is only logged.
        /// </summary>
        private IEnumerator RestoreDamage()
        {
            // wait a few frames for the rest of the scene to finish building before we slice it
            for (int i = 0; i < 10; i++) yield return null;
            EjectionSettings s = EjectionSettings.Get();
            try
            {
                EjectionPlan plan = CockpitAnalyzer.Analyze(part, ejectPitch, ejectYaw, s);
                if (blowCanopy) EjectionDirector.CutHull(part, plan, s, null);
                ApplyCabinDamage(plan);
            }
            catch (Exception e) { Log.Warn("Could not restore canopy state: " + e.Message); }
        }
    }
}
