/*
 * Shows a small modal dialog where the user enters a registration code, which is handed to
 * License.Save. On success, LicHost.Inject is called to refresh the license state in the WebView2
 * page. Either way, a JSON result message is posted to the page. Errors are logged rather than
 * thrown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TiantianMoyu
{
    /// <summary>
    /// 宿主原生注册码录入。
    /// </summary>
    static class ShellInput
    {
        public static void Prompt(CoreWebView2 web)
        {
            try
            {
                using (var f = new Form())
                {
                    f.Text = "天天摸鱼 · 激活";
                    f.FormBorderStyle = FormBorderStyle.FixedDialog;
                    f.StartPosition = FormStartPosition.CenterScreen;
                    f.Width = 330; f.Height = 148;
                    f.MaximizeBox = false; f.MinimizeBox = false;
                    f.ShowInTaskbar = false; f.TopMost = true;
                    var lb = new Label { Left = 14, Top = 14, Width = 290, Height = 20,
                        Text = "注册码（12 位，可带连字符）" };
                    var tb = new TextBox { Left = 14, Top = 38, Width = 288, Height = 24,
                        Font = new Font("Consolas", 11) };
                    var ok = new Button { Left = 148, Top = 72, Width = 74, Height = 28, Text = "激活" };
                    var cancel = new Button { Left = 228, Top = 72, Width = 74, Height = 28, Text = "取消" };
                    // The handler awaits the re-injection before posting the message and closing,
                    // so the page gets the result after injection completes.
                    ok.Click += async (s, e) =>
                    {
                        var code = (tb.Text ?? "").Trim();
                        // Empty or whitespace-only input short-circuits, so License.Save is
                        // skipped and the result is false.
                        bool ok2 = !string.IsNullOrEmpty(code) && License.Save(code);
                        Program.Log("native activate ok=" + ok2);
                        if (ok2)
                        {
                            try { await LicHost.Inject(web, true); }
                            catch (Exception ex) { Program.Log("native reinject FAILED: " + ex); }
                        }
                        // Posts, for example, {"type":"ttmy.license","ok":true}. A failure to post
                        // is swallowed so the dialog still closes.
                        try { web.PostWebMessageAsJson("{\"type\":\"ttmy.license\",\"ok\":" + (ok2 ? "true" : "false") + "}"); } catch { }
                        f.DialogResult = DialogResult.OK;
                    };
                    cancel.Click += (s, e) => f.DialogResult = DialogResult.Cancel;
                    f.Controls.Add(lb); f.Controls.Add(tb);
                    f.Controls.Add(ok); f.Controls.Add(cancel);
                    // Enter triggers activation and Escape cancels.
                    f.AcceptButton = ok; f.CancelButton = cancel;
                    // Blocks until a button sets DialogResult. The using block then disposes the
                    // form.
                    f.ShowDialog();
                }
            }
            catch (Exception ex) { Program.Log("native activate FAILED: " + ex); }
        }
    }
}
