using ValvoVia.Automation;
using ValvoVia.Models;

namespace ValvoVia.Services;

/// <summary>Canon 원터치 목록의 행 셀을 읽는다.</summary>
public static class CanonAddressBookReader
{
    /// <summary>
    /// 숨김 브라우저로 Canon Remote UI 원터치 목록에 들어가 행별 셀 텍스트와 Remote UI 세대를 읽는다.
    /// </summary>
    public static async Task<AddressBookReadResult> ReadOneTouchListAsync(
        string copierIp, CanonAdminCredentials credentials, Action<string> log, CancellationToken ct)
    {
        var remote = new CanonRemoteUiSettings(copierIp, credentials.User, credentials.Password);
        // The browser is hidden because this path only reads.
        var browser = await CanonRemoteUiBrowser.OpenHiddenAsync([credentials.Password], log);
        try
        {
            var ui = new CanonRemoteUiService(browser, log);
            await ui.ConnectAsync(remote, ct);
            await ui.LoginAsync(remote, ct);
            await ui.OpenOneTouchListAsync(ct);
            var rows = await browser.GetRowCellsAsync(CanonRemoteUiSelectors.SlotRow, ct);
            return new AddressBookReadResult(rows, ui.Generation.ToString());
        }
        finally
        {
            // The finally block closes the browser on success too, since the rows have already
            // been copied into the result.
            if (!browser.IsDisposed)
            {
                browser.Close();
                browser.Dispose();
            }
        }
    }
}
