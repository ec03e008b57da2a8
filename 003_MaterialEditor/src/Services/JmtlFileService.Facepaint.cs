/*
 * Finds facepaint DDS textures for a model by scanning its Textures folder and any subfolders
 * whose names start with "Textures". Each matching file is sorted into a normal map or a color map
 * by its suffix. A wrapper keeps both results in caller-held ref variables, so the disk is scanned
 * once per cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MaterialEditor.Models;

namespace MaterialEditor.Services
{
    public partial class JmtlFileService
    {
        /// <summary>
        /// Probes the model directory's Textures folders for facepaint DDS files.
        /// Returns whether a facepaint color texture exists; hasNormal reports a facepaint normal texture.
        /// </summary>
        private static bool DetectFacepaintTexture(string modelDir, out bool hasNormal)
        {
            bool foundNormal = false, foundColor = false;
            try
            {
                void Scan(string folder)
                {
                    if (!Directory.Exists(folder)) return;
                    foreach (var dds in Directory.EnumerateFiles(folder, "*.dds", SearchOption.TopDirectoryOnly))
                    {
                        var stem = Path.GetFileNameWithoutExtension(dds).ToLowerInvariant();
                        // Matching uses the lowercased stem, so "Hero_FP_Nrm.dds" becomes
                        // "hero_fp_nrm"; it contains "_fp_" and ends with "_nrm", so it counts as
                        // a normal map.
                        if (stem.Contains("facepaint") || stem.Contains("_fp_") ||
                            stem.EndsWith("_fp") || stem.StartsWith("fp_"))
                        {
                            if (stem.EndsWith("_nrm") || stem.EndsWith("_normal") || stem.EndsWith("_n") ||
                                stem.EndsWith("_nm") || stem.Contains("_nrm_") || stem.Contains("_normal_"))
                                foundNormal = true;
                            else
                                foundColor = true;
                        }
                    }
                }
                Scan(Path.Combine(modelDir, "Textures"));
                // The exact "Textures" folder was already scanned above, so the name check skips
                // it. A folder like "Textures_Alt" is still scanned.
                foreach (var dir in Directory.EnumerateDirectories(modelDir))
                {
                    var name = Path.GetFileName(dir);
                    if (name.StartsWith("Textures", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("Textures", StringComparison.OrdinalIgnoreCase))
                        Scan(dir);
                }
            }
            catch { }
            // If an I/O error is swallowed, any flags set before it are still returned.
            hasNormal = foundNormal;
            // Only color maps decide the result, so a folder that holds just a facepaint normal
            // map returns false.
            return foundColor;
        }

        private static bool IsFacepaintTexture(string modelDir, ref bool? cachedHasFacepaint, ref bool cachedHasFacepaintNormal, out bool hasNormal)
        {
            // A null cache means no scan has run yet. A false result is cached as well, so a
            // missing texture is not looked for again.
            if (!cachedHasFacepaint.HasValue)
                // cache both the color texture presence and the normal texture presence
                cachedHasFacepaint = DetectFacepaintTexture(modelDir, out cachedHasFacepaintNormal);
            hasNormal = cachedHasFacepaintNormal;
            return cachedHasFacepaint.Value;
        }

    }
}
