using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps proxy transforms in the HUD camera's space at the screen position their source
/// transforms have under the stage camera.
/// </summary>
[DefaultExecutionOrder(-500)]
public class BattleHudAnchorProjector : MonoBehaviour
{
	private static BattleHudAnchorProjector instance;
	private Camera stageCamera;
	private Camera hudCamera;
	private readonly Dictionary<Transform, Transform> proxies = new Dictionary<Transform, Transform>();
	private readonly List<Transform> dead = new List<Transform>();

	public static Transform ProxyFor(Transform source, Camera stageCam, Camera hudCam)
	{
		// Created lazily on first request and adopted by the Battle screen.
		if (instance == null)
		{
			var go = new GameObject("HudAnchorProjector");
			ScreenHost.Adopt(go, GameScreen.Battle);
			instance = go.AddComponent<BattleHudAnchorProjector>();
		}

		// Overwritten on every call, so all proxies use the most recent camera pair.
		instance.stageCamera = stageCam;
		instance.hudCamera = hudCam;

		Transform proxy;
		// A proxy destroyed elsewhere is recreated under the same source key.
		if (!instance.proxies.TryGetValue(source, out proxy) || proxy == null)
		{
			proxy = new GameObject("HudAnchor:" + source.name).transform;
			proxy.SetParent(instance.transform, false);
			instance.proxies[source] = proxy;
		}

		// Projected at once, so the returned proxy is in place before the next LateUpdate.
		instance.Project(source, proxy);
		return proxy;
	}

	private void LateUpdate()
	{
		dead.Clear();
		foreach (var kvp in proxies)
		{
			// Entries with a destroyed source or proxy are collected and removed afterwards,
			// because the dictionary can't change while it is being enumerated.
			if (kvp.Key == null || kvp.Value == null)
			{
				dead.Add(kvp.Key);
				if (kvp.Value != null) Destroy(kvp.Value.gameObject);
				continue;
			}
			Project(kvp.Key, kvp.Value);
		}

		foreach (var key in dead)
		{
			proxies.Remove(key);
		}
	}

	private void Project(Transform source, Transform proxy)
	{
		if (stageCamera == null || hudCamera == null) return;

		// Match the source's screen position, at the depth where the HUD camera's
		// forward ray meets the z = 0 plane.
		Vector3 src = stageCamera.WorldToScreenPoint(source.position);
		Transform hudT = hudCamera.transform;
		// Example: a HUD camera at z = -10 looking along +z gives a depth of 10. If the forward
		// vector is parallel to the plane, 10 is used.
		float depth = Mathf.Abs(hudT.forward.z) > 0.0001f
			? (-hudT.position.z / hudT.forward.z)
			: 10f;
		Vector3 dest = hudCamera.ScreenToWorldPoint(new Vector3(src.x, src.y, depth));
		proxy.position = dest;
	}

	private void OnDestroy()
	{
		if (instance == this) instance = null;
	}
}
