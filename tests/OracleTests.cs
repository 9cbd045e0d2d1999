using System;
using System.IO;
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
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", GtaLaunchOraclePlugin.ModGuid + ".cfg");
        private GtaLaunchOraclePlugin _plugin;

        public OracleTests()
        {
            PieceManager.Instance.Pieces.Clear();
            GUI.Labels.Clear();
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
            File.WriteAllText(ConfigPath, config);
            _plugin = new GameObject("BepInEx_Manager").AddComponent<GtaLaunchOraclePlugin>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            return PieceManager.Instance.Pieces.TryGetValue(GtaLaunchOraclePlugin.PieceName, out var piece) ? piece.PiecePrefab : null;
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

            PieceManager.Instance.Pieces.Clear();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            Assert.Empty(PieceManager.Instance.Pieces);
        }
    }
}
