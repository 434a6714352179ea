using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace NorsaVel
{
    internal static class Dependencies
    {
        /// <summary>
        /// One row of the checklist. AbortIfMissing decides whether a missing plugin makes Verify
        /// fail or only logs a warning.
        /// </summary>
        private struct Dep
        {
            public readonly string Guid, Name, Author, TestedVersion;
            public readonly bool AbortIfMissing;
            public Dep(string guid, string name, string author, string tested, bool abort)
            { Guid = guid; Name = name; Author = author; TestedVersion = tested; AbortIfMissing = abort; }
        }

        private static readonly Dep[] Required = new Dep[]
        {
            new Dep("REPOLib",             "REPOLib",   "LibAuthorA", "4.2.0", true),
            new Dep("nickklmao.menulib",   "MenuLib",   "LibAuthorB", "2.5.4", false),
            new Dep("nickklmao.repoconfig","REPOConfig","LibAuthorB", "1.2.6", false),
        };

        /// <summary>
        /// NormalizeVersion is applied before this is compared with the game's build title. A
        /// leading 'v' on either side makes no difference.
        /// </summary>
        internal const string TestedRepoVersion = "0.4.4.3";

        // Returns true only if every dependency marked as required is present. Logs a checklist
        // (name by author + tested version) so users know exactly what to install.
        internal static bool Verify(ManualLogSource log)
        {
            bool ok = true;
            log.LogInfo("Dependency check (name by author — tested version):");
            foreach (var dep in Required)
            {
                BepInEx.PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue(dep.Guid, out info) && info != null)
                {
                    string found = info.Metadata?.Version != null ? info.Metadata.Version.ToString() : "?";
                    // A version mismatch only warns and never sets ok to false. The comparison is
                    // on exact strings, so "4.2" against "4.2.0" still warns.
                    if (found != dep.TestedVersion)
                        log.LogWarning("  ~ " + dep.Name + " by " + dep.Author + ": found v" + found + ", tested with v" + dep.TestedVersion + " (should still work).");
                    else
                        log.LogInfo("  ✓ " + dep.Name + " by " + dep.Author + " v" + found + " (tested).");
                }
                else if (dep.AbortIfMissing)
                {
                    log.LogError("  ✗ MISSING REQUIRED dependency: " + dep.Name + " by " + dep.Author + " (tested with v" + dep.TestedVersion + ") — install it from Thunderstore. NorsaVel will not run without it.");
                    // The loop keeps going after a failure, so a single log lists every missing
                    // required plugin.
                    ok = false;
                }
                else
                {
                    // Optional: gates only the in-game settings menu + (MenuLib) greying. Without them everything still
                    // works host-authoritatively and the settings can still be edited by hand in the .cfg.
                    log.LogWarning("  ✗ Missing: " + dep.Name + " by " + dep.Author + " (tested with v" + dep.TestedVersion + ") — needed for the in-game settings menu; you can still edit the .cfg by hand.");
                }
            }
            return ok;
        }

        // Once the game's build info is available, print the tested-version note for the game itself.
        internal static IEnumerator CheckGameVersionWhenReady(ManualLogSource log)
        {
            // Wait (up to ~30s) for BuildManager to be set up with a version string.
            float waited = 0f;
            // waited adds up Time.deltaTime each frame, so the cap is about 30 s of game time. On
            // timeout the loop ends without a break, and the title may still be unset.
            while (waited < 30f)
            {
                if (BuildManager.instance != null && BuildManager.instance.version != null &&
                    !string.IsNullOrEmpty(BuildManager.instance.version.title))
                    break;
                waited += Time.deltaTime;
                yield return null;
            }
            // The title is read again here because the loop can end by timeout as well as by
            // break.
            string found = (BuildManager.instance != null && BuildManager.instance.version != null)
                            ? BuildManager.instance.version.title : null;

            if (string.IsNullOrEmpty(found))
            {
                log.LogInfo("R.E.P.O. version: (could not read BuildManager version).");
                yield break;
            }
            if (NormalizeVersion(found) == NormalizeVersion(TestedRepoVersion))
                log.LogInfo("✓ R.E.P.O. " + found + " (tested).");
            else
                log.LogWarning("~ R.E.P.O. " + found + " detected, but NorsaVel was tested with v" + TestedRepoVersion + ". Some features may behave unexpectedly.");
        }

        // R.E.P.O. reports its version as e.g. "v0.4.4.3"; the tested version is written without the "v".
        // Strip an optional leading 'v'/'V' and any whitespace so a leading 'v' never triggers a false-positive mismatch warning.
        private static string NormalizeVersion(string v)
        {
            // Null and empty both become the empty string, so the comparison never throws.
            if (string.IsNullOrEmpty(v)) return string.Empty;
            v = v.Trim();
            if (v.Length > 0 && (v[0] == 'v' || v[0] == 'V')) v = v.Substring(1);
            return v.Trim();
        }
    }
}
