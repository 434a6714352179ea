/*
 * Shows each enemy's health as floating text above it, and pops up damage numbers when an enemy is
 * hurt. Harmony postfixes on EnemyHealth drive the flow: Awake and OnSpawn start a retrying
 * creation coroutine, the death RPCs remove the label, and Hurt spawns a damage popup and then
 * refreshes or removes the label. SEH_Manager keeps two static dictionaries keyed by EnemyHealth,
 * one for the live label and one for the pending creation coroutine, and its remove and cleanup
 * methods keep the two in step. A label is cloned from the world-space UI parent's TTS prefab, and
 * the clone's TTS component is swapped for SEH_EnemyHealthUI, which follows the enemy, fades with
 * camera distance and hides when a raycast finds an occluder. Coroutines run on the plugin
 * instance, and each caller falls back to a synchronous attempt when that instance cannot start
 * one.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using NorsaVel;

namespace NorsaVel.Features
{
    internal static class SEH_Manager
    {
        /// <summary>
        /// Holds at most one label per enemy. An entry whose label GameObject was destroyed
        /// compares equal to null through Unity's operator, so CreateHealthUI and
        /// CleanupStaleHealthUIEntries drop it.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<EnemyHealth, SEH_EnemyHealthUI> HealthUIElements
            = new System.Collections.Generic.Dictionary<EnemyHealth, SEH_EnemyHealthUI>();
        /// <summary>
        /// Holds the pending creation coroutine per enemy. The coroutine removes its own entry when
        /// it ends, and StopCreateHealthCoroutine removes the entry when the coroutine is
        /// cancelled.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<EnemyHealth, Coroutine> CreateHealthCoroutines
            = new System.Collections.Generic.Dictionary<EnemyHealth, Coroutine>();

        /// <summary>
        /// Unity cannot start a coroutine on an inactive or disabled MonoBehaviour, so this returns
        /// null instead, and every caller treats null as "do the work now without waiting".
        /// </summary>
        internal static Coroutine StartPluginCoroutine(IEnumerator routine)
        {
            var instance = Plugin.Instance;
            if (instance == null || routine == null || !instance.isActiveAndEnabled)
                return null;
            return instance.StartCoroutine(routine);
        }

        internal static void StopPluginCoroutine(Coroutine coroutine)
        {
            var instance = Plugin.Instance;
            if (instance != null && coroutine != null)
                instance.StopCoroutine(coroutine);
        }

        internal static Enemy GetEnemy(EnemyHealth enemyHealth) =>
            enemyHealth == null ? null : enemyHealth.enemy;

        internal static int GetHealthCurrent(EnemyHealth enemyHealth) =>
            enemyHealth == null ? 0 : enemyHealth.healthCurrent;

        internal static void SetHealthCurrent(EnemyHealth enemyHealth, int value)
        {
            if (enemyHealth != null)
                enemyHealth.healthCurrent = value;
        }

        internal static bool GetDead(EnemyHealth enemyHealth) =>
            enemyHealth != null && enemyHealth.dead;

        /// <summary>
        /// Falls back from the enemy's center transform to its root transform, then to the health
        /// object's transform, and returns the world origin only when none of these exist.
        /// </summary>
        internal static Vector3 GetEnemyPosition(Enemy enemy, EnemyHealth enemyHealth)
        {
            if (enemy != null && enemy.CenterTransform != null)
                return enemy.CenterTransform.position;
            if (enemy != null && enemy.transform != null)
                return enemy.transform.position;
            if (enemyHealth != null && enemyHealth.transform != null)
                return enemyHealth.transform.position;
            return Vector3.zero;
        }

        internal static EnemyRigidbody GetEnemyRigidbody(Enemy enemy) =>
            enemy == null ? null : enemy.Rigidbody;

        /// <summary>
        /// A label may exist only while the setting is on, the enemy is alive, and its Enemy is
        /// present and not in the Despawn state.
        /// </summary>
        internal static bool IsEnemyHealthDisplayable(EnemyHealth enemyHealth)
        {
            if (!ShowEnemyHealth.ShowHealth.Value || enemyHealth == null || GetDead(enemyHealth))
                return false;
            Enemy enemy = GetEnemy(enemyHealth);
            return enemy != null && enemy.CurrentState != EnemyState.Despawn;
        }

        /// <summary>
        /// Stops any earlier attempt first, so one enemy never has two creation coroutines racing
        /// to add labels.
        /// </summary>
        internal static void StartOrRestartCreateHealthCoroutine(EnemyHealth enemyHealth)
        {
            if (enemyHealth == null)
                return;

            StopCreateHealthCoroutine(enemyHealth);
            Coroutine coroutine = StartPluginCoroutine(DelayedCreateHealthUI(enemyHealth));
            // When no coroutine could start, a fresh enumerator runs only up to its first yield.
            // It creates the label if conditions already allow it; otherwise nothing ever advances
            // it again, so no later retry happens.
            if (coroutine != null)
                CreateHealthCoroutines[enemyHealth] = coroutine;
            else // no coroutine can run: the first creation attempt runs at once
                DelayedCreateHealthUI(enemyHealth).MoveNext();
        }

        internal static void StopCreateHealthCoroutine(EnemyHealth enemyHealth)
        {
            if (enemyHealth != null && CreateHealthCoroutines.TryGetValue(enemyHealth, out var coroutine))
            {
                CreateHealthCoroutines.Remove(enemyHealth);
                StopPluginCoroutine(coroutine);
            }
        }

        /// <summary>
        /// Retries label creation until a label exists, the setting is off, or the enemy dies or
        /// despawns. It retries every frame for the first 3 s of real time, then every 0.5 s of
        /// scaled time. For example, when started at realtime 10.0, it polls each frame until 13.0
        /// and then twice a second.
        /// </summary>
        internal static IEnumerator DelayedCreateHealthUI(EnemyHealth enemyHealth)
        {
            float fastRetryUntil = Time.realtimeSinceStartup + 3f;

            while (ShowEnemyHealth.ShowHealth.Value && enemyHealth != null && !GetDead(enemyHealth))
            {
                Enemy enemy = GetEnemy(enemyHealth);
                // A null Enemy keeps the loop waiting for the reference to appear; only a Despawn
                // state ends the loop.
                if (enemy == null || enemy.CurrentState != EnemyState.Despawn)
                {
                    if (enemy != null && WorldSpaceUIParent.instance != null && WorldSpaceUIParent.instance.TTSPrefab != null)
                    {
                        CreateHealthUI(enemyHealth, GetEnemyPosition(enemy, enemyHealth));
                        // CreateHealthUI can return without adding anything, so success is judged
                        // by whether the dictionary now holds the enemy.
                        if (HealthUIElements.ContainsKey(enemyHealth))
                            break;
                    }

                    if (Time.realtimeSinceStartup < fastRetryUntil)
                        yield return null;
                    else
                        yield return new WaitForSeconds(0.5f);
                    continue;
                }
                break;
            }

            // This runs only on a natural exit. A stopped coroutine never reaches it, and
            // StopCreateHealthCoroutine has already removed that entry.
            CreateHealthCoroutines.Remove(enemyHealth);
        }

        /// <summary>
        /// Reuses a living label by calling Show on it again, which reapplies font settings.
        /// Otherwise it clones a new label, positions it at the enemy, registers it, and binds it a
        /// frame later.
        /// </summary>
        internal static void CreateHealthUI(EnemyHealth enemyHealth, Vector3 enemyPosition)
        {
            if (!IsEnemyHealthDisplayable(enemyHealth))
            {
                RemoveHealthUI(enemyHealth);
                return;
            }

            if (WorldSpaceUIParent.instance == null || WorldSpaceUIParent.instance.TTSPrefab == null)
                return;

            Vector3 screenspaceOffset = Vector3.zero;

            if (HealthUIElements.TryGetValue(enemyHealth, out var existing))
            {
                if (existing != null && existing.gameObject != null)
                {
                    existing.Show(enemyHealth, screenspaceOffset);
                    return;
                }
                // A registered label whose GameObject was destroyed is forgotten here, so a new
                // one is built below.
                HealthUIElements.Remove(enemyHealth);
            }

            if (HealthUIElements.ContainsKey(enemyHealth))
                return;

            // Parented under the world-space UI parent, so the clone lives in the same canvas as
            // the game's own world-space labels.
            GameObject ui = UnityEngine.Object.Instantiate(
                WorldSpaceUIParent.instance.TTSPrefab,
                WorldSpaceUIParent.instance.transform.position,
                WorldSpaceUIParent.instance.transform.rotation,
                WorldSpaceUIParent.instance.transform
            );

            // Unity defers Destroy to the end of the frame, so for the rest of this frame the TTS
            // component and the new label component both sit on the object.
            UnityEngine.Object.Destroy(ui.GetComponent<WorldSpaceUITTS>());
            SEH_EnemyHealthUI healthUI = ui.AddComponent<SEH_EnemyHealthUI>();
            SetChildPosition(healthUI, enemyPosition);
            // Registered before Show runs, so Show's self-removal through RemoveHealthUI(this) can
            // find the label's key.
            HealthUIElements.Add(enemyHealth, healthUI);

            // With no coroutine available, binding happens immediately. A failure removes the
            // half-built label so the dictionary never keeps a label that was never bound.
            if (StartPluginCoroutine(DelayedShowHealthUI(healthUI, enemyHealth, screenspaceOffset)) == null)
            {
                try { healthUI.Show(enemyHealth, screenspaceOffset); }
                catch (Exception ex)
                {
                    Plugin.Log.LogDebug($"[ShowEnemyHealth] immediate ShowHealthUI fallback failed: {ex}");
                    RemoveHealthUI(enemyHealth);
                }
            }
        }

        /// <summary>
        /// Waits one frame, then rechecks displayability, because the enemy may die or despawn
        /// between creation and binding.
        /// </summary>
        internal static IEnumerator DelayedShowHealthUI(SEH_EnemyHealthUI healthUI, EnemyHealth enemyHealth, Vector3 offset)
        {
            yield return null;
            try
            {
                if (!IsEnemyHealthDisplayable(enemyHealth))
                {
                    RemoveHealthUI(enemyHealth);
                    yield break;
                }
                healthUI.Show(enemyHealth, offset);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug($"[ShowEnemyHealth] DelayedShowHealthUI exception: {ex}");
                // Removal is guarded as well, so the error path cannot throw out of the coroutine.
                try { RemoveHealthUI(enemyHealth); } catch { }
            }
        }

        /// <summary>
        /// Unity's null check also catches destroyed enemies. Those, like true nulls, cannot be
        /// looked up reliably, so a full sweep of stale entries runs instead.
        /// </summary>
        internal static void RemoveHealthUI(EnemyHealth enemyHealth)
        {
            if (enemyHealth == null)
            {
                CleanupStaleHealthUIEntries();
                return;
            }

            // Cancels pending creation first, or the coroutine could rebuild the label right after
            // it is removed.
            StopCreateHealthCoroutine(enemyHealth);
            if (HealthUIElements.TryGetValue(enemyHealth, out var healthUI))
            {
                HealthUIElements.Remove(enemyHealth);
                if (healthUI != null && healthUI.gameObject != null)
                    UnityEngine.Object.Destroy(healthUI.gameObject);
            }
        }

        /// <summary>
        /// Finds the label's key by linear scan over the registered labels, then unregisters it.
        /// </summary>
        internal static void RemoveHealthUI(SEH_EnemyHealthUI healthUI)
        {
            if (healthUI == null)
            {
                CleanupStaleHealthUIEntries();
                return;
            }

            EnemyHealth foundKey = null;
            bool foundExisting = false;
            foreach (var pair in HealthUIElements)
            {
                if (pair.Value == healthUI)
                {
                    foundKey = pair.Key;
                    foundExisting = true;
                    break;
                }
            }

            if (foundExisting)
            {
                StopCreateHealthCoroutine(foundKey);
                HealthUIElements.Remove(foundKey);
            }

            // The label's object is destroyed even when it was not registered.
            if (healthUI.gameObject != null)
                UnityEngine.Object.Destroy(healthUI.gameObject);
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because a Dictionary cannot be modified
        /// while it is being enumerated. A key matches when its enemy was destroyed or its value is
        /// gone.
        /// </summary>
        internal static void CleanupStaleHealthUIEntries()
        {
            var removeElements = new System.Collections.Generic.List<EnemyHealth>();
            var removeCoroutines = new System.Collections.Generic.List<EnemyHealth>();

            foreach (var pair in HealthUIElements)
            {
                if (pair.Key == null || pair.Value == null || pair.Value.gameObject == null)
                    removeElements.Add(pair.Key);
            }
            foreach (var pair in CreateHealthCoroutines)
            {
                if (pair.Key == null || pair.Value == null)
                    removeCoroutines.Add(pair.Key);
            }

            // Stale coroutine entries are only dropped from tracking; StopCoroutine is not called
            // for them.
            foreach (var key in removeCoroutines)
                CreateHealthCoroutines.Remove(key);

            foreach (var key in removeElements)
            {
                if (HealthUIElements.TryGetValue(key, out var healthUI) &&
                    healthUI != null && healthUI.gameObject != null)
                    UnityEngine.Object.Destroy(healthUI.gameObject);
                HealthUIElements.Remove(key);
            }
        }

        /// <summary>
        /// Clones the game's value-lost prefab for a damage popup, then attaches occlusion
        /// handling, sets position and value, styles the text, and appends the popup to the
        /// parent's valueLostList.
        /// </summary>
        internal static void CreateDamageUI(int damage, Vector3 worldPosition, Enemy enemy, EnemyHealth enemyHealth)
        {
            if (!ShowEnemyHealth.ShowEnemyDamage.Value)
                return;

            WorldSpaceUIParent parent = WorldSpaceUIParent.instance;
            if (parent == null || parent.valueLostPrefab == null)
                return;

            GameObject ui = UnityEngine.Object.Instantiate(
                parent.valueLostPrefab,
                parent.transform.position,
                parent.transform.rotation,
                parent.transform
            );

            WorldSpaceUIValueLost valueLost = ui.GetComponent<WorldSpaceUIValueLost>();
            // A clone without the expected component is destroyed at once rather than left as an
            // empty popup.
            if (valueLost == null)
            {
                UnityEngine.Object.Destroy(ui);
                return;
            }

            var occlusion = ui.GetComponent<SEH_DamageTextOcclusion>() ?? ui.AddComponent<SEH_DamageTextOcclusion>();
            occlusion.Initialize(valueLost, enemy, enemyHealth, GetEnemyRigidbody(enemy));

            valueLost.worldPosition = worldPosition;
            valueLost.value = damage;

            // Text styling waits a frame when possible; otherwise it is attempted once right away.
            if (StartPluginCoroutine(DelayedSetText(valueLost, $"-{damage}")) == null)
                TrySetDamageText(valueLost, $"-{damage}");

            parent.valueLostList?.Add(valueLost);
        }

        /// <summary>
        /// Makes two attempts one frame apart; a second failure is silently ignored.
        /// </summary>
        internal static IEnumerator DelayedSetText(WorldSpaceUIValueLost valueLost, string targetText)
        {
            yield return null;
            if (!TrySetDamageText(valueLost, targetText))
            {
                yield return null;
                TrySetDamageText(valueLost, targetText);
            }
        }

        /// <summary>
        /// Writes the damage as "-N" (25 becomes "-25") with the configured size. It returns false
        /// only when the component or its text is missing, so unparsable colour strings still count
        /// as success.
        /// </summary>
        internal static bool TrySetDamageText(WorldSpaceUIValueLost valueLost, string targetText)
        {
            if (valueLost == null)
                return false;

            TMPro.TextMeshProUGUI tmp = valueLost.text;
            if (tmp == null)
                return false;

            tmp.text = targetText;
            tmp.fontSize = ShowEnemyHealth.DamageFontSize.Value;
            // Blue is the fallback when the highlight colour string does not parse; a parsed
            // colour replaces it on the next line.
            tmp.color = Color.blue;

            if (ColorUtility.TryParseHtmlString(ShowEnemyHealth.DamageFontHighlightColor.Value, out Color highlightColor))
                tmp.color = highlightColor;

            // The configured font colour goes to valueLost.textColor, with cyan as the fallback.
            if (ColorUtility.TryParseHtmlString(ShowEnemyHealth.DamageFontColor.Value, out Color color))
                valueLost.textColor = color;
            else
                valueLost.textColor = Color.cyan;

            return true;
        }

        internal static void SetChildPosition(WorldSpaceUIChild child, Vector3 position)
        {
            if (child != null)
                child.worldPosition = position;
        }

        internal static void SetChildPositionOffset(WorldSpaceUIChild child, Vector3 offset)
        {
            if (child != null)
                child.positionOffset = offset;
        }
    }

    internal static class SEH_OcclusionHelper
    {
        /// <summary>
        /// Layers absent from the project's layer table return -1 and are skipped. For example, if
        /// only layers 0 and 16 existed, the mask would be 1 | 65536 = 65537. A mask of 0 makes
        /// IsOccluded always report false.
        /// </summary>
        internal static int BuildOcclusionMask()
        {
            int mask = 0;
            AddLayer(ref mask, "Default");
            AddLayer(ref mask, "StaticGrabObject");
            AddLayer(ref mask, "PhysGrabObject");
            AddLayer(ref mask, "PhysGrabObjectCart");
            AddLayer(ref mask, "PhysGrabObjectHinge");
            return mask;
        }

        /// <summary>
        /// Casts one ray from the camera to the label against the mask, ignoring triggers. Any hit
        /// outside the enemy's own hierarchies counts as occlusion, so hit order does not matter.
        /// </summary>
        internal static bool IsOccluded(Camera mainCamera, Vector3 labelPosition, int occlusionMask, Enemy enemy, EnemyHealth enemyHealth, EnemyRigidbody enemyRigidBody)
        {
            if (mainCamera == null || occlusionMask == 0)
                return false;

            Vector3 start = mainCamera.transform.position;
            Vector3 toLabel = labelPosition - start;
            float distance = toLabel.magnitude;
            // A label at the camera's position has no direction to cast along, so it is treated as
            // visible.
            if (distance <= Mathf.Epsilon)
                return false;

            RaycastHit[] hits = Physics.RaycastAll(
                start,
                toLabel.normalized,
                distance,
                occlusionMask,
                QueryTriggerInteraction.Ignore
            );

            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider != null && !IsCurrentEnemyCollider(collider, enemy, enemyHealth, enemyRigidBody))
                    return true;
            }

            return false;
        }

        private static void AddLayer(ref int mask, string layerName)
        {
            int layer = LayerMask.NameToLayer(layerName);
            if (layer >= 0)
                mask |= 1 << layer;
        }

        /// <summary>
        /// A hit belongs to the enemy when its collider sits under the enemy, its rigidbody or its
        /// health object. IsChildOf is also true for the transform itself.
        /// </summary>
        private static bool IsCurrentEnemyCollider(Collider collider, Enemy enemy, EnemyHealth enemyHealth, EnemyRigidbody enemyRigidBody)
        {
            Transform colliderTransform = collider.transform;
            return IsInHierarchy(colliderTransform, enemy != null ? enemy.transform : null)
                || IsInHierarchy(colliderTransform, enemyRigidBody != null ? enemyRigidBody.transform : null)
                || IsInHierarchy(colliderTransform, enemyHealth != null ? enemyHealth.transform : null);
        }

        private static bool IsInHierarchy(Transform colliderTransform, Transform ownerTransform)
        {
            return colliderTransform != null && ownerTransform != null && colliderTransform.IsChildOf(ownerTransform);
        }
    }

    /// <summary>
    /// Shows one enemy's health as "current/max". Show binds the label to the enemy once, and
    /// Update then tracks the enemy's position, smooths the height offset, applies range, distance
    /// fade and occlusion, and removes the label when the enemy becomes undisplayable.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(TMPro.TextMeshProUGUI))]
    internal class SEH_EnemyHealthUI : WorldSpaceUIChild
    {
        private Vector3 scale = Vector3.one;

        private Enemy currEnemy;
        private EnemyHealth currEnemyHealth;
        private EnemyRigidbody enemyRigidBody;
        private TMPro.TextMeshProUGUI text;
        private bool initialized = false;
        /// <summary>
        /// Enemy anchor position without the height offset; range and fade distances are measured
        /// from here.
        /// </summary>
        internal Vector3 newWorldPosition = new Vector3();

        private Vector3 worldspaceOffset = new Vector3();
        /// <summary>
        /// Height above the anchor that worldspaceOffset eases toward, recomputed from collider
        /// bounds.
        /// </summary>
        private Vector3 targetWorldspaceOffset = new Vector3();
        private bool isOccluded;
        /// <summary>
        /// Earliest Time.time at which the next occlusion raycast may run.
        /// </summary>
        private float nextOcclusionCheckTime;

        private int occlusionMask;
        private int frameCounter = 0;
        /// <summary>
        /// Target offset is recomputed once every this many frames rather than every frame.
        /// </summary>
        public int recalcIntervalFrames = 50;
        public float worldspaceOffsetLerpRate = 5f;

        /// <summary>
        /// Text starts fully transparent, and Update alone decides when it becomes visible.
        /// </summary>
        void Awake()
        {
            SEH_Manager.SetChildPositionOffset(this, new Vector3(0f, -.05f, 0f));
            scale = Vector3.one;
            text = GetComponent<TMPro.TextMeshProUGUI>();
            text.alpha = 0f;
            occlusionMask = SEH_OcclusionHelper.BuildOcclusionMask();
        }

        /// <summary>
        /// Font colour and size are reapplied on every call, so a repeat Show after a hit picks up
        /// changed settings. Binding to an enemy happens only on the first call.
        /// </summary>
        public void Show(EnemyHealth enemyHealth, Vector3 screenspaceOffset)
        {
            if (!ShowEnemyHealth.ShowHealth.Value)
            {
                SEH_Manager.RemoveHealthUI(currEnemyHealth != null ? currEnemyHealth : enemyHealth);
                return;
            }

            text.color = Color.gray;
            if (ColorUtility.TryParseHtmlString(ShowEnemyHealth.HealthFontColor.Value, out Color color))
                text.color = color;
            text.fontSize = ShowEnemyHealth.HealthFontSize.Value;

            if (currEnemy != null && currEnemyHealth != null)
                return;

            SEH_Manager.SetChildPositionOffset(this, screenspaceOffset);
            currEnemyHealth = enemyHealth;
            currEnemy = SEH_Manager.GetEnemy(enemyHealth);
            // The label is already registered, so the overload that removes by label finds and
            // drops it.
            if (currEnemy == null)
            {
                SEH_Manager.RemoveHealthUI(this);
                return;
            }

            newWorldPosition = SEH_Manager.GetEnemyPosition(currEnemy, currEnemyHealth);
            SEH_Manager.SetChildPosition(this, newWorldPosition);

            enemyRigidBody = SEH_Manager.GetEnemyRigidbody(currEnemy);
            UpdateTargetWorldSpaceOffset();
            // The first offset is snapped instead of eased, so a new label does not slide up from
            // the enemy's pivot.
            worldspaceOffset = targetWorldspaceOffset;

            UpdateTextValues();

            initialized = true;
            // Stays invisible until the first Update computes visibility.
            text.alpha = 0f;
        }

        /// <summary>
        /// Sets the target height to the top of the union of all non-trigger collider bounds, plus
        /// 0.15, measured from the enemy's pivot and clamped to [0.5, 12]. For example, a pivot at
        /// y 1.0 and a top at 2.6 give 1.75, while a top at 1.1 gives 0.25, which is raised to 0.5.
        /// </summary>
        internal void UpdateTargetWorldSpaceOffset()
        {
            if (enemyRigidBody == null) return;

            Bounds bounds = new Bounds();
            bool foundCollider = false;

            Collider[] colliders = enemyRigidBody.GetComponentsInChildren<Collider>();

            foreach (Collider c in colliders)
            {
                if (c == null || c.isTrigger)
                {
                    continue;
                }

                // The first collider seeds the bounds, because encapsulating into a default Bounds
                // would pull the world origin into the box.
                if (!foundCollider)
                {
                    bounds = c.bounds;
                    foundCollider = true;
                }
                else
                {
                    bounds.Encapsulate(c.bounds);
                }
            }

            if (!foundCollider)
            {
                // Fallback: fixed 1m offset to avoid running into world
                targetWorldspaceOffset = new Vector3(0f, 1f, 0f);
                return;
            }

            // Calculate height offset based on combined collider bounds
            float enemyPivotY = SEH_Manager.GetEnemyPosition(currEnemy, currEnemyHealth).y;
            float topY = bounds.max.y;
            float offsetHeight = topY - enemyPivotY + 0.15f;  // Small margin above top
            offsetHeight = Mathf.Clamp(offsetHeight, 0.5f, 12f);

            targetWorldspaceOffset = new Vector3(0f, offsetHeight, 0f);
        }

        /// <summary>
        /// Negative health is shown as zero, so -5 of 100 reads "0/100".
        /// </summary>
        internal void UpdateTextValues()
        {
            if (currEnemy != null && currEnemyHealth != null && text != null)
            {
                int currentShownHealth = Mathf.Max(0, currEnemyHealth.healthCurrent);
                int maxHealth = currEnemyHealth.health;

                text.text = $"{currentShownHealth}/{maxHealth}";
            }
        }

        /// <summary>
        /// The order matters: the label is removed first if it is invalid, then the offset and
        /// position are updated before base.Update, and visibility is set last.
        /// </summary>
        public override void Update()
        {
            if (!initialized)
                return;

            if (currEnemyHealth == null || currEnemy == null)
            {
                SEH_Manager.RemoveHealthUI(this);
                return;
            }

            if (!SEH_Manager.IsEnemyHealthDisplayable(currEnemyHealth))
            {
                SEH_Manager.RemoveHealthUI(currEnemyHealth);
                return;
            }

            // With the default interval of 50, the collider bounds are scanned once every 50
            // frames.
            frameCounter++;
            if (frameCounter >= recalcIntervalFrames)
            {
                frameCounter = 0;
                UpdateTargetWorldSpaceOffset();
            }

            // The lerp factor is deltaTime × rate. At 60 fps with rate 5, each frame closes about
            // 8% of the remaining gap.
            worldspaceOffset = Vector3.Lerp(worldspaceOffset, targetWorldspaceOffset, Time.deltaTime * worldspaceOffsetLerpRate);

            if (currEnemy != null)
                newWorldPosition = SEH_Manager.GetEnemyPosition(currEnemy, currEnemyHealth);

            SEH_Manager.SetChildPosition(this, newWorldPosition + worldspaceOffset);
            base.Update();

            var playerAvatarInstance = PlayerAvatar.instance;
            if (playerAvatarInstance != null)
            {
                float distanceToPlayer = Vector3.Distance(playerAvatarInstance.transform.position, newWorldPosition);
                // Beyond the configured range the label is hidden and the rest of the frame is
                // skipped, so scale and occlusion are left unchanged.
                if (distanceToPlayer > ShowEnemyHealth.HealthShowRange.Value)
                {
                    text.alpha = 0f;
                    return;
                }
            }

            Camera mainCam = Camera.main;
            // With no main camera, a distance of 5 is assumed, giving full alpha and the base
            // scale.
            float distanceToCamera = mainCam != null
                ? Vector3.Distance(mainCam.transform.position, newWorldPosition)
                : 5f;

            float fadeAlpha = 1f;
            Vector3 newScale = this.scale;
            // Maps distances from 5 to 20 onto alpha and scale from 1 to 0. For example, 12.5 m
            // gives 1 − 7.5/15 = 0.5, and anything past 20 gives 0.
            if (distanceToCamera > 5f)
            {
                distanceToCamera = Mathf.Clamp(distanceToCamera, 5f, 20f);
                fadeAlpha = 1 - (distanceToCamera - 5f) / 15f;
                newScale = new Vector3(fadeAlpha, fadeAlpha, fadeAlpha);
            }

            // Occlusion is checked only within 20 m and at most every 0.1 s, and the last result
            // is kept between checks. Distances past 20 were clamped to 20 above, so they land in
            // the last branch.
            if (ShowEnemyHealth.HealthThroughWalls.Value)
            {
                isOccluded = false;
            }
            else if (distanceToCamera < 20f && Time.time >= nextOcclusionCheckTime)
            {
                nextOcclusionCheckTime = Time.time + 0.1f;
                isOccluded = SEH_OcclusionHelper.IsOccluded(mainCam, newWorldPosition + worldspaceOffset, occlusionMask, currEnemy, currEnemyHealth, enemyRigidBody);
            }
            else if (distanceToCamera >= 20f)
            {
                isOccluded = false;
            }

            text.alpha = isOccluded ? 0f : fadeAlpha;
            transform.localScale = newScale;

            // Text is refreshed every visible frame, so health changes show without waiting for a
            // hit.
            UpdateTextValues();
        }
    }

    /// <summary>
    /// Hides a damage popup while geometry blocks it, by zeroing its CanvasGroup alpha, and
    /// restores the popup's own alpha once it is visible again.
    /// </summary>
    internal class SEH_DamageTextOcclusion : MonoBehaviour
    {
        private WorldSpaceUIValueLost valueLost;
        private CanvasGroup canvasGroup;
        private Enemy currEnemy;
        private EnemyHealth currEnemyHealth;
        private EnemyRigidbody enemyRigidBody;
        private int occlusionMask;
        /// <summary>
        /// Last alpha seen while this component was not hiding the popup; it is written back when
        /// occlusion ends.
        /// </summary>
        private float baseAlpha = 1f;
        private bool isOccluded;
        private bool wasOccluded;
        private float nextOcclusionCheckTime;

        private void Awake()
        {
            occlusionMask = SEH_OcclusionHelper.BuildOcclusionMask();
        }

        internal void Initialize(WorldSpaceUIValueLost component, Enemy enemy, EnemyHealth enemyHealth, EnemyRigidbody rigidBody)
        {
            valueLost = component;
            currEnemy = enemy;
            currEnemyHealth = enemyHealth;
            enemyRigidBody = rigidBody;
            EnsureCanvasGroup();
        }

        /// <summary>
        /// LateUpdate runs after every Update in the frame. Each frame the text is rewritten from
        /// the stored value, clamped at zero.
        /// </summary>
        private void LateUpdate()
        {
            if (valueLost == null)
            {
                enabled = false;
                return;
            }

            if (valueLost.text != null)
                valueLost.text.text = $"-{Mathf.Max(0, valueLost.value)}";

            EnsureCanvasGroup();
            if (canvasGroup == null)
                return;

            // Skips recording the zero this component wrote itself. For example, alpha 0.8 becomes
            // 0 while occluded, baseAlpha stays 0.8, and 0.8 is restored once the popup is clear.
            // A positive alpha seen while occluded is recorded as the new base.
            if (!wasOccluded || canvasGroup.alpha > 0f)
                baseAlpha = canvasGroup.alpha;

            // Raycasts at most every 0.1 s; between checks the last result is reused.
            if (Time.time >= nextOcclusionCheckTime)
            {
                nextOcclusionCheckTime = Time.time + 0.1f;
                Vector3 labelPosition = GetWorldPosition();
                isOccluded = SEH_OcclusionHelper.IsOccluded(Camera.main, labelPosition, occlusionMask, currEnemy, currEnemyHealth, enemyRigidBody);
            }

            canvasGroup.alpha = isOccluded ? 0f : baseAlpha;
            wasOccluded = isOccluded;
        }

        private void EnsureCanvasGroup()
        {
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
        }

        private Vector3 GetWorldPosition()
        {
            if (valueLost != null)
                return valueLost.worldPosition;

            return transform.position;
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "Awake")]
    static class SEH_CreateOnAwake
    {
        /// <summary>
        /// Starts label creation as soon as an EnemyHealth wakes. The coroutine waits until the
        /// enemy and the UI parent exist.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (__instance != null)
                SEH_Manager.StartOrRestartCreateHealthCoroutine(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "OnSpawn")]
    static class SEH_CreateOnSpawn
    {
        /// <summary>
        /// Drops any earlier label and pending coroutine before restarting, so a spawn always
        /// builds its label from scratch.
        /// </summary>
        static void Postfix(EnemyHealth __instance)
        {
            if (__instance != null)
            {
                SEH_Manager.RemoveHealthUI(__instance);
                SEH_Manager.StartOrRestartCreateHealthCoroutine(__instance);
            }
        }
    }

    /// <summary>
    /// Death removes both the label and any pending creation.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
    static class SEH_RemoveOnDeath
    {
        static void Postfix(EnemyHealth __instance)
        {
            SEH_Manager.RemoveHealthUI(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "DeathImpulseRPC")]
    static class SEH_RemoveOnDeathImpulse
    {
        static void Postfix(EnemyHealth __instance)
        {
            SEH_Manager.RemoveHealthUI(__instance);
        }
    }

    /// <summary>
    /// Runs after the game's Hurt, so the health read below already includes this hit.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    static class SEH_OnHurt
    {
        static void Postfix(int _damage, Vector3 _hurtDirection, EnemyHealth __instance)
        {
            // Only the master client or a singleplayer game shows popups and updates labels from
            // here.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;

            try
            {
                Enemy enemy = SEH_Manager.GetEnemy(__instance);
                if (enemy == null) return;

                EnemyParent parent = enemy.EnemyParent;
                int newHealth = SEH_Manager.GetHealthCurrent(__instance);
                // A hit that leaves health at or below zero removes the label at once, even before
                // the dead flag is set.
                bool willDie = newHealth <= 0 || SEH_Manager.GetDead(__instance);

                Vector3 enemyPos = SEH_Manager.GetEnemyPosition(enemy, __instance);

                Plugin.Log.LogDebug($"[ShowEnemyHealth] {(parent != null ? parent.enemyName : "Enemy")} hurt by {_damage}, now {newHealth}, willDie:{willDie}");

                SEH_Manager.CreateDamageUI(_damage, enemyPos, enemy, __instance);

                if (willDie)
                    SEH_Manager.RemoveHealthUI(__instance);
                else
                    SEH_Manager.CreateHealthUI(__instance, enemyPos);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[ShowEnemyHealth] OnHurt failed:\n{ex}");
            }
        }
    }
}
