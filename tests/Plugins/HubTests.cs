/*
 * Drives three plugin jobs on each host through typed commands. Images with world files come from
 * Png, and file dialogs are answered by Dialogs. Play answers the plugin's own windows in order.
 * Licensed commands run inside OpenGate, whose Dispose restores the gate before the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GlyphRendering;
using Xunit;
using static RastrNet.Tests.Plugins.RasterCad;

namespace RastrNet.Tests.Plugins
{
    /// <summary>Jobs P9–P11 of both hosts through their commands; the licensed ones behind the gate, their windows played by a timer.</summary>
    public class HubTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder. Png creates
        /// it, and Dispose removes it while ignoring any failure.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "rn_hub_" + Guid.NewGuid().ToString("N"));
        string Dwg => Path.Combine(dir, "plan.dwg");
        public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void Cln_RemovesExactlyTheCheckedData_DrawingStaysUsable(string host)
        {
            var cad = RasterCad.Get(host);
            string output = null;
            // Both images are 20×10 px at 1 unit with pixel-centre origins. Nspd's top edge is
            // 9.5+0.5 = 10, so it spans 0..20 × 0..10. Google's is 19.5+0.5 = 20, so it spans
            // 0..20 × 10..20.
            string nspd = Png(dir, "plan_nspd.png", 20, 10, 1, 0, 0, -1, 0.5, 9.5), google = Png(dir, "plan_google.png", 20, 10, 1, 0, 0, -1, 0.5, 19.5);
            using (cad.OpenGate())
            using (Dialogs(WorldFileTests.Pick(nspd, google)))
                Play(() => output = cad.Run(Dwg, "Rstr_Load_Wrd\nRstr_Map_Settings\nRstr_Cln\nRstr_Rstz_Diag\n"),
                    (f => f.GetType().Name == "MapLoadForm", f => ((Button)f.AcceptButton).PerformClick()),
                    (f => f.GetType().Name == "FrmClean", f =>
                    {
                        var list = Get<CheckedListBox>(f, "_clb");
                        // Unticking the Google group leaves only the NSPD data checked. The
                        // message box that follows is answered Yes.
                        list.SetItemChecked(list.Items.IndexOf("Растры группы «Google»"), false);
                        Get<CheckBox>(f, "_chkDelete").Checked = true;
                        Get<Button>(f, "_btnClean").PerformClick();
                    }),
                    (IsMessageBox, f => f.DialogResult = DialogResult.Yes));

            Assert.Contains("✅ Очистка завершена: обработано 3 элементов.", output);
            var left = Assert.Single(cad.Rasters());
            Assert.Equal(google, left.File);
            // Only the NSPD group is emptied, and the raster left behind keeps its Google group
            // membership.
            Assert.Empty(cad.GroupIds("RSTR_NSPD"));
            Assert.Equal(new[] { left.Id }, cad.GroupIds("RSTR_GOOGLE"));
            // The MapLoad record written by Rstr_Map_Settings must be gone from the drawing too.
            Assert.Null(cad.Record("RastrNet", "MapLoad"));
            // Afterwards the folder must hold plan_google.png and nothing else.
            Assert.Equal(new[] { "plan_google.png" }, Directory.GetFiles(dir).Select(Path.GetFileName));
            // Only the diagnostic printed after the cleanup is checked: the grid of the one 20×10
            // px raster that is left.
            Assert.Contains("\ngrid: 20x10\n", output.Substring(output.LastIndexOf("RSTR_RSTZ DIAG")));
            Assert.DoesNotContain("❌", output, StringComparison.Ordinal);
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void AiqSettings_ErrorFromSilentEndpoint_ThenChatFromService_SavedAndShownAgain(string host)
        {
            var cad = RasterCad.Get(host);
            string endpoint = Services() + "/v1", error = null, output = null;
            DataItem session = new ChatProvider().FetchItem(new DataSource { Endpoint = endpoint, ApiKey = "sk-test" }, null).Result;
            Form first = null;
            object[] shown = null;
            using (cad.OpenGate())
                Play(() => output = cad.Run(Dwg, "Rstr_Aiq_Settings\nRstr_Aiq_Settings\n"),
                    (f => f.GetType().Name == "FrmAiqSettings", f =>
                    {
                        first = f;
                        // On the first open nothing has been saved yet, so the form shows its
                        // default endpoint.
                        Assert.Equal("https://dashscope-intl.aliyuncs.com/compatible-mode/v1", Get<TextBox>(f, "_txtEndpoint").Text);
                        // FreePort stops its listener before returning, so nothing answers on that
                        // port and loading chats has to fail with a message box.
                        Get<TextBox>(f, "_txtEndpoint").Text = "http://127.0.0.1:" + FreePort() + "/v1";
                        Get<Button>(f, "_btnLoadChats").PerformClick();
                    }),
                    (IsMessageBox, f => { error = Get<string>(f, "msgbox_text"); f.Close(); }),
                    (f => f == first, f =>
                    {
                        Get<TextBox>(f, "_txtEndpoint").Text = endpoint;
                        Get<TextBox>(f, "_txtApiKey").Text = "sk-test";
                        Get<Button>(f, "_btnLoadChats").PerformClick();
                    }),
                    (f => f.Text == "Выберите чат", f =>
                    {
                        var list = f.Controls.OfType<ListBox>().Single();
                        list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith(session.Id));
                        f.Controls.OfType<Button>().Single().PerformClick();
                    }),
                    (f => f == first && Get<TextBox>(f, "_txtChatId").Text == session.Id, f => Get<Button>(f, "_btnOk").PerformClick()),
                    (f => f != first && f.GetType().Name == "FrmAiqSettings", f =>
                    {
                        shown = new object[] { Get<TextBox>(f, "_txtEndpoint").Text, Get<TextBox>(f, "_txtApiKey").Text, Get<TextBox>(f, "_txtChatId").Text,
                            Get<TextBox>(f, "_txtModel").Text, Get<NumericUpDown>(f, "_numTemperature").Value, Get<NumericUpDown>(f, "_numMaxTokens").Value };
                        f.Close();
                    }));

            Assert.StartsWith("Не удалось загрузить чаты: ", error);
            Assert.Single(output.Split('\n'), l => l.Contains("✅ Настройки AI-провайдера сохранены."));
            // Model, temperature and max tokens were never typed in, so the last three values are
            // whatever the form shows by itself.
            Assert.Equal(new object[] { endpoint, "sk-test", session.Id, "qwen-vl-max", 0.2m, 2048m }, shown);
        }

        [Theory, InlineData("nano"), InlineData("acad")]
        public void Diagnostics_Verbose_Native_RstzGridAndLayers_License(string host)
        {
            var cad = RasterCad.Get(host);
            // 200×100 px at 1 over 1000..1200 × 2000..2100 and 100×100 px at 0.5 over 1200..1250 × 2000..2050.
            string a = Png(dir, "a.png", 200, 100, 1, 0, 0, -1, 1000.5, 2099.5), b = Png(dir, "b.png", 100, 100, 0.5, 0, 0, -0.5, 1200.25, 2049.75);
            string text;
            using (cad.OpenGate())
            using (Dialogs(WorldFileTests.Pick(a, b)))
                text = cad.Run(Dwg, "LINE\n5,5\n15,15\n\nRstr_Load_Wrd\nRstr_Verbose\nRstr_Rstz_Diag\nRstr_Native_Diag\nRstr_License_Diag\nRstr_Verbose\n");

            // The merged grid uses step 0.5, the finer of the two pixel sizes. Extents 1000..1250
            // give 250/0.5 = 500 columns, and 2000..2100 give 100/0.5 = 200 rows.
            Assert.Contains("\ngrid: 500x200\n  X0=1000.000  pxW=0.500000  Y0=2100.000  pxH=-0.500000", text);
            Assert.Contains("\nlayers with geometry: 1\n  0: 1", text);
            Assert.Contains("last grid: 500x200", text);
            Assert.Contains(RastrNet.Core.NativeMethods.Diag().Split('\n')[0].TrimEnd('\r'), text);
            // OpenGate only sets the gate's cache, so the registration check still reports False.
            Assert.Contains("\nIsRegistered = False", text);
            int on = text.IndexOf("Подробный вывод ВКЛЮЧЁН");
            // The verbose-on message must come before the quiet-mode message printed by the second
            // toggle.
            Assert.InRange(on, 0, text.IndexOf("Тихий режим: в командной строке только важное, подробности в RastrNet_Map_runtime.log"));
        }
    }
}
