/*
 * Fills empty main and emissive texture slots on Vostok Continued part materials by reading
 * BC2-compressed DDS atlases from GameData and decoding them on the CPU. Restore walks the loaded
 * part prefabs whose name and URL match, picks an atlas for each material, and calls RestoreMap.
 * RestoreMap loads each atlas at most once through a shared dictionary and assigns it only where
 * the slot is empty. ReadBc2 checks the header and size, then decodes every mip level block by
 * block using Expand565 and Blend.
 */
using KSP.UI.Screens;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Expansions.Serenity;
using Expansions.Missions;
using UnityEngine;

namespace ShineFix
{
    internal static class VostokLegacyTextures
    {
        internal static void Restore(Action<string> warn)
        {
            // Returns at once unless Settings reports that this mod needs the fix.
            if (!Settings.Needs("VostokContinued"))
                return;

            // Cache keyed by atlas base name and shared across all parts, so each DDS file is read
            // at most once per call; failures are stored as null too.
            Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
            int restored = 0;
            foreach (AvailablePart availablePart in PartLoader.LoadedPartsList)
            {
                if (availablePart.partPrefab == null ||
                    !availablePart.name.StartsWith("IronVostok.", StringComparison.Ordinal) ||
                    !availablePart.partUrl.StartsWith("Vostok/", StringComparison.Ordinal))
                    continue;

                foreach (Renderer renderer in availablePart.partPrefab.FindModelComponents<Renderer>())
                {
                    foreach (Material material in renderer.sharedMaterials)
                    {
                        if (material == null)
                            continue;
                        string materialName = material.name;
                        // Materials whose names start with Alto_ use the engine atlas; every other
                        // material falls back to the crew atlas.
                        string atlas = materialName.StartsWith("Alto_", StringComparison.Ordinal) ? "Alto_Engine_A" : "Almach_Crew_A";
                        if (RestoreMap(material, "_MainTex", atlas + "_psd", textures, warn))
                            restored++;
                        // Only these two material names get an emissive map; all others receive
                        // only the main texture.
                        if ((materialName == "Almach_Crew_A_Windows_Almach_Crew_A_Windows_auvMat" || materialName == "Alto_Engine_A_auv") &&
                            RestoreMap(material, "_Emissive", atlas + "_emi", textures, warn))
                            restored++;
                    }
                }
            }
            if (restored > 0)
                UnityEngine.Debug.Log("[ShineFix] Vostok Continued restored " + restored + " legacy texture assignments.");
        }

        private static bool RestoreMap(Material material, string property, string atlas, Dictionary<string, Texture2D> textures, Action<string> warn)
        {
            // Leaves the material untouched when the shader lacks the property or a texture is
            // already assigned, so only empty slots are filled.
            if (!material.HasProperty(property) || material.GetTexture(property) != null)
                return false;
            Texture2D texture;
            if (!textures.TryGetValue(atlas, out texture))
            {
                string url = "Vostok/" + atlas;
                string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/" + url + ".dds");
                // A missing file, or one that ReadBc2 rejects, yields null without a warning; only
                // read errors are reported.
                try { if (File.Exists(path)) texture = ReadBc2(File.ReadAllBytes(path), url); }
                catch (IOException error) { warn("Vostok source map unavailable: " + url + " (" + error.Message + ")"); }
                catch (UnauthorizedAccessException error) { warn("Vostok source map unavailable: " + url + " (" + error.Message + ")"); }
                // Stores the result even when it is null, so later materials skip the file lookup.
                textures[atlas] = texture;
            }
            if (texture == null)
                return false;
            material.SetTexture(property, texture);
            return true;
        }

        private static Texture2D ReadBc2(byte[] data, string url)
        {
            // Requires a full 128-byte header and checks the signature, header size and format
            // code before trusting any other field.
            if (data.Length < 128 || BitConverter.ToUInt32(data, 0) != 0x20534444 ||
                BitConverter.ToInt32(data, 4) != 124 || BitConverter.ToUInt32(data, 84) != 0x33545844)
                return null;
            int height = BitConverter.ToInt32(data, 12);
            int width = BitConverter.ToInt32(data, 16);
            int mipmaps = Math.Max(1, BitConverter.ToInt32(data, 28));
            // Only square power-of-two sizes from 4 to 1024 are accepted.
            if (width != height || width < 4 || width > 1024 || (width & (width - 1)) != 0)
                return null;

            int requiredBytes = 128;
            int packedMipmaps = 0;
            // Counts the mip levels down to 1x1 and adds 16 bytes per 4x4 block for each level the
            // file claims; for width 8 with four mips that is 128 + 64 + 16 + 16 + 16 = 240 bytes.
            for (int i = width; i >= 1; i /= 2)
            {
                packedMipmaps++;
                if (packedMipmaps <= mipmaps)
                    requiredBytes += Math.Max(1, i / 4) * Math.Max(1, i / 4) * 16;
            }
            if (mipmaps > packedMipmaps || data.Length < requiredBytes)
                return null;

            Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps, false);
            result.name = url;
            Color32[] palette = new Color32[4];
            int offset = 128;
            int size = width;
            for (int level = 0; level < mipmaps; level++)
            {
                Color32[] pixels = new Color32[size * size];
                for (int blockY = 0; blockY < size; blockY += 4)
                {
                    for (int blockX = 0; blockX < size; blockX += 4)
                    {
                        // Each 16-byte block holds eight bytes of 4-bit alpha, then two 565
                        // endpoint colours at bytes 8 and 10 and the 2-bit indices at byte 12.
                        palette[0] = Expand565(BitConverter.ToUInt16(data, offset + 8));
                        palette[1] = Expand565(BitConverter.ToUInt16(data, offset + 10));
                        palette[2] = Blend(palette[0], palette[1]);
                        palette[3] = Blend(palette[1], palette[0]);
                        uint indexes = BitConverter.ToUInt32(data, offset + 12);
                        // These bounds stop writes past the edge on the 2x2 and 1x1 mip levels,
                        // which still use one whole block.
                        for (int y = 0; y < 4 && blockY + y < size; y++)
                        for (int x = 0; x < 4 && blockX + x < size; x++)
                        {
                            int index = y * 4 + x;
                            Color32 color = palette[(int)((indexes >> (2 * index)) & 3)];
                            // Two pixels share one alpha byte, low nibble first; multiplying by 17
                            // maps 15 to 255.
                            int alphaByte = data[offset + index / 2] >> (4 * (index % 2));
                            color.a = (byte)((alphaByte & 15) * 17);
                            pixels[(blockY + y) * size + blockX + x] = color;
                        }
                        offset += 16;
                    }
                }
                result.SetPixels32(pixels, level);
                size /= 2;
            }
            // Uploads without regenerating mips and drops the CPU copy, so the texture can no
            // longer be read back.
            result.Apply(false, true);
            return result;
        }

        private static Color32 Expand565(int value)
        {
            int red = (value >> 11) & 31, green = (value >> 5) & 63, blue = value & 31;
            // Copies the high bits into the low ones so that 31 becomes 255 rather than 248.
            return new Color32((byte)((red << 3) | (red >> 2)), (byte)((green << 2) | (green >> 4)), (byte)((blue << 3) | (blue >> 2)), 255);
        }

        private static Color32 Blend(Color32 first, Color32 second)
        {
            // Takes two thirds of the first colour plus one third of the second, with the division
            // truncating.
            return new Color32((byte)((2 * first.r + second.r) / 3), (byte)((2 * first.g + second.g) / 3), (byte)((2 * first.b + second.b) / 3), 255);
        }
    }
}
