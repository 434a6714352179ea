/*
 * Recolors health packs that came from enemies and keeps that look in step across players.
 * EnemyPackTint records each mesh material's original color and emission in Start. Four times a
 * second it picks up new renderers and reapplies one of three looks: white while protected, a grey
 * body with yellow glow on green-emissive materials, or the originals. It also turns green
 * emission textures yellow and re-bakes the inventory icon once. HealthPackTintSync tracks
 * protected PhotonView IDs and relays changes from the master client. The Harmony patches add the
 * component, pair a protected pack when an enemy dies, and make used tanks fragile.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
namespace NorsaVel.Features;
internal sealed class EnemyPackTint : MonoBehaviour
{
    private static readonly Color BodyColor = new Color(0.30f, 0.31f, 0.35f);
    /// <summary>
    /// Color times a float scales every channel, so this gives (2, 1.6, 0) in RGB, above 1, which
    /// makes the plus sign glow brighter than a plain yellow.
    /// </summary>
    private static readonly Color PlusEmission = new Color(1.0f, 0.8f, 0.0f) * 2f;
    private static readonly Color PlusLight = new Color(1.0f, 0.85f, 0.2f);
    private static readonly Color ProtectedBody = Color.white;
    private static readonly Color ProtectedEmission = Color.white * 10f;
    private static readonly Color ProtectedLight = Color.white;
    /// <summary>
    /// Parallel jagged arrays indexed [renderer][material]; every row is filled by CaptureRow with
    /// one slot per material the renderer had when it was captured.
    /// </summary>
    private Renderer[] _renderers;
    private bool[][] _hasColor;
    private bool[][] _hasEmission;
    private bool[][] _emissionWasOn;
    private bool[][] _isPlus;
    private Color[][] _origColor;
    private Color[][] _origEmission;
    private ItemHealthPack _hp;
    private Light _light;
    private Color _origLight;
    private bool _hasLight;
    private bool _protected;
    /// <summary>
    /// Set at the end of Start; Apply is never run from SetProtected or LateUpdate before this,
    /// because the capture arrays would not exist yet.
    /// </summary>
    private bool _started;
    private float _refreshTimer;
    /// <summary>
    /// The light prefers the pack's propLight component and otherwise falls back to the first Light
    /// in the children, including inactive ones. It checks HealthPackTintSync last, so a pack whose
    /// protect event came in before this component existed still starts out white.
    /// </summary>
    private void Start()
    {
        _hp = GetComponent<ItemHealthPack>();
        CaptureAll();
        if (_hp != null && _hp.propLight != null && _hp.propLight.lightComponent != null)
        {
            _light = _hp.propLight.lightComponent;
            _origLight = _light.color;
            _hasLight = true;
        }
        else
        {
            var L = GetComponentInChildren<Light>(true);
            if (L != null)
            {
                _light = L;
                _origLight = L.color;
                _hasLight = true;
            }
        }
        _started = true;
        if (HealthPackTintSync.IsProtected(gameObject)) _protected = true;
        Apply();
        ApplyYellowPlusMap();
        StartCoroutine(RebakeIconRoutine());
    }
    /// <summary>
    /// Includes inactive children; renderers of other kinds, such as particle renderers, are left
    /// out and never tinted.
    /// </summary>
    private static Renderer[] CollectMeshRenderers(GameObject root)
    {
        var all = root.GetComponentsInChildren<Renderer>(true);
        var list = new List<Renderer>(all.Length);
        foreach (var r in all)
            if (r is MeshRenderer || r is SkinnedMeshRenderer) list.Add(r);
        return list.ToArray();
    }
    /// <summary>
    /// Reading r.materials gives this renderer its own material instances, so tinting one pack does
    /// not recolor others that share the material. A null renderer gets empty rows. A slot counts
    /// as the plus sign only when its emission keyword was on and its emission color is
    /// green-dominant.
    /// </summary>
    private void CaptureRow(Renderer r, out bool[] hc, out Color[] oc, out bool[] he, out bool[] ewo, out Color[] oe, out bool[] plus)
    {
        var mats = r != null ? r.materials : Array.Empty<Material>();
        int n = mats.Length;
        hc = new bool[n];
        oc = new Color[n];
        he = new bool[n];
        ewo = new bool[n];
        oe = new Color[n];
        plus = new bool[n];
        for (int i = 0; i < n; i++)
        {
            var m = mats[i];
            if (m == null) continue;
            if (m.HasProperty("_Color"))
            {
                hc[i] = true;
                oc[i] = m.color;
            }
            if (m.HasProperty("_EmissionColor"))
            {
                he[i] = true;
                ewo[i] = m.IsKeywordEnabled("_EMISSION");
                oe[i] = m.GetColor("_EmissionColor");
                plus[i] = ewo[i] && IsGreenDominant(oe[i]);
            }
        }
    }
    private void CaptureAll()
    {
        _renderers = CollectMeshRenderers(gameObject);
        int n = _renderers.Length;
        _hasColor = new bool[n][];
        _origColor = new Color[n][];
        _hasEmission = new bool[n][];
        _emissionWasOn = new bool[n][];
        _origEmission = new Color[n][];
        _isPlus = new bool[n][];
        for (int i = 0; i < n; i++)
            CaptureRow(_renderers[i], out _hasColor[i], out _origColor[i], out _hasEmission[i], out _emissionWasOn[i], out _origEmission[i], out _isPlus[i]);
        if (EnemyValuableTweaks.EnableDebug != null && EnemyValuableTweaks.EnableDebug.Value) DebugDump();
    }
    /// <summary>
    /// Green must be above 0.03 and at least 1.25 times both red and blue. For example, (0.1, 0.5,
    /// 0.2) passes because 0.5 ≥ 0.125 and 0.5 ≥ 0.25. (0.4, 0.45, 0.1) fails because 0.45 &lt;
    /// 0.5.
    /// </summary>
    private static bool IsGreenDominant(Color c)
    {
        return c.g > 0.03f && c.g >= c.r * 1.25f && c.g >= c.b * 1.25f;
    }
    /// <summary>
    /// Logs only when the debug config is on, and any exception is swallowed. For emissive
    /// materials it also lists the bound textures and marks with '*' those whose property name
    /// LooksEmissionProp matches.
    /// </summary>
    private void DebugDump()
    {
        try
        {
            for (int ri = 0; ri < _renderers.Length; ri++)
            {
                var r = _renderers[ri];
                if (r == null) continue;
                var mats = r.materials;
                for (int mi = 0; mi < mats.Length; mi++)
                {
                    var m = mats[mi];
                    if (m == null) continue;
                    Color em = m.HasProperty("_EmissionColor") ? m.GetColor("_EmissionColor") : Color.black;
                    bool emOn = m.IsKeywordEnabled("_EMISSION");
                    bool plus = mi < _isPlus[ri].Length && _isPlus[ri][mi];
                    Plugin.Log.LogInfo(
                        $"[EnemyPackTint] {name} rend[{ri}]='{r.name}' mat[{mi}]='{m.name}' "
                        + $"emOn={emOn} em={em} plus={plus}");
                    if (emOn)
                    {
                        var sb = new System.Text.StringBuilder();
                        foreach (var p in m.GetTexturePropertyNames())
                        {
                            var t = m.GetTexture(p);
                            if (t != null) sb.Append(p).Append('=').Append(t.name).Append(LooksEmissionProp(p) ? "*  " : "  ");
                        }
                        Plugin.Log.LogInfo($"[EnemyPackTint]   textures: {sb}");
                    }
                }
            }
            bool hasPL = _hp != null && _hp.propLight != null && _hp.propLight.lightComponent != null;
            Plugin.Log.LogInfo($"[EnemyPackTint] {name} propLight found={hasPL} " +
                               $"color={(hasPL ? _hp.propLight.lightComponent.color.ToString() : "n/a")}");
        }
        catch { }
    }
    /// <summary>
    /// A case-insensitive substring test on the shader property name; for example "_EmissionMap"
    /// matches on "emiss".
    /// </summary>
    private static bool LooksEmissionProp(string p)
    {
        return p.IndexOf("emiss", StringComparison.OrdinalIgnoreCase) >= 0
               || p.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0
               || p.IndexOf("illum", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    /// <summary>
    /// Textures this instance has put on its materials. ApplyYellowPlusMap runs on every refresh
    /// and skips these, so a texture that is already yellow is never processed again.
    /// </summary>
    private readonly HashSet<Texture2D> _ours = new HashSet<Texture2D>();
    /// <summary>
    /// Static, so every pack shares a single yellow copy per source texture instead of making a new
    /// texture each time.
    /// </summary>
    private static readonly Dictionary<Texture, Texture2D> _yellowCache = new Dictionary<Texture, Texture2D>();
    /// <summary>
    /// Touches only the materials of the pack's main mesh, not every captured renderer, and only
    /// while TintEnemyPacks is on. Failures are logged and the pass simply runs again on the next
    /// refresh.
    /// </summary>
    private void ApplyYellowPlusMap()
    {
        try
        {
            if (HealthPackProtection.TintEnemyPacks == null || !HealthPackProtection.TintEnemyPacks.Value) return;
            if (_hp == null || _hp.mesh == null) return;
            var mats = _hp.mesh.materials;
            if (mats == null) return;
            foreach (var m in mats)
            {
                if (m == null) continue;
                foreach (string prop in m.GetTexturePropertyNames())
                {
                    if (!LooksEmissionProp(prop)) continue;
                    var orig = m.GetTexture(prop);
                    if (orig == null) continue;
                    if (orig is Texture2D t2 && _ours.Contains(t2)) continue;
                    var yellow = GetYellowVariant(orig);
                    if (yellow != null) m.SetTexture(prop, yellow);
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[EnemyPackTint] yellow-plus map failed: {e.Message}"); }
    }
    private Texture2D GetYellowVariant(Texture src)
    {
        if (src == null) return null;
        // The cached != null test uses Unity's equality, which also treats a destroyed texture as
        // null; in that case a new variant is built and replaces the entry.
        if (_yellowCache.TryGetValue(src, out var cached) && cached != null)
        {
            _ours.Add(cached);
            return cached;
        }
        var variant = RecolorGreenToYellow(src);
        if (variant != null) { _yellowCache[src] = variant; _ours.Add(variant); }
        return variant;
    }
    /// <summary>
    /// Blits into a temporary linear ARGB32 render texture and reads it back, so even a source that
    /// cannot be read directly yields pixels. The previously active render texture is put back
    /// afterwards. Returns null if anything throws.
    /// </summary>
    private static Texture2D RecolorGreenToYellow(Texture src)
    {
        try
        {
            int w = src.width, h = src.height;
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            Graphics.Blit(src, rt);
            var prevActive = RenderTexture.active;
            RenderTexture.active = rt;
            var t2 = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            t2.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            var px = t2.GetPixels();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // Only pixels whose green is strictly the largest channel change: red is raised to
                // green, so (0.1, 0.8, 0.2) becomes (0.8, 0.8, 0.2), a yellow. Ties and other
                // colors keep their values.
                if (c.g > c.r && c.g > c.b) c.r = c.g;
                px[i] = c;
            }
            t2.SetPixels(px);
            t2.Apply(false, false);
            RenderTexture.active = prevActive;
            RenderTexture.ReleaseTemporary(rt);
            // HideAndDontSave keeps the generated texture from being unloaded with the scene, so
            // the static cache entry stays usable.
            t2.hideFlags = HideFlags.HideAndDontSave;
            t2.name = (src.name ?? "emission") + "_NorsaVelYellow";
            return t2;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[EnemyPackTint] emission recolor failed: {e.Message}"); return null; }
    }
    /// <summary>
    /// Before Start only the flag is stored; Start calls Apply itself.
    /// </summary>
    internal void SetProtected(bool on)
    {
        _protected = on;
        if (_started) Apply();
    }
    private void LateUpdate()
    {
        if (!_started) return;
        // Unscaled time keeps the 0.25 s refresh running even when the game's time scale is zero.
        _refreshTimer -= Time.unscaledDeltaTime;
        if (_refreshTimer > 0f) return;
        _refreshTimer = 0.25f;
        RescanRenderers();
        Apply();
        ApplyYellowPlusMap();
    }
    /// <summary>
    /// Only grows the arrays. It exits early unless more mesh renderers exist now than were
    /// captured, and it appends just the new ones. For example, with 3 captured and 5 found, 2 of
    /// them new, rows 3 and 4 are added and captured. Renderers destroyed since then stay as null
    /// entries, which Apply skips.
    /// </summary>
    private void RescanRenderers()
    {
        var all = CollectMeshRenderers(gameObject);
        if (all.Length <= _renderers.Length) return;
        var have = new HashSet<Renderer>(_renderers);
        var added = new List<Renderer>();
        foreach (var r in all) if (r != null && !have.Contains(r)) added.Add(r);
        if (added.Count == 0) return;
        int old = _renderers.Length, nw = old + added.Count;
        Array.Resize(ref _renderers, nw);
        Array.Resize(ref _hasColor, nw);
        Array.Resize(ref _origColor, nw);
        Array.Resize(ref _hasEmission, nw);
        Array.Resize(ref _emissionWasOn, nw);
        Array.Resize(ref _origEmission, nw);
        Array.Resize(ref _isPlus, nw);
        for (int k = 0; k < added.Count; k++)
        {
            int i = old + k;
            _renderers[i] = added[k];
            CaptureRow(added[k], out _hasColor[i], out _origColor[i], out _hasEmission[i], out _emissionWasOn[i], out _origEmission[i], out _isPlus[i]);
        }
    }
    /// <summary>
    /// Priority is protected white (needs the WhiteTintWhileProtected config), then the plus tint
    /// (TintEnemyPacks), then the originals. While the pack is marked used, emission is left as it
    /// is, but the body color is still set.
    /// </summary>
    private void Apply()
    {
        bool prot = _protected && HealthPackProtection.WhiteTintWhileProtected != null && HealthPackProtection.WhiteTintWhileProtected.Value;
        bool plus = !prot && HealthPackProtection.TintEnemyPacks != null && HealthPackProtection.TintEnemyPacks.Value;
        bool used = _hp != null && _hp.used;
        for (int ri = 0; ri < _renderers.Length; ri++)
        {
            var r = _renderers[ri];
            if (r == null) continue;
            var mats = r.materials;
            if (mats == null) continue;
            // The shorter of the live material count and the captured row, so a material count
            // that changed after capture cannot index past either array.
            int n = Mathf.Min(mats.Length, _hasColor[ri].Length);
            for (int i = 0; i < n; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                if (_hasColor[ri][i]) m.color = prot ? ProtectedBody : (plus ? BodyColor : _origColor[ri][i]);
                if (_hasEmission[ri][i])
                {
                    if (used)
                    {
                    }
                    else if (prot)
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", ProtectedEmission);
                    }
                    else if (plus && _isPlus[ri][i])
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", PlusEmission);
                    }
                    else
                    {
                        // Restores the captured emission and turns the keyword off again only if
                        // it was off originally, so the unprotected look matches the pack as it
                        // was found.
                        m.SetColor("_EmissionColor", _origEmission[ri][i]);
                        if (!_emissionWasOn[ri][i]) m.DisableKeyword("_EMISSION");
                    }
                }
            }
        }
        if (_hasLight && _light != null) _light.color = prot ? ProtectedLight : (plus ? PlusLight : _origLight);
    }
    /// <summary>
    /// Waits up to 8 seconds of game time for the item's icon to exist, then one more frame. It
    /// then checks that this component is still alive and started before re-baking, and does so
    /// only with tinting enabled.
    /// </summary>
    private IEnumerator RebakeIconRoutine()
    {
        var attr = GetComponent<ItemAttributes>();
        if (attr == null) yield break;
        float timeout = 8f;
        while (!attr.hasIcon && timeout > 0f)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }
        yield return null;
        if (this == null || !_started) yield break;
        if (HealthPackProtection.TintEnemyPacks == null || !HealthPackProtection.TintEnemyPacks.Value) yield break;
        var maker = attr.GetComponentInChildren<SemiIconMaker>(true);
        if (maker == null) yield break;
        RebakeNow(attr, maker);
    }
    /// <summary>
    /// The icon must show the yellow-plus look, not the protected white. So the battery visual is
    /// hidden and _protected is cleared before Apply and the capture. The finally block restores
    /// the flag, reapplies the tint, shows the battery again and deactivates the icon maker's
    /// object, even if the bake throws.
    /// </summary>
    private void RebakeNow(ItemAttributes attr, SemiIconMaker maker)
    {
        var batteryVisual = attr.GetComponentInChildren<BatteryVisualLogic>(true);
        bool hadBattery = batteryVisual != null && batteryVisual.gameObject.activeSelf;
        bool wasProtected = _protected;
        try
        {
            if (batteryVisual != null && hadBattery) batteryVisual.gameObject.SetActive(false);
            _protected = false;
            Apply();
            Sprite sprite = maker.CreateIconFromRenderTexture();
            if (sprite != null)
            {
                attr.icon = sprite;
                RefreshEquippedSlotIcon(attr);
                HealthPackProtection.Debug("Re-baked tinted inventory icon for " + name);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[EnemyPackTint] icon re-bake failed: {e.Message}");
        }
        finally
        {
            _protected = wasProtected;
            Apply();
            if (batteryVisual != null && hadBattery) batteryVisual.gameObject.SetActive(true);
            if (maker != null) maker.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Updates only the first inventory spot holding this item, so an already equipped pack shows
    /// the new icon. Errors are swallowed.
    /// </summary>
    private static void RefreshEquippedSlotIcon(ItemAttributes attr)
    {
        try
        {
            var equippable = attr.GetComponent<ItemEquippable>();
            if (equippable == null || Inventory.instance == null) return;
            foreach (var spot in Inventory.instance.GetAllSpots())
            {
                if (spot != null && spot.CurrentItem == equippable)
                {
                    spot.UpdateUI();
                    return;
                }
            }
        }
        catch { }
    }
    /// <summary>
    /// Puts every captured color, emission and keyword state back, and the light color too.
    /// HasProperty is checked again in case a material changed. Clearing _renderers makes any later
    /// call return at once.
    /// </summary>
    private void OnDestroy()
    {
        if (_renderers == null) return;
        for (int ri = 0; ri < _renderers.Length; ri++)
        {
            var r = _renderers[ri];
            if (r == null) continue;
            var mats = r.materials;
            if (mats == null) continue;
            int n = Mathf.Min(mats.Length, _hasColor[ri].Length);
            for (int i = 0; i < n; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                if (_hasColor[ri][i] && m.HasProperty("_Color")) m.color = _origColor[ri][i];
                if (_hasEmission[ri][i] && m.HasProperty("_EmissionColor"))
                {
                    m.SetColor("_EmissionColor", _origEmission[ri][i]);
                    if (!_emissionWasOn[ri][i]) m.DisableKeyword("_EMISSION");
                }
            }
        }
        if (_hasLight && _light != null) _light.color = _origLight;
        _renderers = null;
    }
}
internal static class HealthPackTintSync
{
    /// <summary>
    /// The Photon event code this mod uses for protect/unprotect messages; payload is [viewID, on].
    /// </summary>
    private const byte TintEventCode = 188;
    private static readonly HashSet<int> _protectedViews = new HashSet<int>();
    private static bool _hooked;
    /// <summary>
    /// Subscribes at most once. If the networking client is not there yet, it returns without
    /// setting _hooked, so a later call tries again.
    /// </summary>
    internal static void EnsureHooked()
    {
        if (_hooked) return;
        try
        {
            if (PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _hooked = true;
        }
        catch { }
    }
    internal static bool IsProtected(GameObject pack)
    {
        if (pack == null) return false;
        var pv = pack.GetComponent<PhotonView>();
        // A view ID of 0 counts as unassigned and is never looked up.
        return pv != null && pv.ViewID != 0 && _protectedViews.Contains(pv.ViewID);
    }
    /// <summary>
    /// Applies locally first. In multiplayer it then sends a reliable event to the other clients
    /// only, because the sender has already applied the change. Packs without a valid view ID stay
    /// local.
    /// </summary>
    internal static void SetProtected(GameObject pack, bool on)
    {
        if (pack == null) return;
        ApplyLocal(pack, on);
        if (!SemiFunc.IsMultiplayer()) return;
        var pv = pack.GetComponent<PhotonView>();
        if (pv == null || pv.ViewID == 0) return;
        try
        {
            var opts = new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(TintEventCode, new object[] { pv.ViewID, on }, opts, ExitGames.Client.Photon.SendOptions.SendReliable);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[HealthPackTint] broadcast: {e.Message}"); }
    }
    private static void ApplyLocal(GameObject pack, bool on)
    {
        if (pack == null) return;
        var pv = pack.GetComponent<PhotonView>();
        if (pv != null && pv.ViewID != 0)
        {
            // The set is updated even if the pack has no EnemyPackTint yet, so the component's
            // Start can read the state later.
            if (on) _protectedViews.Add(pv.ViewID); else _protectedViews.Remove(pv.ViewID);
        }
        var tint = pack.GetComponent<EnemyPackTint>();
        if (tint != null) tint.SetProtected(on);
    }
    private static void OnEvent(ExitGames.Client.Photon.EventData ev)
    {
        if (ev.Code != TintEventCode) return;
        try
        {
            // When a master client is known, events from any other sender are ignored. A malformed
            // payload makes the casts throw, which the catch logs.
            if (PhotonNetwork.MasterClient != null && ev.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            if (!(ev.CustomData is object[] data) || data.Length < 2) return;
            int viewId = (int)data[0];
            bool on = (bool)data[1];
            var pv = PhotonView.Find(viewId);
            if (pv != null) ApplyLocal(pv.gameObject, on);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[HealthPackTint] event: {e.Message}"); }
    }
}
[HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
internal static class HPP_EnemyDespawnPatch
{
    /// <summary>
    /// Counts the spawned valuables before Despawn runs, so Postfix can tell whether this despawn
    /// dropped an orb; for example, a count of 2 before and 3 after means a drop.
    /// </summary>
    private static void Prefix(EnemyParent __instance, out int __state)
    {
        __state = ShopItemsSpawnInLevel.GetSpawnValuableCurrent(__instance);
    }
    /// <summary>
    /// Runs only on the host or in single player, with protection enabled. It pairs a pack when an
    /// orb dropped, or on any kill with zero health when HealthPackEveryKill is on, and runs the
    /// pairing coroutine on the enemy's parent object.
    /// </summary>
    private static void Postfix(EnemyParent __instance, int __state)
    {
        if (HealthPackProtection.EnableHealthPackProtection == null || !HealthPackProtection.EnableHealthPackProtection.Value) return;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        var enemy = __instance.Enemy;
        if (enemy == null) return;
        bool killed = enemy.HasHealth && enemy.Health != null && enemy.Health.healthCurrent <= 0;
        bool orbDropped = ShopItemsSpawnInLevel.GetSpawnValuableCurrent(__instance) > __state;
        bool fire = orbDropped || (killed && HealthPackProtection.HealthPackEveryKill.Value);
        if (!fire) return;
        Vector3 pos = ShopItemsSpawnInLevel.EnemyPackSpawnPosition(__instance);
        HealthPackProtection.Debug($"Kill on {__instance.name} (orbDropped={orbDropped}); pairing a protected pack.");
        __instance.StartCoroutine(HealthPackProtection.PairPackRoutine(pos, __instance.difficulty));
    }
}
[HarmonyPatch(typeof(ItemHealthPack), "Start")]
internal static class EPT_AttachPatch
{
    /// <summary>
    /// Adds the tint component only to packs from enemies, only if at least one of the two tint
    /// settings is on, and never twice on the same pack.
    /// </summary>
    private static void Postfix(ItemHealthPack __instance)
    {
        try
        {
            if (!IsEnemyPack(__instance)) return;
            bool tint = HealthPackProtection.TintEnemyPacks != null && HealthPackProtection.TintEnemyPacks.Value;
            bool lockW = HealthPackProtection.WhiteTintWhileProtected != null && HealthPackProtection.WhiteTintWhileProtected.Value;
            if (!tint && !lockW) return;
            if (__instance.GetComponent<EnemyPackTint>() == null)
                __instance.gameObject.AddComponent<EnemyPackTint>();
        }
        catch { }
    }
    /// <summary>
    /// A pack counts as an enemy pack if it has the spawned-item tracker, or if its first Photon
    /// instantiation datum is this mod's marker string.
    /// </summary>
    private static bool IsEnemyPack(ItemHealthPack hp)
    {
        if (hp == null) return false;
        if (hp.GetComponent<SISL_SpawnedItemTracker>() != null) return true;
        var pv = hp.GetComponent<PhotonView>();
        var data = pv != null ? pv.InstantiationData : null;
        return data != null && data.Length >= 1 && data[0] as string == "NorsaVelSISL";
    }
}
/// <summary>
/// Once a pack has been used it gets a fragility multiplier of 50 and zero health, and any forced
/// indestructibility is cleared. Its grab object is added to SpentTanks, after entries for
/// destroyed objects are pruned, so later indestructible overrides can be refused.
/// </summary>
[HarmonyPatch]
internal static class HPP_EmptyTankFragilePatch
{
    private static readonly HashSet<PhysGrabObject> SpentTanks = new HashSet<PhysGrabObject>();
    private const float FragileMultiplier = 50f;
    private static float _lastSurviveLog;
    private static bool Active
    {
        get => HealthPackProtection.EmptyTanksFragile != null && HealthPackProtection.EmptyTanksFragile.Value;
    }
    [HarmonyPatch(typeof(ItemHealthPack), "UsedRPC")]
    [HarmonyPostfix]
    private static void MakeFragile(ItemHealthPack __instance)
    {
        try
        {
            if (!Active) return;
            var detector = __instance.GetComponentInChildren<PhysGrabObjectImpactDetector>();
            if (detector != null) detector.fragilityMultiplier = FragileMultiplier;
            var grab = __instance.GetComponent<PhysGrabObject>();
            if (grab == null) return;
            SpentTanks.RemoveWhere(p => p == null);
            SpentTanks.Add(grab);
            grab.ResetIndestructible();
            var nv = __instance.GetComponent<NotValuableObject>();
            if (nv != null) nv.healthCurrent = 0;
        }
        catch { }
    }
    [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.OverrideIndestructible))]
    [HarmonyPrefix]
    private static bool BlockIndestructible(PhysGrabObject __instance)
    {
        // Returning false skips OverrideIndestructible. That happens only for a spent tank while
        // the feature is active; every other object, or all objects when the feature is off, runs
        // the original.
        return !(SpentTanks.Count > 0 && SpentTanks.Contains(__instance)) || !Active;
    }
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.ImpactLight))]
    [HarmonyPostfix]
    private static void LogLight(PhysGrabObjectImpactDetector __instance) => LogSurvivedHit(__instance);
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.ImpactMedium))]
    [HarmonyPostfix]
    private static void LogMedium(PhysGrabObjectImpactDetector __instance) => LogSurvivedHit(__instance);
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.ImpactHeavy))]
    [HarmonyPostfix]
    private static void LogHeavy(PhysGrabObjectImpactDetector __instance) => LogSurvivedHit(__instance);
    /// <summary>
    /// Host-side debug trace for a spent tank that was hit while still protected from breaking. At
    /// most one log every 0.5 s.
    /// </summary>
    private static void LogSurvivedHit(PhysGrabObjectImpactDetector __instance)
    {
        if (SpentTanks.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!__instance.isIndestructible && !__instance.destroyDisable) return;
        PhysGrabObject pgo = __instance.physGrabObject;
        if (pgo == null || !SpentTanks.Contains(pgo) || Time.time - _lastSurviveLog < 0.5f) return;
        _lastSurviveLog = Time.time;
        HealthPackProtection.Debug(
            "Spent tank '" + pgo.name + "' survived a hit: "
            + $"isIndestructible={__instance.isIndestructible} destroyDisable={__instance.destroyDisable} "
            + $"grabbed={pgo.playerGrabbing.Count > 0}");
    }
}
