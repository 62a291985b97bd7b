/*
 * Detects a missing WebView2 runtime and shows a fixed-size notice dialog whose button opens the
 * install page in the default browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

internal static class EntryWebViewRuntime
{
    internal const string Message = "접속기 화면에 필요한 마이크로소프트 WebView2 구성 요소가 없습니다. 설치 후 다시 실행해 주세요.";
    internal const string InstallUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// Walks the exception and up to seven inner exceptions, looking for the runtime-not-found
    /// type.
    /// </summary>
    internal static bool IsMissing(Exception error)
    {
        for (int depth = 0; error != null && depth < 8; error = error.InnerException, depth++)
            if (error is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) return true;
        return false;
    }

    /// <summary>
    /// A null or blank version, or that exception type, means unavailable; any other exception is
    /// rethrown.
    /// </summary>
    internal static bool Available(Func<string> getVersion)
    {
        try { return !string.IsNullOrWhiteSpace(getVersion()); }
        catch (Exception error) { if (IsMissing(error)) return false; throw; }
    }

    // Notice dialog with a button that opens the official install page.
    internal static Form CreateDialog(Action openPage)
    {
        var form = new Form
        {
            Text = "카오시아 · WebView2 안내",
            ClientSize = new Size(500, 200),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            Font = new Font("맑은 고딕", 10f)
        };
        var text = new Label { Text = EntryWebViewRuntime.Message, AutoSize = false, Location = new Point(24, 22), Size = new Size(452, 82) };
        // This button only runs openPage and leaves the dialog open; close has a Cancel result and
        // is the CancelButton, so Escape closes too.
        var open = new Button { Name = "OpenOfficialPage", Text = "공식 설치 페이지 열기", Location = new Point(24, 137), Size = new Size(240, 36) };
        var close = new Button { Text = "닫기", DialogResult = DialogResult.Cancel, Location = new Point(366, 137), Size = new Size(110, 36) };
        open.Click += delegate { openPage(); };
        form.Controls.AddRange(new Control[] { text, open, close });
        form.CancelButton = close;
        return form;
    }

    internal static void OpenOfficialPage()
    {
        // Shell execute opens the URL in the default browser; on any failure the URL is shown in a
        // message box.
        try { Process.Start(new ProcessStartInfo(InstallUrl) { UseShellExecute = true }); }
        catch { MessageBox.Show("공식 설치 페이지를 열지 못했습니다. 인터넷 연결과 기본 브라우저를 확인해 주세요.\n" + InstallUrl, "카오시아 · WebView2 안내", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }

    internal static void Show(IWin32Window owner)
    {
        // The form is disposed after closing; with an owner it is centered on that window.
        using (var form = CreateDialog(OpenOfficialPage))
        {
            if (owner == null) form.ShowDialog();
            else { form.StartPosition = FormStartPosition.CenterParent; form.ShowDialog(owner); }
        }
    }
}
