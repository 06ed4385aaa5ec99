/*
 * These tests check the graphics settings. --dxvk-apply writes a DXVK config from IxlaNix.ini and
 * exits, and the panel test clicks the window at --scale 1 and reads the ini and element/dxvk.conf
 * back.
 */
using System.IO;
using Xunit;

namespace IxlaNix.Tests
{
    public class GraphicsTests
    {
        [Fact]
        public void DxvkApplyWritesTheFeaturesThatAreOn()
        {
            using (var g = new Game())
            {
                // Expected output: gfx_fps=2 gives a 60 fps cap, while gfx_fov=0 and gfx_fsr=9
                // give no line at all. The four lines that do appear must come in this order.
                g.Write("IxlaNix.ini", "gfx_aniso=1\ngfx_fxaa=1\ngfx_fps=2\ngfx_fov=0\ngfx_hdr=1\ngfx_fsr=9\n");
                g.Run("--dxvk-apply " + g["out.conf"]);
                Assert.Equal(new[] { "d3d9.samplerAnisotropy = 16", "fxaa = 1", "d3d9.maxFrameRate = 60", "dxgi.enableHDR = True" },
                    File.ReadAllLines(g["out.conf"]));
            }
        }

        [Fact]
        public void PanelStoresRecommendedAndTurnsAllOff()
        {
            using (var g = new Game())
            {
                g.Start("--scale 1 --features --snapshot " + g["s.png"] + " --shot-at 15000");
                // The error line comes from the closed update port that Game sets up. The test
                // waits for it before clicking, so the window is up by then.
                g.WaitLog("Ошибка: ");
                Game.Click(225, 523);
                Game.Click(735, 523);
                string ini = File.ReadAllText(g["IxlaNix.ini"]);
                Assert.Contains("gfx_aniso=1", ini);
                Assert.Contains("gfx_window=0", ini);
                Assert.Contains("gfx_output=1", ini);
                // The first two clicks must store the recommended values in the ini and also write
                // output = 1 to dxvk.conf.
                Assert.Contains("output = 1", File.ReadAllLines(g["element/dxvk.conf"]));

                Game.Click(827, 146);
                Game.Click(405, 523);
                Game.Click(735, 523);
                // After the next three clicks, dxvk.conf must be empty and the ini must show
                // anisotropy off.
                Assert.Empty(File.ReadAllLines(g["element/dxvk.conf"]));
                Assert.Contains("gfx_aniso=0", File.ReadAllText(g["IxlaNix.ini"]));
            }
        }

        [Fact]
        public void VulkanNeedsD3d9Dll()
        {
            using (var g = new Game())
            {
                g.Write("IxlaNix.ini", "gfx_output=2\n");
                g.Run("--dxvk-apply " + g["element/dxvk.conf"]);
                Assert.Contains("Vulkan (DXVK): нет файла d3d9.dll — игра запустится через DirectX 9", g.Log());
                // An empty d3d9.dll is enough here, so only the file's presence changes the
                // result.
                g.Write("element/d3d9.dll", "");
                g.Run("--dxvk-apply " + g["element/dxvk.conf"]);
                Assert.Contains("Vulkan (DXVK) включён", g.Log());
            }
        }
    }
}
