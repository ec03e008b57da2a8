/*
 * Decodes a shader parameter table into named properties on a MtlMaterial. Each Read method walks
 * a fixed list of vtable slots for one shader family, and the static Rd helpers turn one slot into
 * a property through Add. When a slot is absent, nothing is added, and the helpers shown check
 * each read against fb.Len. Some readers also set Shader and TemplateType first. ReadHair picks an
 * inner reader from the hair type it reads, and ReadGeneric infers each slot's type from its bytes
 * and names properties by slot number.
 */
using System;
using System.Buffers.Binary;
using MaterialEditor.Models;

namespace MaterialEditor.Services;

public partial class JmtlFileService
{
    /// <summary>
    /// Slot numbers are positions in this shader's vtable, so each index must match the stored
    /// layout. A present slot adds its stored value and an absent one adds no property; the float
    /// defaults apply only when a present field runs past the buffer end.
    /// </summary>
    private void ReadStandardPbr(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        // Shader and template are fixed before any slot is read, so they are set even if every
        // slot is absent.
        m.Shader = "yCh_standardPBR"; m.TemplateType = "Normal";
        RdBool(fb, t, v, 0, m, "NormalGlass", false);
        RdBool(fb, t, v, 1, m, "Anisotropic", false);
        RdBool(fb, t, v, 2, m, "StandardGlow", false);
        RdColorChild(fb, t, v, 3, m, "clothSheenR", "clothSheenG", "clothSheenB");
        RdF32(fb, t, v, 4, m, "clothSheenRough", 0.5f);
        RdF32(fb, t, v, 5, m, "exposure", 1f);
        RdGlowChild(fb, t, v, 6, m, "glow");
        RdColorChild(fb, t, v, 7, m, "irradianceR", "irradianceG", "irradianceB");
        RdF32(fb, t, v, 8, m, "irradianceMin", 0f);
        RdBool(fb, t, v, 9, m, "microDetail", true);
        RdF32(fb, t, v, 10, m, "shadowObjBias", 0f);
        RdF32(fb, t, v, 11, m, "teethFresnel", 0.04f);
        RdF32(fb, t, v, 12, m, "teethWetness", 0.5f);
        RdUvChild(fb, t, v, 13, m, "PbrUvScrollX", "PbrUvScrollY");
        // The hash is added only when all 8 bytes lie inside the buffer; there is no default to
        // fall back on.
        RdU64(fb, t, v, 14, m, "g_mPixMsk@ref");
    }

    /// <summary>
    /// Same slots, names and defaults as ReadHairNpcInner, applied to a top-level table and also
    /// fixing shader and template.
    /// </summary>
    private void ReadHairNpc(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        m.Shader = "yCh_NPChair"; m.TemplateType = "NPC";
        RdF32(fb, t, v, 0, m, "g_fHairMeshPrm0", 1f);
        RdF32(fb, t, v, 1, m, "g_fHairMeshPrm1", 1f);
        RdF32(fb, t, v, 2, m, "g_fHairMeshPrm2", 1f);
        RdF32(fb, t, v, 3, m, "g_fLineJitter", 1f);
        RdF32(fb, t, v, 4, m, "g_fLineJitX", 1f);
        RdF32(fb, t, v, 5, m, "g_fLineJitY", 1f);
        RdF32(fb, t, v, 6, m, "g_fRoughness", 0.5f);
        RdF32(fb, t, v, 7, m, "g_fMetallic", 0.3f);
        RdF32(fb, t, v, 8, m, "g_hairIntensity", 1f);
        RdF32(fb, t, v, 9, m, "g_hairR", 0.008f);
        RdF32(fb, t, v, 10, m, "g_hairShift", 0.015f);
        RdF32(fb, t, v, 11, m, "g_hairTRT", 0.5f);
        RdF32(fb, t, v, 12, m, "g_hairTT", 0.5f);
        RdF32(fb, t, v, 13, m, "g_hairWrap", 0f);
        RdU64(fb, t, v, 14, m, "nrMap@ref");
        RdU64(fb, t, v, 15, m, "colorMap@ref");
    }

    private void ReadLightmapped(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        m.Shader = "yLightmapped"; m.TemplateType = "Lightmapped";
        RdBool(fb, t, v, 0, m, "yLightmapped", true);
        RdBool(fb, t, v, 1, m, "t_Lightmapped", true);
        RdU64(fb, t, v, 2, m, "lightmap@ref");
        RdBool(fb, t, v, 3, m, "g_usePBR", true);
        RdBool(fb, t, v, 4, m, "t_BRDF", true);
        RdU64(fb, t, v, 5, m, "sampIllumMap@ref");
        RdF32(fb, t, v, 6, m, "g_specIntensity", 1f);
    }

    private void ReadGear(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        // Slot 0 holds an alpha mode byte; absent or past the buffer end it reads as 0, which
        // leaves Shader and Flags as they were.
        var alpha = RdU8(fb, t, v, 0, 0);
        // Mode 1 switches to the transparent shader with alpha blending, and mode 2 also enables
        // alpha testing: alpha=2 gives AlphaBlend=1 and AlphaTest=1. Any other value changes
        // nothing.
        if (alpha == 1 || alpha == 2) { m.Shader = "yCh_trans"; m.Flags.AlphaBlend = 1; if (alpha == 2) m.Flags.AlphaTest = 1; }
        // Slots 1, 2, 6 and 7 are not read by this layout, so their contents never become
        // properties.
        RdBool(fb, t, v, 3, m, "standardLit", true);
        RdColorChild(fb, t, v, 4, m, "clothSheenR", "clothSheenG", "clothSheenB");
        RdF32(fb, t, v, 5, m, "clothSheenRough", 0f);
        RdBool(fb, t, v, 8, m, "standardLighting", true);
        RdU64(fb, t, v, 9, m, "colorMap@ref");
        RdF32(fb, t, v, 10, m, "exposure", 1f);
        RdRgbaChild(fb, t, v, 11, m, "glow");
        RdU64(fb, t, v, 12, m, "nrMap@ref");
        RdU64(fb, t, v, 13, m, "g_mPixMsk@ref");
        RdUvChild(fb, t, v, 14, m, "PbrUvScrollX", "PbrUvScrollY");
        RdColorChild(fb, t, v, 15, m, "irradianceR", "irradianceG", "irradianceB");
        RdF32(fb, t, v, 16, m, "irradianceMin", 0f);
        RdBool(fb, t, v, 17, m, "microDetail", true);
        RdF32(fb, t, v, 18, m, "shadowObjBias", 0f);
        RdF32(fb, t, v, 19, m, "g_specIntensity", 0.5f);
        RdF32(fb, t, v, 20, m, "teethFresnel", 0.04f);
        RdF32(fb, t, v, 21, m, "teethWetness", 0.5f);
    }

    private void ReadHair(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        // Hair type comes from slot 0. If the slot is absent or truncated it is 0, which matches
        // no case below and keeps the current template and shader.
        ushort ht = RdU16Safe(fb, t, v, 0, 0);
        switch (ht)
        {
            case 1: m.TemplateType = "NewHair_ColorChanging"; break;
            case 2: m.TemplateType = "NewHair_ColorChanging"; break;
            case 3: m.TemplateType = "NPC"; m.Shader = "yCh_NPChair"; break;
        }
        // hairType is added for every table, so a table without slot 0 still gets hairType 0.
        Add(m, "hairType", MtlPropertyType.Int, (int)ht);
        RdU64(fb, t, v, 2, m, "flowMap@ref");
        RdF32(fb, t, v, 3, m, "g_hairAlbedo", 1f);
        RdU64(fb, t, v, 4, m, "g_mPixMsk@ref");
        RdU64(fb, t, v, 5, m, "g_comboMap@ref");
        RdColorChild(fb, t, v, 6, m, "g_rootColorR", "g_rootColorG", "g_rootColorB");
        RdF32(fb, t, v, 7, m, "g_shineBoost", 4f);
        RdF32(fb, t, v, 8, m, "g_fSpecFresnel", 0.65f);
        RdF32(fb, t, v, 9, m, "g_fSpecLevel", 0.1f);
        RdF32(fb, t, v, 10, m, "g_fSpecRough", 0.05f);
        RdColorChild(fb, t, v, 11, m, "g_tipColorR", "g_tipColorG", "g_tipColorB");

        // Slot 1 leads to a nested table of type-specific parameters; without it only the shared
        // fields above are filled.
        if (!v.Has(1)) return;
        // The nested table's position comes from the field at slot 1, and its own vtable, not v,
        // drives the inner reader's slot indices.
        int inner = fb.Follow(t + v.Off(1));
        var iv = fb.VT(inner);
        switch (ht)
        {
            case 1: ReadHairNew(fb, inner, iv, m); break;
            case 2: ReadHairStd(fb, inner, iv, m); break;
            case 3: ReadHairNpcInner(fb, inner, iv, m); break;
            // Types other than 1 to 3, including 0, fall back to the new-hair layout, so their
            // nested data is read with ReadHairNew's slots.
            default: ReadHairNew(fb, inner, iv, m); break;
        }
    }

    /// <summary>
    /// Inner layout for hair type 1 and for unknown types; slot 0 is not read.
    /// </summary>
    private void ReadHairNew(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdBool(fb, t, v, 1, m, "g_autoVariation", false);
        RdF32(fb, t, v, 2, m, "g_hairVariation", 0f);
        RdF32(fb, t, v, 3, m, "g_specKnockout", 1f);
        RdF32(fb, t, v, 4, m, "g_roughMult", 1f);
        RdF32(fb, t, v, 5, m, "g_hairNoise", 1f);
        RdUvChild(fb, t, v, 6, m, "g_noiseUScale", "g_noiseVScale");
        RdF32(fb, t, v, 7, m, "g_flowJitter", 0.3f);
        RdF32(fb, t, v, 8, m, "g_dyeHack", 0f);
        RdF32(fb, t, v, 9, m, "primeIntensity", 1f);
        RdF32(fb, t, v, 10, m, "rimIntensity", 0.25f);
        RdF32(fb, t, v, 11, m, "secondIntensity", 0.5f);
        RdF32(fb, t, v, 12, m, "primeShift", -0.1f);
        RdF32(fb, t, v, 13, m, "primeWidth", 0.3f);
        RdF32(fb, t, v, 14, m, "secondShift", 0.3f);
        RdF32(fb, t, v, 15, m, "secondWidth", 0.3f);
        RdF32(fb, t, v, 16, m, "rimShift", -0.1f);
        RdF32(fb, t, v, 17, m, "rimWidth", 0.5f);
        RdF32(fb, t, v, 18, m, "primeBright", 1f);
        RdF32(fb, t, v, 19, m, "primeSat", 0.3f);
        RdF32(fb, t, v, 20, m, "secondBright", 0.25f);
        RdF32(fb, t, v, 21, m, "secondSat", 0f);
        RdF32(fb, t, v, 22, m, "rimBright", -0.1f);
        RdF32(fb, t, v, 23, m, "rimSat", 1f);
    }

    /// <summary>
    /// Inner layout for hair type 2; slots 0, 1, 11 and 13 are skipped, so their contents never
    /// become properties.
    /// </summary>
    private void ReadHairStd(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdF32(fb, t, v, 2, m, "g_specKnockout", 1f);
        RdF32(fb, t, v, 3, m, "g_roughMult", 1f);
        RdF32(fb, t, v, 4, m, "g_hairNoise", 1f);
        RdUvChild(fb, t, v, 5, m, "g_noiseUScale", "g_noiseVScale");
        RdF32(fb, t, v, 6, m, "g_flowJitter", 0.3f);
        RdF32(fb, t, v, 7, m, "g_hairIntensity", 1f);
        RdF32(fb, t, v, 8, m, "g_hairR", 0.008f);
        RdF32(fb, t, v, 9, m, "g_hairShift", 0.015f);
        RdF32(fb, t, v, 10, m, "g_hairTRT", 0.5f);
        RdF32(fb, t, v, 12, m, "g_hairWrap", 0f);
        RdF32(fb, t, v, 14, m, "g_variation", 0.5f);
    }

    /// <summary>
    /// Inner layout for hair type 3; slot for slot it matches ReadHairNpc, including defaults.
    /// </summary>
    private void ReadHairNpcInner(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdF32(fb, t, v, 0, m, "g_fHairMeshPrm0", 1f);
        RdF32(fb, t, v, 1, m, "g_fHairMeshPrm1", 1f);
        RdF32(fb, t, v, 2, m, "g_fHairMeshPrm2", 1f);
        RdF32(fb, t, v, 3, m, "g_fLineJitter", 1f);
        RdF32(fb, t, v, 4, m, "g_fLineJitX", 1f);
        RdF32(fb, t, v, 5, m, "g_fLineJitY", 1f);
        RdF32(fb, t, v, 6, m, "g_fRoughness", 0.5f);
        RdF32(fb, t, v, 7, m, "g_fMetallic", 0.3f);
        RdF32(fb, t, v, 8, m, "g_hairIntensity", 1f);
        RdF32(fb, t, v, 9, m, "g_hairR", 0.008f);
        RdF32(fb, t, v, 10, m, "g_hairShift", 0.015f);
        RdF32(fb, t, v, 11, m, "g_hairTRT", 0.5f);
        RdF32(fb, t, v, 12, m, "g_hairTT", 0.5f);
        RdF32(fb, t, v, 13, m, "g_hairWrap", 0f);
        RdU64(fb, t, v, 14, m, "nrMap@ref");
        RdU64(fb, t, v, 15, m, "colorMap@ref");
    }

    /// <summary>
    /// Leaves Shader and TemplateType as they were. Slots 0 to 8 are texture hashes and later slots
    /// are tuning values and child tables.
    /// </summary>
    private void ReadHead(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdU64(fb, t, v, 0, m, "detailzoneMap@ref");
        RdU64(fb, t, v, 1, m, "colorMap@ref");
        RdU64(fb, t, v, 2, m, "facepaint@ref");
        RdU64(fb, t, v, 3, m, "g_facepaintNrm@ref");
        RdU64(fb, t, v, 4, m, "flushMap@ref");
        RdU64(fb, t, v, 5, m, "nrMap@ref");
        RdU64(fb, t, v, 6, m, "g_mPixMsk@ref");
        RdU64(fb, t, v, 7, m, "translucencyMap@ref");
        RdU64(fb, t, v, 8, m, "wrinkleMap@ref");
        RdColorChild(fb, t, v, 9, m, "g_AOcolorR", "g_AOcolorG", "g_AOcolorB");
        RdBool(fb, t, v, 10, m, "bruiseEnable", true);
        RdBool(fb, t, v, 11, m, "UseWrinkles", false);
        RdUvChild(fb, t, v, 12, m, "g_detailMapU", "g_detailMapV");
        RdF32(fb, t, v, 13, m, "g_detailStr", 2f);
        RdF32(fb, t, v, 14, m, "g_hzSmooth", 0.6f);
        RdF32(fb, t, v, 15, m, "g_liquidLevel", 1f);
        RdF32(fb, t, v, 16, m, "g_liquidUVRatio", 4f);
        RdF32(fb, t, v, 17, m, "g_nostrilAO", 0.65f);
        RdF32(fb, t, v, 18, m, "oilyParam", 1f);
        RdF32(fb, t, v, 19, m, "g_poreColor", 0.6f);
        RdF32(fb, t, v, 20, m, "g_specIntensity", 1f);
        RdF32(fb, t, v, 21, m, "exposure", 1f);
        RdGlowChild(fb, t, v, 22, m, "glow");
    }

    /// <summary>
    /// Holds ReadHead's field set minus translucency, exposure and glow, with an eye-shadow block
    /// added in slots 20 to 27. The slot order differs (colorMap first), and g_detailStr and
    /// g_hzSmooth fall back to 0 instead of 2 and 0.6.
    /// </summary>
    private void ReadSkinFull(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdU64(fb, t, v, 0, m, "colorMap@ref");
        RdU64(fb, t, v, 1, m, "detailzoneMap@ref");
        RdU64(fb, t, v, 2, m, "facepaint@ref");
        RdU64(fb, t, v, 3, m, "g_facepaintNrm@ref");
        RdU64(fb, t, v, 4, m, "flushMap@ref");
        RdU64(fb, t, v, 5, m, "nrMap@ref");
        RdU64(fb, t, v, 6, m, "g_mPixMsk@ref");
        RdU64(fb, t, v, 7, m, "wrinkleMap@ref");
        RdColorChild(fb, t, v, 8, m, "g_AOcolorR", "g_AOcolorG", "g_AOcolorB");
        RdBool(fb, t, v, 9, m, "bruiseEnable", true);
        RdBool(fb, t, v, 10, m, "UseWrinkles", false);
        RdUvChild(fb, t, v, 11, m, "g_detailMapU", "g_detailMapV");
        RdF32(fb, t, v, 12, m, "g_detailStr", 0f);
        RdF32(fb, t, v, 13, m, "g_hzSmooth", 0f);
        RdF32(fb, t, v, 14, m, "g_liquidLevel", 1f);
        RdF32(fb, t, v, 15, m, "g_liquidUVRatio", 4f);
        RdF32(fb, t, v, 16, m, "g_nostrilAO", 0.65f);
        RdF32(fb, t, v, 17, m, "oilyParam", 1f);
        RdF32(fb, t, v, 18, m, "g_poreColor", 0.6f);
        RdF32(fb, t, v, 19, m, "g_specIntensity", 1f);
        RdF32(fb, t, v, 20, m, "eyeLidShadowDarkness", 0f);
        RdF32(fb, t, v, 21, m, "eyeLidShadowFallOff", 0.35f);
        RdF32(fb, t, v, 22, m, "eyeShadowConeSharpness", 0.008f);
        RdF32(fb, t, v, 23, m, "eyeShadowConeBgLevel", 1f);
        RdF32(fb, t, v, 24, m, "eyeShadowHorizontalFit", 0.12f);
        RdF32(fb, t, v, 25, m, "eyeShadowLidZBias", 0.7f);
        RdF32(fb, t, v, 26, m, "eyeShadowVerticalBias", 0.22f);
        RdF32(fb, t, v, 27, m, "eyeShadowVerticalFit", 0.5f);
    }

    /// <summary>
    /// Slots 12 to 19 carry the same eye-shadow names and defaults as ReadSkinFull's slots 20 to
    /// 27.
    /// </summary>
    private void ReadEye(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdU64(fb, t, v, 0, m, "colorMap@ref");
        RdU64(fb, t, v, 1, m, "EyeInsideTex@ref");
        RdU64(fb, t, v, 2, m, "EyeMaskTex@ref");
        RdU64(fb, t, v, 3, m, "nrMap@ref");
        RdF32(fb, t, v, 4, m, "caustic", 0.5f);
        RdF32(fb, t, v, 5, m, "g_eyeRoughness", 1f);
        RdF32(fb, t, v, 6, m, "g_fFresnel", 0.65f);
        RdF32(fb, t, v, 7, m, "g_pupilLns", 0.62f);
        RdF32(fb, t, v, 8, m, "g_pupilPar", 0.002f);
        RdBool(fb, t, v, 9, m, "g_refraction", true);
        RdF32(fb, t, v, 10, m, "g_specIntensity", 4f);
        RdF32(fb, t, v, 11, m, "g_eyeWetness", 0.3f);
        RdF32(fb, t, v, 12, m, "eyeLidShadowDarkness", 0f);
        RdF32(fb, t, v, 13, m, "eyeLidShadowFallOff", 0.35f);
        RdF32(fb, t, v, 14, m, "eyeShadowConeSharpness", 0.008f);
        RdF32(fb, t, v, 15, m, "eyeShadowConeBgLevel", 1f);
        RdF32(fb, t, v, 16, m, "eyeShadowHorizontalFit", 0.12f);
        RdF32(fb, t, v, 17, m, "eyeShadowLidZBias", 0.7f);
        RdF32(fb, t, v, 18, m, "eyeShadowVerticalBias", 0.22f);
        RdF32(fb, t, v, 19, m, "eyeShadowVerticalFit", 0.5f);
    }

    /// <summary>
    /// Six texture hashes in slots 0 to 5 precede the scalar and child fields; Shader is left
    /// unchanged.
    /// </summary>
    private void ReadCaruncle(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdU64(fb, t, v, 0, m, "colorMap@ref");
        RdU64(fb, t, v, 1, m, "nrMap@ref");
        RdU64(fb, t, v, 2, m, "g_mPixMsk@ref");
        RdU64(fb, t, v, 3, m, "detailzoneMap@ref");
        RdU64(fb, t, v, 4, m, "flushMap@ref");
        RdU64(fb, t, v, 5, m, "subSurfaceAOMap@ref");
        RdF32(fb, t, v, 6, m, "g_specIntensity", 1f);
        RdF32(fb, t, v, 7, m, "roughContrast", 0f);
        RdColorChild(fb, t, v, 8, m, "g_AOcolorR", "g_AOcolorG", "g_AOcolorB");
        RdF32(fb, t, v, 9, m, "normalIntensity", 1f);
        RdF32(fb, t, v, 10, m, "roughIntens", 1f);
        RdUvChild(fb, t, v, 11, m, "g_detailMapU", "g_detailMapV");
        RdF32(fb, t, v, 12, m, "exposure", 1f);
    }

    /// <summary>
    /// Only slot 0 is read; any other slots in this table are ignored.
    /// </summary>
    private void ReadEyelash(Fb fb, int t, VTbl v, MtlMaterial m) => RdU64(fb, t, v, 0, m, "colorMap@ref");

    /// <summary>
    /// Like ReadHead, but with muscleMap and UseMuscles in place of the face-paint, flush and
    /// wrinkle fields, and no nostril term.
    /// </summary>
    private void ReadSkin(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdU64(fb, t, v, 0, m, "colorMap@ref");
        RdU64(fb, t, v, 1, m, "nrMap@ref");
        RdU64(fb, t, v, 2, m, "muscleMap@ref");
        RdU64(fb, t, v, 3, m, "detailzoneMap@ref");
        RdU64(fb, t, v, 4, m, "translucencyMap@ref");
        RdU64(fb, t, v, 5, m, "g_mPixMsk@ref");
        RdColorChild(fb, t, v, 6, m, "g_AOcolorR", "g_AOcolorG", "g_AOcolorB");
        RdBool(fb, t, v, 7, m, "bruiseEnable", true);
        RdBool(fb, t, v, 8, m, "UseMuscles", false);
        RdUvChild(fb, t, v, 9, m, "g_detailMapU", "g_detailMapV");
        RdF32(fb, t, v, 10, m, "g_detailStr", 2f);
        RdF32(fb, t, v, 11, m, "g_hzSmooth", 0.6f);
        RdF32(fb, t, v, 12, m, "g_liquidLevel", 1f);
        RdF32(fb, t, v, 13, m, "g_liquidUVRatio", 4f);
        RdF32(fb, t, v, 14, m, "oilyParam", 1f);
        RdF32(fb, t, v, 15, m, "g_poreColor", 0.6f);
        RdF32(fb, t, v, 16, m, "g_specIntensity", 1f);
        RdF32(fb, t, v, 17, m, "exposure", 1f);
        RdGlowChild(fb, t, v, 18, m, "glow");
    }

    private void ReadTeeth(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdU64(fb, t, v, 0, m, "colorMap@ref");
        RdU64(fb, t, v, 1, m, "nrMap@ref");
        RdU64(fb, t, v, 2, m, "translucencyMap@ref");
        RdU64(fb, t, v, 3, m, "occlusionMap@ref");
        RdU64(fb, t, v, 4, m, "g_mPixMsk@ref");
        RdF32(fb, t, v, 5, m, "g_teethAOFactor", 0f);
        RdColorChild(fb, t, v, 6, m, "irradianceR", "irradianceG", "irradianceB");
        RdF32(fb, t, v, 7, m, "g_teethWetness", 0.65f);
        RdF32(fb, t, v, 8, m, "g_wetRoughness", 0.008f);
    }

    /// <summary>
    /// Leaves Shader unchanged. Slots 17 to 25 configure shell fur; for example, a present slot 19
    /// cut off by the buffer end yields shellFurMaxShells 8.
    /// </summary>
    private void ReadFur(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        RdF32(fb, t, v, 0, m, "g_fLineJitter", 1f);
        RdF32(fb, t, v, 1, m, "g_fRoughness", 0.5f);
        RdF32(fb, t, v, 2, m, "g_fRoughLerp", 0f);
        RdF32(fb, t, v, 3, m, "g_fMetallic", 0.3f);
        RdF32(fb, t, v, 4, m, "g_fMetallicLerp", 0f);
        RdF32(fb, t, v, 5, m, "g_hairIntensity", 1f);
        RdF32(fb, t, v, 6, m, "g_hairR", 0.008f);
        RdF32(fb, t, v, 7, m, "g_hairShift", 0.015f);
        RdF32(fb, t, v, 8, m, "g_hairTRT", 0.5f);
        RdF32(fb, t, v, 9, m, "g_hairTT", 0.5f);
        RdF32(fb, t, v, 10, m, "g_hairWrap", 0f);
        RdU64(fb, t, v, 11, m, "nrMap@ref");
        RdU64(fb, t, v, 12, m, "colorMap@ref");
        RdF32(fb, t, v, 13, m, "g_hairAlbedo", 1f);
        RdF32(fb, t, v, 14, m, "g_hairShadow", 0.25f);
        RdU64(fb, t, v, 15, m, "g_texPixMsk@ref");
        RdF32(fb, t, v, 16, m, "g_shineBoost", 4f);
        RdU64(fb, t, v, 17, m, "shellFurMap@ref");
        RdU64(fb, t, v, 18, m, "shellFurDir@ref");
        RdF32(fb, t, v, 19, m, "shellFurMaxShells", 8f);
        RdF32(fb, t, v, 20, m, "shellFurMinLength", 4f);
        RdF32(fb, t, v, 21, m, "shellFurMaxLength", 2f);
        RdF32(fb, t, v, 22, m, "shellFurDensity", 500f);
        RdF32(fb, t, v, 23, m, "shellFurRadius", 0.5f);
        RdF32(fb, t, v, 24, m, "shellFurTaper", 0.65f);
        RdF32(fb, t, v, 25, m, "shellFurColorFade", 0.5f);
    }

    /// <summary>
    /// Differs from ReadFur in slot order and set: jitter X and Y sit at slots 1 and 2, the normal
    /// map is named g_nrmMap, and slot 16 is a flag.
    /// </summary>
    private void ReadHairMesh(Fb fb, int t, VTbl v, MtlMaterial m)
    {
        m.Shader = "yCh_hairMesh"; m.TemplateType = "Default";
        RdF32(fb, t, v, 0, m, "g_fLineJitter", 1f);
        RdF32(fb, t, v, 1, m, "g_fLineJitX", 1f);
        RdF32(fb, t, v, 2, m, "g_fLineJitY", 1f);
        RdF32(fb, t, v, 3, m, "g_fRoughness", 1f);
        RdF32(fb, t, v, 4, m, "g_fMetallic", 0.3f);
        RdF32(fb, t, v, 5, m, "g_hairIntensity", 1f);
        RdF32(fb, t, v, 6, m, "g_hairR", 0.008f);
        RdF32(fb, t, v, 7, m, "g_hairShift", 0.015f);
        RdF32(fb, t, v, 8, m, "g_hairTRT", 1f);
        RdF32(fb, t, v, 9, m, "g_hairTT", 1f);
        RdF32(fb, t, v, 10, m, "g_hairWrap", 0f);
        RdU64(fb, t, v, 11, m, "g_nrmMap@ref");
        RdU64(fb, t, v, 12, m, "colorMap@ref");
        RdF32(fb, t, v, 13, m, "g_hairAlbedo", 1f);
        RdF32(fb, t, v, 14, m, "g_hairShadow", 0.25f);
        RdU64(fb, t, v, 15, m, "g_texPixMsk@ref");
        RdBool(fb, t, v, 16, m, "standardLit", true);
        RdF32(fb, t, v, 17, m, "g_shineBoost", 4f);
    }

    // Generic fallback for rare shader types: unroll scalar slots of
    // nested child tables as `_f{slot}.{innerSlot}`.
    private void ReadGeneric(Fb fb, int t, VTbl v, MtlMaterial m, byte st)
    {
        // The type byte appears as two uppercase hex digits, e.g. st=0x1A gives yCh_type0x1A.
        m.Shader = $"yCh_type0x{st:X2}";
        // Every vtable slot is visited, because with no known layout each present field is
        // classified on its own.
        for (int i = 0; i < v.Count; i++)
        {
            if (!v.Has(i)) continue;
            int o = v.Off(i);
            int a = t + o;
            // A field starting past the buffer end is dropped with no property.
            if (a >= fb.Len) continue;
            // With fewer than 2 bytes between the field and the table end, or with an offset not a
            // multiple of 4, the field is taken as one byte. It is stored as Bool with the raw
            // value, so byte 3 is stored as 3, not 1.
            if (v.TblSize - o < 2 || o % 4 != 0) { Add(m, $"_f{i}", MtlPropertyType.Bool, (int)fb.U8(a)); continue; }
            if (a + 4 > fb.Len) continue;
            // The same 4 bytes are read both as a candidate relative offset to a child table and
            // as a float, and the checks below decide which reading is kept.
            uint rel = fb.U32(a);
            float f = fb.F32(a);
            // Only values 5 to 99,999 whose target plus 4 bytes stays inside the buffer count as
            // offsets; 0 to 4 and larger values are treated as plain data.
            if (rel > 4 && rel < 100000 && a + (int)rel + 4 <= fb.Len)
            {
                var c = fb.TryVT(a + (int)rel);
                // A child vtable size of 4 to 199 is accepted; otherwise the field falls through
                // to the scalar classification below.
                if (c != null && c.VTSize >= 4 && c.VTSize < 200)
                {
                    for (int j = 0; j < c.Count; j++)
                    {
                        if (!c.Has(j)) continue;
                        // Child fields are addressed from the child table start a+rel plus the
                        // child slot's own offset.
                        int p = a + (int)rel + c.Off(j);
                        // Unaligned or truncated child fields become Bool bytes, with 0 when even
                        // the first byte lies past the end.
                        if (c.Off(j) % 4 != 0 || p + 4 > fb.Len)
                        { Add(m, $"_f{i}.{j}", MtlPropertyType.Bool, p < fb.Len ? fb.U8(p) : 0); continue; }
                        // Names combine both slots, e.g. slot 3 with inner slot 1 gives _f3.1.
                        Add(m, $"_f{i}.{j}", MtlPropertyType.Float, fb.F32(p));
                    }
                    // Skips the scalar classification so an unrolled child is not also added as
                    // _f{i}.
                    continue;
                }
            }
            // Zero or a finite float with magnitude from 1e-7 up to under 1e6 is kept as Float,
            // e.g. 0.5. NaN, infinity or out-of-range patterns are stored as a 64-bit Hash when 8
            // bytes remain, and otherwise still as the float.
            if (f == 0 || (!float.IsNaN(f) && !float.IsInfinity(f) && Math.Abs(f) >= 1e-7f && Math.Abs(f) < 1e6f)) Add(m, $"_f{i}", MtlPropertyType.Float, f);
            else if (a + 8 <= fb.Len) Add(m, $"_f{i}", MtlPropertyType.Hash, fb.U64(a));
            else Add(m, $"_f{i}", MtlPropertyType.Float, f);
        }
    }

    /// <summary>
    /// A present slot is always added: the stored float when 4 bytes fit in the buffer, else d. An
    /// absent slot adds nothing, so d never stands in for a missing slot.
    /// </summary>
    private static void RdF32(Fb fb, int t, VTbl v, int fi, MtlMaterial m, string n, float d)
    { if (!v.Has(fi)) return; int p = t + v.Off(fi); Add(m, n, MtlPropertyType.Float, p + 4 <= fb.Len ? fb.F32(p) : d); }
    /// <summary>
    /// Stores 1 for any nonzero byte and 0 otherwise, including when the byte lies past the buffer
    /// end; the result comes only from the stored byte.
    /// </summary>
    private static void RdBool(Fb fb, int t, VTbl v, int fi, MtlMaterial m, string n, bool d)
    { if (!v.Has(fi)) return; int p = t + v.Off(fi); int x = p < fb.Len && fb.U8(p) != 0 ? 1 : 0; Add(m, n, MtlPropertyType.Bool, x); }
    /// <summary>
    /// Returns d both for an absent slot and for a byte past the buffer end, so callers see the
    /// same value as for a stored d.
    /// </summary>
    private static byte RdU8(Fb fb, int t, VTbl v, int fi, byte d)
    { if (!v.Has(fi)) return d; int p = t + v.Off(fi); return p < fb.Len ? fb.U8(p) : d; }
    private static ushort RdU16Safe(Fb fb, int t, VTbl v, int fi, ushort d)
    {
        // Two bytes must be in range even when only one is then read.
        if (!v.Has(fi)) return d; int p = t + v.Off(fi);
        if (p + 2 > fb.Len) return d;
        // An even offset is read as a 16-bit value in the machine's byte order; an odd offset
        // yields only the byte at p.
        return v.Off(fi) % 2 == 0 ? BitConverter.ToUInt16(fb.Data, p) : fb.U8(p);
    }
    /// <summary>
    /// A truncated field adds no property, unlike RdF32, which substitutes its default.
    /// </summary>
    private static void RdU64(Fb fb, int t, VTbl v, int fi, MtlMaterial m, string n)
    { if (!v.Has(fi)) return; int p = t + v.Off(fi); if (p + 8 > fb.Len) return; ulong h = fb.U64(p); Add(m, n, MtlPropertyType.Hash, h); }

    /// <summary>
    /// Reads a child table of byte color channels and adds each present channel as a Float from 0
    /// to 1, e.g. 255 gives 1.0 and 128 gives about 0.502.
    /// </summary>
    private static void RdColorChild(Fb fb, int t, VTbl v, int fi, MtlMaterial m,
                                     string rn, string gn, string bn)
    {
        if (!v.Has(fi)) return; int p = t + v.Off(fi);
        if (p + 4 > fb.Len) return;
        // A relative offset of 0, or of 100,000 or more, is treated as no child, and nothing is
        // added.
        uint rel = fb.U32(p); if (rel == 0 || rel >= 100_000) return;
        int ch = p + (int)rel;
        // If no vtable can be read at the child position, the whole color is skipped.
        var c = fb.TryVT(ch); if (c == null) return;
        bool hr = c.Has(0) && ch + c.Off(0) < fb.Len;
        bool hg = c.Has(1) && ch + c.Off(1) < fb.Len;
        bool hb = c.Has(2) && ch + c.Off(2) < fb.Len;
        // Channels are added independently, so a child with only slot 0 in range yields just the
        // red property.
        if (!hr && !hg && !hb) return;
        if (hr) Add(m, rn, MtlPropertyType.Float, fb.U8(ch + c.Off(0)) / 255f);
        if (hg) Add(m, gn, MtlPropertyType.Float, fb.U8(ch + c.Off(1)) / 255f);
        if (hb) Add(m, bn, MtlPropertyType.Float, fb.U8(ch + c.Off(2)) / 255f);
    }
}
