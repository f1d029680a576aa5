using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Art = ShineFix.Example.Art;

namespace ShineFix.Tests {
    public class KisPropTests {
        /// <summary>
        /// Both parts share one profile. The models are drawn with KSP/Diffuse, so a patched
        /// material must come from the profile rather than from the model's shader.
        /// </summary>
        const string Props = "PART\n{\n name = khHat\n MODEL\n {\n  model = TestParts/hat\n }\n}\nPART\n{\n name = khGoggles\n MODEL\n {\n  model = TestParts/goggles\n }\n}\n"
            + "SHINEFIX_PROFILE\n{\n name = Props\n part = khHat | khGoggles\n kind = part\n legacyShader = KSP/Specular\n}\n";

        /// <summary>
        /// The prop config goes under KerbalHacks/KISProps, the folder whose presence turns the
        /// prop integration on. Models get their renderers after Start but before the main menu
        /// loads, so the parts are compiled with them.
        /// </summary>
        static (KerbalEVA eva, Example.Host host) Equipping(Game game) {
            game.Folder.Write("GameData/KerbalHacks/KISProps/props.cfg", Props);
            var host = game.Start();
            Art.Renderer(Art.Model("TestParts/hat").transform, "hat", host.Shaders["KSP/Diffuse"], Vector3.zero, Vector3.one * 0.3f);
            Art.Renderer(Art.Model("TestParts/goggles").transform, "goggles", host.Shaders["KSP/Diffuse"], Vector3.zero, Vector3.one * 0.2f);
            host.LoadScene(GameScenes.MAINMENU);
            host.LoadScene(GameScenes.FLIGHT);
            var eva = host.LaunchEva("kerbalEVA", new ProtoCrewMember("Jebediah Kerman"));
            host.Frames(30);
            return (eva, host);
        }

        [Fact]
        public void EquippedPropsArePatchedAndUnequippingRescans() {
            using (var game = new Game("zzz_Deferred", "KIS")) {
                var (eva, host) = Equipping(game);
                var items = new[] { "khHat", "khGoggles" }.Select(n => new KIS.KIS_Item(PartLoader.getPartInfoByName(n), eva)).ToArray();
                foreach (var item in items) item.Equip(KIS.KIS_Item.ActorType.Player);
                foreach (var item in items) {
                    var material = item.equippedGameObj.GetComponentInChildren<Renderer>().sharedMaterial;
                    Assert.EndsWith("[ShineFix]", material.name);
                    Assert.Equal("ShineFix/DeferredHull", material.shader.name);
                }
                // materialScanStarts counts scans. Unequipping one item must start exactly one
                // more scan within two frames.
                var runtime = UnityEngine.Object.FindObjectOfType<Runtime>();
                var scans = runtime.materialScanStarts;
                items[0].Unequip(KIS.KIS_Item.ActorType.Player);
                host.Frames(2);
                Assert.Equal(scans + 1, runtime.materialScanStarts);
            }
        }

        [Fact]
        public void WithoutThePropPackNothingIsPatched() {
            using (var game = new Game("zzz_Deferred", "KIS")) {
                // The same config under another folder leaves the pack absent, so the equipped hat
                // keeps its plain material name.
                game.Folder.Write("GameData/Elsewhere/props.cfg", Props);
                var host = game.Start();
                Art.Renderer(Art.Model("TestParts/hat").transform, "hat", host.Shaders["KSP/Diffuse"], Vector3.zero, Vector3.one * 0.3f);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var eva = host.LaunchEva("kerbalEVA", new ProtoCrewMember("Jebediah Kerman"));
                var item = new KIS.KIS_Item(PartLoader.getPartInfoByName("khHat"), eva);
                item.Equip(KIS.KIS_Item.ActorType.Player);
                Assert.Equal("hat", item.equippedGameObj.GetComponentInChildren<Renderer>().sharedMaterial.name);
            }
        }
    }

    public class FirespitterFinishTests {
        const string Atlas = "AirplanePlus/Parts/Structure and Fuel/size2parts/size2tex";

        [Fact]
        public void ChosenFinishReachesTheBoundCabin() {
            using (var game = new Game("zzz_Deferred", "Firespitter")) {
                // The switch module lists the white atlas and its _blue variant. The profile binds
                // only the renderer named cabin.
                game.Folder.Write("GameData/AirplanePlus/size2CrewCabin.cfg", "PART\n{\n name = size2CrewCabin\n CrewCapacity = 1\n MODEL\n {\n  model = TestParts/size2\n }\n"
                    + " MODULE\n {\n  name = FStextureSwitch2\n  objectNames = cabin\n  textureNames = " + Atlas + ";" + Atlas + "_blue\n }\n}\n"
                    + "SHINEFIX_PROFILE\n{\n name = Size2\n part = size2CrewCabin\n renderer = cabin\n kind = part\n legacyShader = KSP/Specular\n}\n");
                var host = game.Start();
                var white = new Texture2D(4, 4) { name = Atlas };
                var blue = new Texture2D(4, 4) { name = Atlas + "_blue" };
                // Both textures are put into the database under the names the switch module uses,
                // so the switch can find them.
                GameDatabase.Instance.textures[white.name] = white;
                GameDatabase.Instance.textures[blue.name] = blue;
                Art.Renderer(Art.Model("TestParts/size2").transform, "cabin", host.Shaders["KSP/Diffuse"], Vector3.zero, Vector3.one).sharedMaterial.mainTexture = white;
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var part = host.LaunchVessel("Cabin", "size2CrewCabin").parts[0];
                host.Frames(30);
                var cabin = HullAndWindowTests.Find(part, "cabin");
                Assert.EndsWith("[ShineFix]", cabin.sharedMaterial.name);

                // No frames run after the switch, so the patched material is expected to pick up
                // the blue texture at once and keep its ShineFix name.
                part.FindModuleImplementing<Firespitter.customization.FStextureSwitch2>().nextTextureEvent();
                Assert.Same(blue, cabin.sharedMaterial.mainTexture);
                Assert.EndsWith("[ShineFix]", cabin.sharedMaterial.name);
            }
        }
    }

    public class TexturesUnlimitedTests {
        [Fact]
        public void TextureSetsRepatchListedPartsAndTheCapsuleFoil() {
            using (var game = new Game("zzz_Deferred", "000_TexturesUnlimited")) {
                // One switch module with a Red set and a foil set is appended to both parts. Each
                // part enables a different set below.
                const string Switch = " MODULE\n {\n  name = KSPTextureSwitch\n  TEXTURESET\n  {\n   name = Red\n   texture = TestParts/red\n  }\n  TEXTURESET\n  {\n   name = Restock_externalTankCapsule_Default\n   texture = TestParts/foil\n  }\n }\n";
                game.Folder.Write("GameData/TestParts/painted.cfg",
                    "PART\n{\n name = testPainted\n MODEL\n {\n  model = TestParts/painted\n }\n" + Switch + "}\n"
                    + "PART\n{\n name = externalTankCapsule\n MODEL\n {\n  model = TestParts/capsule\n }\n" + Switch + "}\n"
                    + "SHINEFIX_PAINTED_WINDOW\n{\n part = testPainted\n renderer = hull\n profile = Painted\n meshHash = " + new string('a', 64) + "\n payload = Patches/painted\n}\n"
                    + "SHINEFIX_PROFILE\n{\n name = Painted\n part = testPainted | externalTankCapsule\n kind = part\n legacyShader = KSP/Specular\n}\n");
                var host = game.Start();
                GameDatabase.Instance.textures["TestParts/red"] = new Texture2D(4, 4) { name = "TestParts/red" };
                GameDatabase.Instance.textures["TestParts/foil"] = new Texture2D(4, 4) { name = "TestParts/foil" };
                Art.Renderer(Art.Model("TestParts/painted").transform, "hull", host.Shaders["KSP/Diffuse"], Vector3.zero, Vector3.one);
                Art.Renderer(Art.Model("TestParts/capsule").transform, "FoilCapsule01", host.Shaders["KSP/Diffuse"], Vector3.zero, Vector3.one);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.FLIGHT);
                var vessel = host.LaunchVessel("Painted", "testPainted", "externalTankCapsule");
                host.Frames(30);
                var hull = HullAndWindowTests.Find(vessel.parts[0], "hull");
                var foil = HullAndWindowTests.Find(vessel.parts[1], "FoilCapsule01");
                // The materials are saved before switching so the test can prove that new material
                // instances replace them.
                Material hullBefore = hull.sharedMaterial, foilBefore = foil.sharedMaterial;

                vessel.parts[0].FindModuleImplementing<KSPShaderTools.KSPTextureSwitch>().enableTextureSet("Red", false, false);
                vessel.parts[1].FindModuleImplementing<KSPShaderTools.KSPTextureSwitch>().enableTextureSet("Restock_externalTankCapsule_Default", false, false);
                host.Frames(30);
                Assert.NotSame(hullBefore, hull.sharedMaterial);
                Assert.Equal("TestParts/red", hull.sharedMaterial.mainTexture.name);
                Assert.EndsWith("[ShineFix]", hull.sharedMaterial.name);
                Assert.NotSame(foilBefore, foil.sharedMaterial);
                Assert.Equal("TestParts/foil", foil.sharedMaterial.mainTexture.name);
            }
        }

        [Fact]
        public void MetallicProceduralSidesFadeOnTheModsTransparentShader() {
            using (var game = new Game("zzz_Deferred", "000_TexturesUnlimited")) {
                game.Folder.Write("GameData/ProceduralFairings/side.cfg", "PART\n{\n name = testSide\n MODEL\n {\n  model = TestParts/side\n }\n MODULE\n {\n  name = ModuleSeeThroughObject\n }\n}\n");
                var host = game.Start();
                Art.Renderer(Art.Model("TestParts/side").transform, "shell", KSPShaderTools.TexturesUnlimitedLoader.getShader("TU/Metallic"), Vector3.zero, Vector3.one);
                host.LoadScene(GameScenes.MAINMENU);
                host.LoadScene(GameScenes.EDITOR);
                var part = host.EditorShip("testSide").parts[0];
                // Setting an opacity below one in the editor must move the renderer to the mod's
                // transparent metallic variant.
                part.FindModuleImplementing<ModuleSeeThroughObject>().SetOpacity(0.5f);
                Assert.Equal("TU/Transparent/Metallic", part.FindModelComponents<Renderer>().Single().sharedMaterial.shader.name);
            }
        }
    }

    public class ReStockPbrTests {
        static Part Fly(Game game, bool modPresent) {
            if (modPresent) game.Folder.Write("GameData/ReStockPBR/ReStockPBR.cfg", "RESTOCKPBR { }\n");
            game.Folder.Write("GameData/TestParts/pbr.cfg", "PART\n{\n name = testPbr\n MODEL\n {\n  model = TestParts/pbr\n }\n}\n");
            var host = game.Start();
            // A shader with the texture, colour and float properties the adapter reads, built in
            // code so the test does not depend on any asset.
            var shader = Shader.Create("Resurfaced/Standard (TC)", 1, new[] { "_MainTex", "_MetalMap", "_TeamColorMap" }.Select(p => (p, ShaderPropertyType.Texture))
                .Concat(new[] { ("_Color", ShaderPropertyType.Color), ("_TC1Color", ShaderPropertyType.Color), ("_Smoothness", ShaderPropertyType.Float), ("_Metalness", ShaderPropertyType.Float) }).ToArray());
            var window = Art.Renderer(Art.Model("TestParts/pbr").transform, "window", shader, Vector3.zero, Vector3.one);
            window.sharedMaterial.name = "windowMat";
            window.sharedMaterial.mainTexture = new Texture2D(4, 4) { name = "windowTex" };
            window.sharedMaterial.SetFloat("_Smoothness", 0.7f);
            const string mask = "000_ShineFixDynamic/003_ReStockPBR/Masks/testPbr";
            GameDatabase.Instance.textures[mask] = new Texture2D(4, 4) { name = mask };
            // The rule is written after the renderer exists, because its mesh hash is computed
            // from that exact mesh. Material and texture names match the values set just above.
            game.Folder.Write("GameData/TestParts/pbrRule.cfg", "SHINEFIX_RESTOCKPBR_WINDOW\n{\n name = PbrGlass\n part = testPbr\n renderer = window\n material = windowMat\n texture = windowTex\n"
                + " meshSha256 = " + ReStockPbrAdapter.MeshHash(window.GetComponent<MeshFilter>().sharedMesh) + "\n glassMask = " + mask + "\n}\n");
            host.LoadScene(GameScenes.MAINMENU);
            host.LoadScene(GameScenes.FLIGHT);
            var part = host.LaunchVessel("Pbr", "testPbr").parts[0];
            host.Frames(30);
            return part;
        }

        [Fact]
        public void VerifiedAperturesGetTheAdaptersShaders() {
            using (var game = new Game("zzz_Deferred")) {
                // With the mod's folder present, the hull keeps its smoothness of 0.7 on the
                // adapter's shader, and every overlay material uses the glass shader.
                var part = Fly(game, true);
                var hull = HullAndWindowTests.Find(part, "window").sharedMaterial;
                Assert.Equal("ShineFix/ReStockPbrHull", hull.shader.name);
                Assert.Equal(1f, hull.GetFloat("_ShineFixPbr"));
                Assert.Equal(0.7f, hull.GetFloat("_Smoothness"));
                Assert.All(HullAndWindowTests.Overlay(part).sharedMaterials, m => Assert.Equal("ShineFix/ReStockPbrGlass", m.shader.name));
            }
            // A second game with the folder absent must leave the material name unchanged and
            // create no overlay.
            using (var game = new Game("zzz_Deferred")) {
                var part = Fly(game, false);
                Assert.Equal("windowMat", HullAndWindowTests.Find(part, "window").sharedMaterial.name);
                Assert.Null(HullAndWindowTests.Overlay(part));
            }
        }
    }

    public class VostokTests {
        /// <summary>A DXT3 file of one colour, width by height, with the given four-character code.</summary>
        internal static byte[] Dds(int width, int height, ushort colour, string fourCC = "DXT3") {
            // 128 header bytes plus 16 bytes per 4x4 block. For example, 8x8 gives 2 x 2 blocks,
            // so 128 + 64 = 192 bytes. Max(1, …) keeps at least one block for sides under 4.
            var data = new byte[128 + Math.Max(1, width / 4) * Math.Max(1, height / 4) * 16];
            BitConverter.GetBytes(0x20534444u).CopyTo(data, 0);
            BitConverter.GetBytes(124).CopyTo(data, 4);
            BitConverter.GetBytes(height).CopyTo(data, 12);
            BitConverter.GetBytes(width).CopyTo(data, 16);
            BitConverter.GetBytes(1).CopyTo(data, 28);
            System.Text.Encoding.ASCII.GetBytes(fourCC).CopyTo(data, 84);
            // Every block sets its first 8 bytes to 0xFF and writes the same 16-bit colour at
            // offsets 8 and 10.
            for (int block = 128; block < data.Length; block += 16) {
                for (int i = 0; i < 8; ++i) data[block + i] = 0xFF;
                BitConverter.GetBytes(colour).CopyTo(data, block + 8);
                BitConverter.GetBytes(colour).CopyTo(data, block + 10);
            }
            return data;
        }

        [Fact]
        public void LegacyTexturesFillTheEmptySlotsOfVostokParts() {
            using (var game = new Game("zzz_Deferred")) {
                game.Folder.Write("GameData/Vostok/Parts/vostok.cfg", "PART\n{\n name = IronVostok_Capsule\n MODEL\n {\n  model = TestParts/vostok\n }\n}\n");
                // Only the two crew files and the engine diffuse exist. There is no engine
                // emissive file.
                foreach (var (file, colour) in new[] { ("Almach_Crew_A_psd", (ushort)0xF800), ("Almach_Crew_A_emi", (ushort)0x07E0), ("Alto_Engine_A_psd", (ushort)0x001F) })
                    File.WriteAllBytes(game.Folder.PathOf("GameData/Vostok/" + file + ".dds"), Dds(8, 8, colour));
                var host = game.Start();
                var model = Art.Model("TestParts/vostok");
                var capsule = Art.Renderer(model.transform, "capsule", host.Shaders["KSP/Emissive/Specular"], Vector3.zero, Vector3.one).sharedMaterial;
                capsule.name = "Almach_Crew_A_Windows_Almach_Crew_A_Windows_auvMat";
                var engine = Art.Renderer(model.transform, "engine", host.Shaders["KSP/Emissive/Specular"], Vector3.down, Vector3.one).sharedMaterial;
                engine.name = "Alto_Engine_A_auv";
                var kept = new Texture2D(2, 2) { name = "authored" };
                var trim = Art.Renderer(model.transform, "trim", host.Shaders["KSP/Specular"], Vector3.up, Vector3.one).sharedMaterial;
                trim.mainTexture = kept;
                host.LoadScene(GameScenes.MAINMENU);

                // The config names the part with an underscore while the lookup uses a dot, so the
                // test relies on the loader mapping one to the other.
                var prefab = PartLoader.getPartInfoByName("IronVostok.Capsule").partPrefab;
                Material Slot(string name) { return prefab.FindModelComponents<Renderer>().First(r => r.name == name).sharedMaterial; }
                Assert.Equal("Vostok/Almach_Crew_A_psd", Slot("capsule").mainTexture.name);
                // The capsule texture made from 0xF800 is expected to decode to opaque red at
                // pixel (3,3).
                Assert.Equal(new Color(1, 0, 0, 1), ((Texture2D)Slot("capsule").mainTexture).GetPixel(3, 3));
                Assert.Equal("Vostok/Almach_Crew_A_emi", Slot("capsule").GetTexture("_Emissive").name);
                Assert.Equal("Vostok/Alto_Engine_A_psd", Slot("engine").mainTexture.name);
                // The engine has no _emi file, so its emissive slot stays empty. The trim already
                // had a texture, so it keeps that exact instance.
                Assert.Null(Slot("engine").GetTexture("_Emissive"));
                Assert.Same(kept, Slot("trim").mainTexture);
                // Capsule main, capsule emissive and engine main give the 3 logged assignments.
                Assert.True(game.Logged("Vostok Continued restored 3 legacy texture assignments"));
            }
        }

        [Fact]
        public void DecoderRejectsFilesItCannotRead() {
            // ReadBc2 is private, so it is reached through HarmonyLib reflection. It takes the
            // bytes plus a name and returns null on rejection.
            var read = AccessTools.Method(typeof(Runtime).Assembly.GetType("ShineFix.VostokLegacyTextures"), "ReadBc2");
            Texture2D Read(byte[] data) { return (Texture2D)read.Invoke(null, new object[] { data, "test" }); }
            Assert.NotNull(Read(Dds(16, 16, 0xFFFF)));
            // A non-square 16x8 file, a 12x12 file, a DXT5 code and a 16x16 file cut to 140 of its
            // 384 bytes must all be rejected.
            Assert.Null(Read(Dds(16, 8, 0xFFFF)));
            Assert.Null(Read(Dds(12, 12, 0xFFFF)));
            Assert.Null(Read(Dds(16, 16, 0xFFFF, "DXT5")));
            Assert.Null(Read(Dds(16, 16, 0xFFFF).Take(140).ToArray()));
        }
    }

    public class IvaStretchTests {
        [Fact]
        public void TransformsPastTheStartMoveAndMeshesStretchAndAnInvalidRuleIsReported() {
            using (var game = new Game("zzz_Deferred")) {
                game.Folder.Write("GameData/TestParts/cabin.cfg", Parts.Cabin);
                // The first rule spans 0 to 1. The second has start equal to end and is expected
                // to be logged as invalid.
                game.Folder.Write("GameData/TestParts/stretch.cfg", "SHINEFIX_INTERNAL_AXIAL_OFFSET\n{\n internal = testCabin\n start = 0\n end = 1\n offset = 0.5\n}\n"
                    + "SHINEFIX_INTERNAL_AXIAL_OFFSET\n{\n internal = testCabin\n start = 1\n end = 1\n offset = 0.5\n}\n");
                var host = game.Start();
                Parts.CabinArt(host);
                host.LoadScene(GameScenes.MAINMENU);

                var model = PartLoader.GetInternalPart("testCabin");
                var wall = model.GetComponentsInChildren<MeshFilter>(true).First(f => f.name == "wall");
                var console = model.GetComponentsInChildren<MeshFilter>(true).First(f => f.name == "console");
                // After the rule, the wall sits at z 0.75 and the console stays at -0.3. The wall
                // mesh's maximum z is expected to be 0.0375, giving 0.7875 with the 0.75 offset
                // added.
                Assert.Equal(0.75f, wall.transform.localPosition.z, 4);
                Assert.Equal(-0.3f, console.transform.localPosition.z, 4);
                Assert.Equal(0.7875f, wall.sharedMesh.bounds.max.z + 0.75f, 4);
                Assert.True(game.Logged("Invalid IVA axial offset for testCabin"));
            }
        }
    }

    public class IntegrationRuleTests {
        [Fact]
        public void IdsMapToTheirFilesAndNeedsHonoursAbsence() {
            // A fresh KspFolder clears the Needs cache, so each Write here is seen by the checks
            // below.
            using (var ksp = new KspFolder()) {
                ksp.Write("GameData/KerbalHacks/KISProps/props.cfg", "PROPS { }\n");
                ksp.Write("GameData/Vostok/empty.dds", "");
                ksp.Write("GameData/AirplanePlus/Parts/part.cfg", "PART { }\n");
                ksp.Write("GameData/SomeMod/Plugins/SomeMod.dll", "binary");
                Assert.True(Settings.Needs("KHWearableKISProps"));
                // An empty .dds under Vostok is not enough for VostokContinued, and a part config
                // under AirplanePlus is not enough for AirplanePlusL. A leading ! negates an id.
                Assert.False(Settings.Needs("VostokContinued"));
                Assert.True(Settings.Needs("!VostokContinued"));
                Assert.False(Settings.Needs("AirplanePlusL"));
                // Comma-separated ids must all hold, so one false id makes the list false. A
                // trailing comma with an empty entry also fails.
                Assert.True(Settings.Needs("SomeMod, !VostokContinued"));
                Assert.False(Settings.Needs("SomeMod, KHWearableKISProps, AirplanePlusL"));
                Assert.False(Settings.Needs("SomeMod,"));
            }
        }
    }
}
