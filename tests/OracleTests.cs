using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace GtaLaunchOracle
{
    // The host stand-ins are static, so the tests share one class, run one at a time and each
    // starts the host afresh.
    public sealed class OracleTests : IDisposable
    {
        /// <summary>
        /// This is the same path the stub base class builds from the plug-in's GUID, relative to
        /// the working directory.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", GtaLaunchOraclePlugin.ModGuid + ".cfg");
        private GtaLaunchOraclePlugin _plugin;

        public OracleTests()
        {
            PieceManager.Instance.Pieces.Clear();
            GUI.Labels.Clear();
            // Every test starts the clock at 100 s and only moves it forward.
            Time.unscaledTime = 100f;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLCore;
            Camera.main = null;
        }

        public void Dispose()
        {
            if (_plugin != null) UnityEngine.Object.Destroy(_plugin);
        }

        // Loads the plug-in with the given config file as BepInEx does, then raises Jotunn's event.
        private GameObject Load(string config = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // Written before the plug-in is created, because its config file is read during
            // construction; empty text makes every setting fall back to its default, which Bind
            // then writes back.
            File.WriteAllText(ConfigPath, config);
            _plugin = new GameObject("BepInEx_Manager").AddComponent<GtaLaunchOraclePlugin>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // Null when the event registered no piece.
            return PieceManager.Instance.Pieces.TryGetValue(GtaLaunchOraclePlugin.PieceName, out var piece) ? piece.PiecePrefab : null;
        }

        private GameObject Reload(string config)
        {
            // The old plug-in goes first so its OnDestroy runs, and the registrations are cleared
            // so the lookup finds the new piece.
            UnityEngine.Object.Destroy(_plugin);
            PieceManager.Instance.Pieces.Clear();
            return Load(config);
        }

        // One OnGUI call; returns the overlay labels in their own colour, not the black outline copies.
        private (string text, Rect rect, Color color)[] Frame()
        {
            GUI.Labels.Clear();
            _plugin.gameObject.SendMessage("OnGUI");
            return GUI.Labels.Where(l => l.color.r + l.color.g + l.color.b > 0f).ToArray();
        }

        [Fact]
        public void LoadRegistersThePieceOnce()
        {
            GameObject root = Load();

            var config = PieceManager.Instance.Pieces[GtaLaunchOraclePlugin.PieceName].Config;
            Assert.Equal(("GTA Launch Oracle", "Hammer", "Furniture"), (config.Name, config.PieceTable, config.Category));
            Assert.Equal(new[] { Jotunn.Configs.PieceUsages.Decor, Jotunn.Configs.PieceUsages.Furniture }, config.Usage);
            var wood = Assert.Single(config.Requirements);
            Assert.Equal(("Wood", 1, true), (wood.Item, wood.Amount, wood.Recover));
            var collider = root.GetComponent<BoxCollider>();
            Assert.Equal(0.5f, collider.center.y);
            Assert.Equal(1.02f, collider.size.x);
            Assert.False(root.GetComponent<MeshRenderer>().enabled);
            Assert.NotNull(root.GetComponent<CrystalBallInteraction>());

            // Once the registration is cleared, raising the event again adds nothing, so one load
            // registers the piece only once.
            PieceManager.Instance.Pieces.Clear();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Assert.Empty(PieceManager.Instance.Pieces);
        }

        [Fact]
        public void DedicatedServerKeepsColliderAndInteractionWithoutVisuals()
        {
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            GameObject root = Load();

            // Without graphics the root has no child objects at all.
            Assert.Equal(0, root.transform.childCount);
            Assert.NotNull(root.GetComponent<BoxCollider>());
            Assert.NotNull(root.GetComponent<Interactable>());
        }

        [Fact]
        public void VisualsFollowGlassOpacityAndTheLogoAlpha()
        {
            GameObject root = Load();

            // The glass shell is the only sphere.
            Assert.NotNull(root.GetComponentInChildren<SphereCollider>());
            Mesh logo = root.GetComponentInChildren<CrystalInteriorFacing>().Logo.GetComponent<MeshFilter>().sharedMesh;
            // Six indices make a quad of two triangles; the range asks for at least one quad and
            // fewer than 140 × 110.
            Assert.InRange(logo.triangles.Length / 6, 1, 140 * 110 - 1);
            // The default config flips the logo, so the first UV starts at u = 1; turning the flip
            // off starts it at 0.
            Assert.Equal(1f, logo.uv[0].x);

            // An opacity of 0 leaves no glass shell, so no sphere remains.
            root = Reload("[Visual]\nGlassOpacity = 0\nFlipLogoHorizontally = false\n");
            Assert.Null(root.GetComponentInChildren<SphereCollider>());
            Assert.Equal(0f, root.GetComponentInChildren<CrystalInteriorFacing>().Logo.GetComponent<MeshFilter>().sharedMesh.uv[0].x);
        }

        [Fact]
        public void InteriorTurnsLevelTowardsTheMainCamera()
        {
            GameObject root = Load();
            Transform pivot = root.GetComponentInChildren<CrystalInteriorFacing>().Pivot;
            Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
            // Two units up and three along +x: the interior's +z should turn to (1, 0, 0) and stay
            // level, ignoring the height.
            Camera.main.transform.localPosition = new Vector3(3f, 2f, 0f);

            root.BroadcastMessage("LateUpdate");
            Assert.Equal(1f, pivot.forward.x, 3);
            Assert.Equal(0f, pivot.forward.y, 3);

            // With no main camera, a reset pivot stays where it is, facing +z.
            Camera.main = null;
            pivot.localRotation = Quaternion.identity;
            root.BroadcastMessage("LateUpdate");
            Assert.Equal(1f, pivot.forward.z, 3);
        }

        [Fact]
        public void PlacedPiecePlaysItsMist()
        {
            GameObject root = Load();
            ParticleSystem mist = root.GetComponentInChildren<ParticleSystem>();
            Assert.False(mist.isPlaying);

            root.BroadcastMessage("OnEnable");
            Assert.True(mist.isPlaying);
        }

        [Fact]
        public void PressingEStartsTheOverlayAndHoldingDoesNotRestartIt()
        {
            GameObject root = Load();
            Assert.Contains("GTA Launch Oracle", root.GetComponent<Hoverable>().GetHoverText());
            var interactable = root.GetComponent<Interactable>();

            // At 100 s the press starts the overlay; a hold at 105 s returns false and must not
            // restart it, so by 110.5 s the overlay from the first press has ended.
            Assert.True(interactable.Interact(null, false, false));
            Assert.NotEmpty(Frame());
            Time.unscaledTime += 5f;
            Assert.False(interactable.Interact(null, true, false));
            Time.unscaledTime += 5.5f;
            Assert.Empty(Frame());
        }

        [Fact]
        public void PressPlaysTheClipAtTheClampedVolume()
        {
            // 0.5 is within range and kept; 3 is clamped to 1 on the reload below.
            GameObject root = Load("[Audio]\nUseSoundVolume = 0.5\n");
            AudioSource audio = _plugin.GetComponent<AudioSource>();
            root.GetComponent<Interactable>().Interact(null, false, false);
            // The stub's web request names the clip after the audio file, without its extension.
            Assert.Equal("gta-san-andreas-abertura-oficial", audio.clip.name);
            Assert.Equal(0.5f, audio.volume);

            root = Reload("[Audio]\nUseSoundVolume = 3\n");
            root.GetComponent<Interactable>().Interact(null, false, false);
            Assert.Equal(1f, _plugin.GetComponent<AudioSource>().volume);
        }

        [Fact]
        public void OverlayCountsDownAndFades()
        {
            // Midnight three days ahead, in local time.
            DateTime launch = DateTime.Today.AddDays(3);
            GameObject root = Load("[Countdown]\nLaunchDateLocal = " + launch.ToString("yyyy-MM-dd") + "\n");
            root.GetComponent<Interactable>().Interact(null, false, false);

            var labels = Frame();
            Assert.Equal("GTA VI RELEASE", labels[0].text);
            Match left = Regex.Match(labels[1].text, @"^(\d+) DAYS  (\d\d) HOURS  (\d\d) MINUTES  (\d\d) SECONDS$");
            Assert.True(left.Success, labels[1].text);
            int[] n = Enumerable.Range(1, 4).Select(i => int.Parse(left.Groups[i].Value)).ToArray();
            // Days, hours, minutes and seconds are summed back to seconds and must match the real
            // time left to within 5 s.
            Assert.InRange(n[0] * 86400 + n[1] * 3600 + n[2] * 60 + n[3] - (launch - DateTime.Now).TotalSeconds, -5, 5);
            Assert.Equal(1f, labels[1].color.a, 3);
            // Full opacity at first, 0.75 after 2.5 s, and nothing drawn after 10 s.
            Time.unscaledTime += 2.5f;
            Assert.Equal(0.75f, Frame()[0].color.a, 3);
            Time.unscaledTime += 7.5f;
            Assert.Empty(Frame());

            const string Zero = "0 DAYS  00 HOURS  00 MINUTES  00 SECONDS";
            foreach (string date in new[] { "2000-01-01", "next year" })
            {
                // The default date, which an unparseable value falls back to, has passed.
                Reload("[Countdown]\nLaunchDateLocal = " + date + "\n").GetComponent<Interactable>().Interact(null, false, false);
                Assert.Equal(Zero, Frame()[1].text);
            }
        }

        [Fact]
        public void DestroyedPluginRegistersNothingAndClearsInstance()
        {
            // Created and destroyed before the event is raised; _plugin is set to null so Dispose
            // does not destroy it twice.
            _plugin = new GameObject("BepInEx_Manager").AddComponent<GtaLaunchOraclePlugin>();
            UnityEngine.Object.Destroy(_plugin);
            _plugin = null;

            Assert.Null(GtaLaunchOraclePlugin.Instance);
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Assert.Empty(PieceManager.Instance.Pieces);
        }
    }
}
