/*
 * At the main menu, if a flag file exists, its trimmed text is taken as an output directory and a
 * coroutine renders preview images into it, then writes done.txt and quits the game. Each seat
 * variant is built twice, stock and restock, with thrust on, and shot at two distances. A few
 * cockpit models are then shot as reference images. Every rendered object is moved onto one layer,
 * and the dedicated lights and camera see only that layer. The camera renders by hand into one
 * shared texture, and SeatRocketFX.ViewCameraOverride points at it for the whole run.
 */
using System.Collections;
using System.IO;
using UnityEngine;

namespace EjectionSeats {
	[KSPAddon(KSPAddon.Startup.MainMenu, true)]
	public class SeatDevRender: MonoBehaviour {
		/// <summary>
		/// Lights and camera cull to this layer alone, so the rest of the loaded scene never shows
		/// in the images.
		/// </summary>
		private const int Layer = 31;

		private void Start() {
			string flag = Path.Combine(KSPUtil.ApplicationRootPath,
				"GameData/EjectionSeats/PluginData/render.flag");
			if(!File.Exists(flag))
				return;
			StartCoroutine(Run(File.ReadAllText(flag).Trim()));
		}

		private IEnumerator Run(string outDir) {
			Directory.CreateDirectory(outDir);
			AudioListener.volume = 0f;
			yield return new WaitForSecondsRealtime(1f);

			EjectionSettings s = EjectionSettings.Get();
			Vector3 target = new Vector3(0f, 8000f, 0f);

			Light sun = new GameObject("devSun").AddComponent<Light>();
			sun.type = LightType.Directional;
			sun.cullingMask = 1 << Layer;
			sun.intensity = 1.05f;
			sun.color = new Color(1f, 0.98f, 0.94f);
			sun.transform.rotation = Quaternion.Euler(42f, 145f, 0f);
			Light fill = new GameObject("devFill").AddComponent<Light>();
			fill.type = LightType.Directional;
			fill.cullingMask = 1 << Layer;
			fill.intensity = 0.42f;
			fill.color = new Color(0.82f, 0.88f, 1f);
			fill.transform.rotation = Quaternion.Euler(18f, 325f, 0f);

			Camera cam = new GameObject("devCam").AddComponent<Camera>();
			// Disabled so it renders only on the explicit Render calls in Shoot.
			cam.enabled = false;
			cam.cullingMask = 1 << Layer;
			cam.clearFlags = CameraClearFlags.SolidColor;
			cam.backgroundColor = new Color(0.36f, 0.43f, 0.5f);
			cam.fieldOfView = 34f;
			cam.nearClipPlane = 0.05f;
			cam.farClipPlane = 30f;
			// Each Shoot fills the left and right halves, so each view gets 750 by 760 pixels.
			RenderTexture rt = new RenderTexture(1500, 760, 24, RenderTextureFormat.ARGB32);
			rt.antiAliasing = 4;
			cam.targetTexture = rt;
			SeatRocketFX.ViewCameraOverride = cam;

			foreach(SeatVariant v in SeatVariant.All) {
				foreach(bool restock in new[] { false, true }) {
					SeatModelResult r = SeatModel.Build(v, s.seatScale, restock);
					r.root.transform.position = target;
					SeatRocketFX fx = SeatRocketFX.Create(r.root, r.nozzles, s, v);
					SetLayer(r.root);
					fx.SetThrust(true);
					yield return new WaitForSecondsRealtime(0.8f);
					// Layers are set again after the wait so that children added under the root in
					// the meantime also land on Layer.
					SetLayer(r.root);
					Shoot(cam, rt, fx, target + new Vector3(0f, -0.18f, 0f), 3.7f,
						Path.Combine(outDir, v.id + (restock ? "_restock.png" : "_stock.png")));
					Shoot(cam, rt, fx, target + new Vector3(0f, 0.16f, 0f), 2.05f,
						Path.Combine(outDir, v.id + (restock ? "_restock_close.png" : "_stock_close.png")));
					Object.DestroyImmediate(r.root);
				}
			}
			// A name with no loaded part, prefab or "model" child is skipped without an image.
			foreach(string pod in new[] { "mk1pod.v2", "Mark1Cockpit", "mk1pod" }) {
				AvailablePart ap = PartLoader.getPartInfoByName(pod);
				if(ap == null || ap.partPrefab == null)
					continue;
				Transform m = ap.partPrefab.transform.Find("model");
				if(m == null)
					continue;
				GameObject holder = new GameObject("devHolder");
				// Instantiating under an inactive holder keeps the copy inactive while it is
				// stripped, until SetActive(true) below.
				holder.SetActive(false);
				GameObject held = Object.Instantiate(m.gameObject, holder.transform);
				ParachuteModel.StripForBake(held);
				held.transform.SetParent(null, false);
				Object.DestroyImmediate(holder);
				held.transform.position = target;
				held.transform.rotation = Quaternion.identity;
				held.SetActive(true);
				SetLayer(held);
				// One frame passes after activation before the copy is rendered.
				yield return null;
				Shoot(cam, rt, null, target + new Vector3(0f, 0.3f, 0f), 5f,
					Path.Combine(outDir, "reference_" + pod + ".png"));
				Object.DestroyImmediate(held);
			}
			File.WriteAllText(Path.Combine(outDir, "done.txt"), "ok");
			SeatRocketFX.ViewCameraOverride = null;
			Application.Quit();
		}

		private static void SetLayer(GameObject go) {
			foreach(Transform t in go.GetComponentsInChildren<Transform>(true))
				t.gameObject.layer = Layer;
		}

		private static void Shoot(Camera cam, RenderTexture rt, SeatRocketFX fx,
				Vector3 target, float dist, string file) {
			Vector3[] dirs = {
				new Vector3(0.62f, 0.33f, 0.72f),
				new Vector3(-0.66f, 0.18f, -0.72f)
			};
			for(int i = 0; i < 2; i++) {
				// With i at 0 the viewport covers x from 0 to 0.5, and with i at 1 from 0.5 to 1.
				cam.rect = new Rect(i * 0.5f, 0f, 0.5f, 1f);
				// Normalizing puts the camera exactly dist from target, for example 3.7 units for
				// the wide stock shot.
				cam.transform.position = target + dirs[i].normalized * dist;
				cam.transform.LookAt(target);
				if(fx != null)
					fx.UpdateFlame();
				cam.Render();
			}
			// The previously active texture is restored after the readback.
			RenderTexture prev = RenderTexture.active;
			RenderTexture.active = rt;
			Texture2D tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
			tex.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0);
			tex.Apply();
			RenderTexture.active = prev;
			File.WriteAllBytes(file, tex.EncodeToPNG());
			Object.Destroy(tex);
		}
	}
}
