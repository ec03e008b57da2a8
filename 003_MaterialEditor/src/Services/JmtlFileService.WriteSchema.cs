/*
 * Maps a shader type byte to the list of FieldDef entries written for that type. Each entry is one
 * WF or WFd call with a slot index, a property name and an FT kind. Every listed type returns a
 * fixed list and never looks at the material. 0x1B and 0x1D share the same list, and the 0x15 list
 * has no entries for slots 1, 2, 6 and 7. In these lists, names ending in "@ref" are always paired
 * with FT.U64. Any other type byte falls to GenericWriteSchema, the only path that reads the
 * material's properties.
 */
using System.Collections.Generic;
using System.Linq;
using MaterialEditor.Models;

namespace MaterialEditor.Services
{
    public partial class JmtlFileService
    {
        /// <summary>
        /// Write-side slot list for each shader type: the mirror of the reader's per-type Rd* calls in
        /// JmtlFileService.cs and JmtlFileService.ShaderReaders.cs (same slot index, same property name, same field type), so that
        /// BuildJmtl followed by Parse gives back the same material. A Color child is named by its base
        /// (ResolveColor adds R/G/B), a UV child by the name ResolveUv finds its X/Y pair from.
        /// </summary>
        private static List<FieldDef> GetWriteSchema(byte shaderType, MtlMaterial mat) => shaderType switch
        {
            // ReadHairAniso
            0x01 => new()
            {
                WF(0, "g_rootColor", FT.ColorChild),
                WF(1, "g_tipColor", FT.ColorChild),
                WFd(2, "rimWidth", FT.F32, 0.5f),
                WFd(3, "rimShift", FT.F32, -0.1f),
                WFd(4, "rimIntensity", FT.F32, 0.25f),
                WFd(5, "primeShift", FT.F32, -0.1f),
                WFd(6, "primeWidth", FT.F32, 0.3f),
                WFd(7, "primeIntensity", FT.F32, 1.0f),
                WFd(8, "primeSat", FT.F32, 0.3f),
                WFd(9, "primeBright", FT.F32, 1.0f),
                WFd(10, "secondShift", FT.F32, 0.3f),
                WFd(11, "secondWidth", FT.F32, 0.3f),
                WFd(12, "secondIntensity", FT.F32, 0.5f),
                WFd(13, "secondSat", FT.F32, 0f),
                WFd(14, "secondBright", FT.F32, 0.25f),
                WFd(15, "rimSat", FT.F32, 1.0f),
                WFd(16, "rimBright", FT.F32, -0.1f),
            },
            // ReadPbrTranslucency
            0x02 => new()
            {
                WF(0, "t_Translucency", FT.Bool),
                WF(1, "t_BRDF", FT.Bool),
                WF(2, "PBRTiling", FT.UvChild),
                WF(3, "PBRScroll", FT.UvChild),
                WF(4, "PBROffset", FT.UvChild),
                WFd(5, "PBRUVIndex", FT.F32, 0f),
                WFd(6, "roughContrast", FT.F32, 0f),
                WFd(7, "roughOffset", FT.F32, 0f),
                WFd(8, "roughIntens", FT.F32, 1.0f),
                WFd(9, "normalIntensity", FT.F32, 1.0f),
                WFd(10, "g_specIntensity", FT.F32, 0.5f),
                WF(11, "g_receivesSSSR", FT.Bool),
                WF(12, "diffuseColor", FT.ColorChild),
                WF(13, "pbrTrans_unk13", FT.Bool),
                WFd(14, "pbrTrans_unk14", FT.F32, 0f),
            },
            // ReadEmissive
            0x03 => new()
            {
                WF(0, "t_Translucent", FT.Bool),
                WF(1, "t_IlluminationMask", FT.Bool),
                WF(2, "sampIllumMap@ref", FT.U64),
                WF(3, "EmissiveOffset", FT.UvChild),
                WF(4, "EmissiveScroll", FT.UvChild),
                WF(5, "EmissiveTiling", FT.UvChild),
                WFd(6, "EmissiveUVIndex", FT.F32, 0f),
                WFd(7, "g_fExposure", FT.F32, 1.0f),
                WF(8, "IllumColor", FT.ColorChild),
                WF(9, "g_bUseTexMask", FT.Bool),
                WF(10, "usePBR", FT.Bool),
                WF(11, "PbrUvTiling", FT.UvChild),
            },
            // ReadGlass
            0x04 => new()
            {
                WF(0, "t_NewGlass", FT.Bool),
                WF(1, "t_NewGlassNoRefract", FT.Bool),
                WFd(2, "refractFFR", FT.F32, 0.04f),
                WFd(3, "refractIOR", FT.F32, 1.5f),
                WFd(4, "refractThickness", FT.F32, 1.0f),
                WF(5, "useAlbedo", FT.Bool),
                WFd(6, "fresContrast", FT.F32, 1.0f),
                WFd(7, "fresOffset", FT.F32, 0f),
                WFd(8, "fresInner", FT.F32, 0f),
                WFd(9, "fresOuter", FT.F32, 1.0f),
                WF(10, "PbrUvScroll", FT.UvChild),
            },
            // ReadHologram
            0x05 => new()
            {
                WF(0, "t_Hologram", FT.Bool),
                WF(1, "t_Hologram2", FT.Bool),
                WF(2, "t_Hologram3", FT.Bool),
                WF(3, "g_fTile1", FT.UvChild),
                WF(4, "g_fTile2", FT.UvChild),
                WF(5, "g_fTile3", FT.UvChild),
                WF(6, "g_fScroll1", FT.UvChild),
                WF(7, "g_fScroll2", FT.UvChild),
                WF(8, "g_fScroll3", FT.UvChild),
                WF(9, "color2Map@ref", FT.U64),
                WF(10, "color3Map@ref", FT.U64),
                WFd(11, "g_fColorMask", FT.F32, 1.0f),
                WFd(12, "g_fExposure", FT.F32, 1.0f),
            },
            // ReadMovieMask
            0x06 => new()
            {
                WF(0, "T_Movie_Mask", FT.Bool),
                WF(1, "maskMap@ref", FT.U64),
                WF(2, "sampMaskMap@ref", FT.U64),
                WFd(3, "g_fBulbsX", FT.F32, 1.0f),
                WFd(4, "g_fBulbsY", FT.F32, 1.0f),
                WF(5, "canAntiAlias", FT.Bool),
            },
            // ReadWater
            0x07 => new()
            {
                WF(0, "t_Water", FT.Bool),
                WF(1, "t_WaterNoRefract", FT.Bool),
                WF(2, "SurfaceColor", FT.ColorChild),
                WF(3, "DepthFogColor", FT.ColorChild),
                WFd(4, "DepthFogAmount", FT.F32, 1.0f),
                WFd(5, "MaxDistortionDepth", FT.F32, 0.5f),
                WF(6, "normalMap@ref", FT.U64),
                WF(7, "normalMap2@ref", FT.U64),
                WF(8, "roughnessMap@ref", FT.U64),
                WF(9, "PbrUvTiling", FT.UvChild),
                WF(10, "PbrUvTiling2", FT.UvChild),
                WF(11, "PbrUvScroll", FT.UvChild),
                WF(12, "PbrUvScroll2", FT.UvChild),
                WF(13, "ReceivesSSR", FT.Bool),
                WF(14, "useAlbedo", FT.Bool),
                WFd(15, "specIntensity", FT.F32, 1.0f),
            },
            // ReadTwoLayerBase
            0x08 => new()
            {
                WFd(0, "local1", FT.F32, 0f),
                WFd(1, "hardness1", FT.F32, 1.0f),
                WFd(2, "density1", FT.F32, 1.0f),
                WFd(3, "transform1", FT.F32, 0f),
                WFd(4, "uvIndex1", FT.F32, 0f),
                WF(5, "uvOffset1", FT.UvChild),
                WF(6, "uvTiling1", FT.UvChild),
                WFd(7, "dOverride1", FT.F32, 0f),
                WFd(8, "rOverride1", FT.F32, 0f),
                WFd(9, "mOverride1", FT.F32, 0f),
                WF(10, "colorTint1", FT.ColorChild),
                WFd(11, "colorOverride1", FT.F32, 0f),
                WFd(12, "nIntensity1", FT.F32, 1.0f),
                WFd(13, "roughOverride1", FT.F32, 0f),
                WFd(14, "rContrast1", FT.F32, 0f),
                WFd(15, "rOffset1", FT.F32, 0f),
                WFd(16, "rIntensity1", FT.F32, 1.0f),
                WFd(17, "metalOverride1", FT.F32, 0f),
                WFd(18, "sIntensity1", FT.F32, 1.0f),
                WFd(19, "local2", FT.F32, 0f),
                WFd(20, "hardness2", FT.F32, 1.0f),
                WFd(21, "density2", FT.F32, 1.0f),
                WFd(22, "transform2", FT.F32, 0f),
                WFd(23, "uvIndex2", FT.F32, 0f),
                WF(24, "uvOffset2", FT.UvChild),
                WF(25, "uvTiling2", FT.UvChild),
                WFd(26, "dOverride2", FT.F32, 0f),
                WFd(27, "rOverride2", FT.F32, 0f),
                WFd(28, "mOverride2", FT.F32, 0f),
                WF(29, "colorTint2", FT.ColorChild),
                WFd(30, "colorOverride2", FT.F32, 0f),
                WFd(31, "nIntensity2", FT.F32, 1.0f),
                WFd(32, "roughOverride2", FT.F32, 0f),
                WFd(33, "rContrast2", FT.F32, 0f),
                WFd(34, "rOffset2", FT.F32, 0f),
                WFd(35, "rIntensity2", FT.F32, 1.0f),
                WFd(36, "metalOverride2", FT.F32, 0f),
                WFd(37, "sIntensity2", FT.F32, 1.0f),
            },
            // ReadTwoLayerBlend
            0x09 => new()
            {
                WF(0, "t_TwoLayer_Expensive", FT.Bool),
                WF(1, "t_TwoLayer_TriplanarBlend", FT.Bool),
                WF(2, "t_TwoLayer_StandardBlend", FT.Bool),
                WF(3, "t_TwoLayer_AllTriplanarBlend", FT.Bool),
                WF(4, "blendTexture@ref", FT.U64),
                WF(5, "colorMap1@ref", FT.U64),
                WF(6, "colorMap2@ref", FT.U64),
                WF(7, "nrmComboMap1@ref", FT.U64),
                WF(8, "nrmComboMap2@ref", FT.U64),
                WFd(9, "blendPosition", FT.F32, 0.5f),
                WFd(10, "blendOffset", FT.F32, 0f),
                WFd(11, "blendNormal", FT.F32, 0f),
                WFd(12, "blendRough", FT.F32, 0f),
                WFd(13, "blendMetal", FT.F32, 0f),
                WFd(14, "blendDiffuse", FT.F32, 0f),
                WF(15, "blnvert", FT.Bool),
                WFd(16, "uvIndex", FT.F32, 0f),
                WF(17, "uvOffset", FT.UvChild),
                WF(18, "uvTiling", FT.UvChild),
                WFd(19, "triplanarMat1", FT.F32, 0f),
                WFd(20, "triplanarMat2", FT.F32, 0f),
                WFd(21, "rContrast1", FT.F32, 0f),
                WFd(22, "rContrast2", FT.F32, 0f),
                WFd(23, "triplanarBlend", FT.F32, 0.5f),
                WFd(24, "density", FT.F32, 1.0f),
                WFd(25, "hardness", FT.F32, 1.0f),
                WFd(26, "transform", FT.F32, 0f),
                WFd(27, "localb", FT.F32, 0f),
            },
            // ReadStandardPbr
            0x0A => new()
            {
                WF(0, "NormalGlass", FT.Bool),
                WF(1, "Anisotropic", FT.Bool),
                WF(2, "StandardGlow", FT.Bool),
                WF(3, "clothSheen", FT.ColorChild),
                WFd(4, "clothSheenRough", FT.F32, 0.5f),
                WFd(5, "exposure", FT.F32, 1f),
                WF(6, "glow", FT.GlowChild),
                WF(7, "irradiance", FT.ColorChild),
                WFd(8, "irradianceMin", FT.F32, 0f),
                WF(9, "microDetail", FT.Bool),
                WFd(10, "shadowObjBias", FT.F32, 0f),
                WFd(11, "teethFresnel", FT.F32, 0.04f),
                WFd(12, "teethWetness", FT.F32, 0.5f),
                WF(13, "PbrUvScroll", FT.UvChild),
                WF(14, "g_mPixMsk@ref", FT.U64),
            },
            // ReadHairNpc
            0x0B => new()
            {
                WFd(0, "g_fHairMeshPrm0", FT.F32, 1f),
                WFd(1, "g_fHairMeshPrm1", FT.F32, 1f),
                WFd(2, "g_fHairMeshPrm2", FT.F32, 1f),
                WFd(3, "g_fLineJitter", FT.F32, 1f),
                WFd(4, "g_fLineJitX", FT.F32, 1f),
                WFd(5, "g_fLineJitY", FT.F32, 1f),
                WFd(6, "g_fRoughness", FT.F32, 0.5f),
                WFd(7, "g_fMetallic", FT.F32, 0.3f),
                WFd(8, "g_hairIntensity", FT.F32, 1f),
                WFd(9, "g_hairR", FT.F32, 0.008f),
                WFd(10, "g_hairShift", FT.F32, 0.015f),
                WFd(11, "g_hairTRT", FT.F32, 0.5f),
                WFd(12, "g_hairTT", FT.F32, 0.5f),
                WFd(13, "g_hairWrap", FT.F32, 0f),
                WF(14, "nrMap@ref", FT.U64),
                WF(15, "colorMap@ref", FT.U64),
            },
            // ReadLightmapped
            0x0C => new()
            {
                WF(0, "yLightmapped", FT.Bool),
                WF(1, "t_Lightmapped", FT.Bool),
                WF(2, "lightmap@ref", FT.U64),
                WF(3, "g_usePBR", FT.Bool),
                WF(4, "t_BRDF", FT.Bool),
                WF(5, "sampIllumMap@ref", FT.U64),
                WFd(6, "g_specIntensity", FT.F32, 1f),
            },
            // ReadEye
            0x12 => new()
            {
                WF(0, "colorMap@ref", FT.U64),
                WF(1, "EyeInsideTex@ref", FT.U64),
                WF(2, "EyeMaskTex@ref", FT.U64),
                WF(3, "nrMap@ref", FT.U64),
                WFd(4, "caustic", FT.F32, 0.5f),
                WFd(5, "g_eyeRoughness", FT.F32, 1f),
                WFd(6, "g_fFresnel", FT.F32, 0.65f),
                WFd(7, "g_pupilLns", FT.F32, 0.62f),
                WFd(8, "g_pupilPar", FT.F32, 0.002f),
                WF(9, "g_refraction", FT.Bool),
                WFd(10, "g_specIntensity", FT.F32, 4f),
                WFd(11, "g_eyeWetness", FT.F32, 0.3f),
                WFd(12, "eyeLidShadowDarkness", FT.F32, 0f),
                WFd(13, "eyeLidShadowFallOff", FT.F32, 0.35f),
                WFd(14, "eyeShadowConeSharpness", FT.F32, 0.008f),
                WFd(15, "eyeShadowConeBgLevel", FT.F32, 1f),
                WFd(16, "eyeShadowHorizontalFit", FT.F32, 0.12f),
                WFd(17, "eyeShadowLidZBias", FT.F32, 0.7f),
                WFd(18, "eyeShadowVerticalBias", FT.F32, 0.22f),
                WFd(19, "eyeShadowVerticalFit", FT.F32, 0.5f),
            },
            // ReadCaruncle
            0x13 => new()
            {
                WF(0, "colorMap@ref", FT.U64),
                WF(1, "nrMap@ref", FT.U64),
                WF(2, "g_mPixMsk@ref", FT.U64),
                WF(3, "detailzoneMap@ref", FT.U64),
                WF(4, "flushMap@ref", FT.U64),
                WF(5, "subSurfaceAOMap@ref", FT.U64),
                WFd(6, "g_specIntensity", FT.F32, 1f),
                WFd(7, "roughContrast", FT.F32, 0f),
                WF(8, "g_AOcolor", FT.ColorChild),
                WFd(9, "normalIntensity", FT.F32, 1f),
                WFd(10, "roughIntens", FT.F32, 1f),
                WF(11, "g_detailMap", FT.UvChild),
                WFd(12, "exposure", FT.F32, 1f),
            },
            // ReadEyelash
            0x14 => new()
            {
                WF(0, "colorMap@ref", FT.U64),
            },
            // ReadGear
            0x15 => new()
            {
                WF(0, "shaderVariant", FT.U8),
                WF(3, "standardLit", FT.Bool),
                WF(4, "clothSheen", FT.ColorChild),
                WFd(5, "clothSheenRough", FT.F32, 0f),
                WF(8, "standardLighting", FT.Bool),
                WF(9, "colorMap@ref", FT.U64),
                WFd(10, "exposure", FT.F32, 1f),
                WF(11, "glow", FT.RgbaChild),
                WF(12, "nrMap@ref", FT.U64),
                WF(13, "g_mPixMsk@ref", FT.U64),
                WF(14, "PbrUvScroll", FT.UvChild),
                WF(15, "irradiance", FT.ColorChild),
                WFd(16, "irradianceMin", FT.F32, 0f),
                WF(17, "microDetail", FT.Bool),
                WFd(18, "shadowObjBias", FT.F32, 0f),
                WFd(19, "g_specIntensity", FT.F32, 0.5f),
                WFd(20, "teethFresnel", FT.F32, 0.04f),
                WFd(21, "teethWetness", FT.F32, 0.5f),
            },
            // ReadHair
            0x16 => new()
            {
                WF(0, "hairType", FT.U16),
                WF(1, "hairInner", FT.SubTable),
                WF(2, "flowMap@ref", FT.U64),
                WFd(3, "g_hairAlbedo", FT.F32, 1f),
                WF(4, "g_mPixMsk@ref", FT.U64),
                WF(5, "g_comboMap@ref", FT.U64),
                WF(6, "g_rootColor", FT.ColorChild),
                WFd(7, "g_shineBoost", FT.F32, 4f),
                WFd(8, "g_fSpecFresnel", FT.F32, 0.65f),
                WFd(9, "g_fSpecLevel", FT.F32, 0.1f),
                WFd(10, "g_fSpecRough", FT.F32, 0.05f),
                WF(11, "g_tipColor", FT.ColorChild),
            },
            // ReadHead
            0x17 => new()
            {
                WF(0, "detailzoneMap@ref", FT.U64),
                WF(1, "colorMap@ref", FT.U64),
                WF(2, "facepaint@ref", FT.U64),
                WF(3, "g_facepaintNrm@ref", FT.U64),
                WF(4, "flushMap@ref", FT.U64),
                WF(5, "nrMap@ref", FT.U64),
                WF(6, "g_mPixMsk@ref", FT.U64),
                WF(7, "translucencyMap@ref", FT.U64),
                WF(8, "wrinkleMap@ref", FT.U64),
                WF(9, "g_AOcolor", FT.ColorChild),
                WF(10, "bruiseEnable", FT.Bool),
                WF(11, "UseWrinkles", FT.Bool),
                WF(12, "g_detailMap", FT.UvChild),
                WFd(13, "g_detailStr", FT.F32, 2f),
                WFd(14, "g_hzSmooth", FT.F32, 0.6f),
                WFd(15, "g_liquidLevel", FT.F32, 1f),
                WFd(16, "g_liquidUVRatio", FT.F32, 4f),
                WFd(17, "g_nostrilAO", FT.F32, 0.65f),
                WFd(18, "oilyParam", FT.F32, 1f),
                WFd(19, "g_poreColor", FT.F32, 0.6f),
                WFd(20, "g_specIntensity", FT.F32, 1f),
                WFd(21, "exposure", FT.F32, 1f),
                WF(22, "glow", FT.GlowChild),
            },
            // ReadSkinFull
            0x18 => new()
            {
                WF(0, "colorMap@ref", FT.U64),
                WF(1, "detailzoneMap@ref", FT.U64),
                WF(2, "facepaint@ref", FT.U64),
                WF(3, "g_facepaintNrm@ref", FT.U64),
                WF(4, "flushMap@ref", FT.U64),
                WF(5, "nrMap@ref", FT.U64),
                WF(6, "g_mPixMsk@ref", FT.U64),
                WF(7, "wrinkleMap@ref", FT.U64),
                WF(8, "g_AOcolor", FT.ColorChild),
                WF(9, "bruiseEnable", FT.Bool),
                WF(10, "UseWrinkles", FT.Bool),
                WF(11, "g_detailMap", FT.UvChild),
                WFd(12, "g_detailStr", FT.F32, 0f),
                WFd(13, "g_hzSmooth", FT.F32, 0f),
                WFd(14, "g_liquidLevel", FT.F32, 1f),
                WFd(15, "g_liquidUVRatio", FT.F32, 4f),
                WFd(16, "g_nostrilAO", FT.F32, 0.65f),
                WFd(17, "oilyParam", FT.F32, 1f),
                WFd(18, "g_poreColor", FT.F32, 0.6f),
                WFd(19, "g_specIntensity", FT.F32, 1f),
                WFd(20, "eyeLidShadowDarkness", FT.F32, 0f),
                WFd(21, "eyeLidShadowFallOff", FT.F32, 0.35f),
                WFd(22, "eyeShadowConeSharpness", FT.F32, 0.008f),
                WFd(23, "eyeShadowConeBgLevel", FT.F32, 1f),
                WFd(24, "eyeShadowHorizontalFit", FT.F32, 0.12f),
                WFd(25, "eyeShadowLidZBias", FT.F32, 0.7f),
                WFd(26, "eyeShadowVerticalBias", FT.F32, 0.22f),
                WFd(27, "eyeShadowVerticalFit", FT.F32, 0.5f),
            },
            // ReadSkin
            0x19 => new()
            {
                WF(0, "colorMap@ref", FT.U64),
                WF(1, "nrMap@ref", FT.U64),
                WF(2, "muscleMap@ref", FT.U64),
                WF(3, "detailzoneMap@ref", FT.U64),
                WF(4, "translucencyMap@ref", FT.U64),
                WF(5, "g_mPixMsk@ref", FT.U64),
                WF(6, "g_AOcolor", FT.ColorChild),
                WF(7, "bruiseEnable", FT.Bool),
                WF(8, "UseMuscles", FT.Bool),
                WF(9, "g_detailMap", FT.UvChild),
                WFd(10, "g_detailStr", FT.F32, 2f),
                WFd(11, "g_hzSmooth", FT.F32, 0.6f),
                WFd(12, "g_liquidLevel", FT.F32, 1f),
                WFd(13, "g_liquidUVRatio", FT.F32, 4f),
                WFd(14, "oilyParam", FT.F32, 1f),
                WFd(15, "g_poreColor", FT.F32, 0.6f),
                WFd(16, "g_specIntensity", FT.F32, 1f),
                WFd(17, "exposure", FT.F32, 1f),
                WF(18, "glow", FT.GlowChild),
            },
            // ReadTeeth
            0x1A => new()
            {
                WF(0, "colorMap@ref", FT.U64),
                WF(1, "nrMap@ref", FT.U64),
                WF(2, "translucencyMap@ref", FT.U64),
                WF(3, "occlusionMap@ref", FT.U64),
                WF(4, "g_mPixMsk@ref", FT.U64),
                WFd(5, "g_teethAOFactor", FT.F32, 0f),
                WF(6, "irradiance", FT.ColorChild),
                WFd(7, "g_teethWetness", FT.F32, 0.65f),
                WFd(8, "g_wetRoughness", FT.F32, 0.008f),
            },
            // ReadFur
            0x1B or 0x1D => new()
            {
                WFd(0, "g_fLineJitter", FT.F32, 1f),
                WFd(1, "g_fRoughness", FT.F32, 0.5f),
                WFd(2, "g_fRoughLerp", FT.F32, 0f),
                WFd(3, "g_fMetallic", FT.F32, 0.3f),
                WFd(4, "g_fMetallicLerp", FT.F32, 0f),
                WFd(5, "g_hairIntensity", FT.F32, 1f),
                WFd(6, "g_hairR", FT.F32, 0.008f),
                WFd(7, "g_hairShift", FT.F32, 0.015f),
                WFd(8, "g_hairTRT", FT.F32, 0.5f),
                WFd(9, "g_hairTT", FT.F32, 0.5f),
                WFd(10, "g_hairWrap", FT.F32, 0f),
                WF(11, "nrMap@ref", FT.U64),
                WF(12, "colorMap@ref", FT.U64),
                WFd(13, "g_hairAlbedo", FT.F32, 1f),
                WFd(14, "g_hairShadow", FT.F32, 0.25f),
                WF(15, "g_texPixMsk@ref", FT.U64),
                WFd(16, "g_shineBoost", FT.F32, 4f),
                WF(17, "shellFurMap@ref", FT.U64),
                WF(18, "shellFurDir@ref", FT.U64),
                WFd(19, "shellFurMaxShells", FT.F32, 8f),
                WFd(20, "shellFurMinLength", FT.F32, 4f),
                WFd(21, "shellFurMaxLength", FT.F32, 2f),
                WFd(22, "shellFurDensity", FT.F32, 500f),
                WFd(23, "shellFurRadius", FT.F32, 0.5f),
                WFd(24, "shellFurTaper", FT.F32, 0.65f),
                WFd(25, "shellFurColorFade", FT.F32, 0.5f),
            },
            // ReadHairMesh
            0x1C => new()
            {
                WFd(0, "g_fLineJitter", FT.F32, 1f),
                WFd(1, "g_fLineJitX", FT.F32, 1f),
                WFd(2, "g_fLineJitY", FT.F32, 1f),
                WFd(3, "g_fRoughness", FT.F32, 1f),
                WFd(4, "g_fMetallic", FT.F32, 0.3f),
                WFd(5, "g_hairIntensity", FT.F32, 1f),
                WFd(6, "g_hairR", FT.F32, 0.008f),
                WFd(7, "g_hairShift", FT.F32, 0.015f),
                WFd(8, "g_hairTRT", FT.F32, 1f),
                WFd(9, "g_hairTT", FT.F32, 1f),
                WFd(10, "g_hairWrap", FT.F32, 0f),
                WF(11, "g_nrmMap@ref", FT.U64),
                WF(12, "colorMap@ref", FT.U64),
                WFd(13, "g_hairAlbedo", FT.F32, 1f),
                WFd(14, "g_hairShadow", FT.F32, 0.25f),
                WF(15, "g_texPixMsk@ref", FT.U64),
                WF(16, "standardLit", FT.Bool),
                WFd(17, "g_shineBoost", FT.F32, 4f),
            },
            _ => GenericWriteSchema(mat),
        };

        /// <summary>
        /// Mirror of ReadGeneric: its "_f{slot}" properties go back to their slot; a material
        /// without them falls back to InferWriteSchema.
        /// </summary>
        private static List<FieldDef> GenericWriteSchema(MtlMaterial mat)
        {
            // Entries are added in the order the properties appear in the material, not sorted by
            // slot.
            var schema = new List<FieldDef>();
            // Properties whose names do not fit the "_f" pattern are skipped here; they have no
            // slot in this schema.
            foreach (var p in mat.Properties)
            {
                // The name must start with "_f" and the rest must parse as an int, which becomes
                // the slot. For example, "_f12" gives slot 12, while "_fx" or "_f" alone is
                // skipped.
                if (!p.Name.StartsWith("_f") || !int.TryParse(p.Name.AsSpan(2), out int slot)) continue;
                // The full property name is kept as the field name. Bool becomes FT.U8, Hash
                // becomes FT.U64, and every other property type becomes FT.F32. So a Bool property
                // "_f3" gives slot 3 written as U8, and a Hash "_f9" gives slot 9 written as U64.
                schema.Add(WF(slot, p.Name, p.Type switch
                {
                    MtlPropertyType.Bool => FT.U8,
                    MtlPropertyType.Hash => FT.U64,
                    _ => FT.F32,
                }));
            }
            // InferWriteSchema is used only when no property produced an entry. Nothing here
            // merges entries, so two names that parse to the same slot both stay in the list.
            return schema.Count > 0 ? schema : InferWriteSchema(mat);
        }
    }
}
