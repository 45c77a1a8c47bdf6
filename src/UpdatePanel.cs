using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace Selnorex.WebMini
{
    internal sealed partial class UpdatePanel
    {
        private async Task CheckAsync(bool manual)
        {
            // One check at a time; a click during the automatic check makes it report as a manual
            // one.
            if (busy)
            {
                this.manual |= manual;
                return;
            }
            if (disposed)
            {
                return;
            }
            busy = true;
            this.manual = manual;
            check.IsEnabled = false;
            string? latest = null;
            bool newer = false;
            try
            {
                using HttpResponseMessage response = await http.GetAsync(
                    new Uri(WebMiniAuth.ApiOrigin(), "v1/version?app=webmini"), lifetime.Token);
                response.EnsureSuccessStatusCode();
                using JsonDocument document = JsonDocument.Parse(
                    await response.Content.ReadAsStringAsync(lifetime.Token));
                JsonElement root = document.RootElement;
                latest = root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("version", out JsonElement value) &&
                    value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                newer = ParseVersion(latest) > typeof(UpdatePanel).Assembly.GetName().Version;
            }
            // A timeout arrives as a cancellation too; Dispose's cancellation is told apart below.
            catch (Exception error) when (error is HttpRequestException || error is JsonException ||
                                       error is OperationCanceledException)
            {
                latest = null;
            }
            finally
            {
                busy = false;
            }
            if (disposed)
            {
                return; // closed while checking: the UI is gone
            }
            checkedOnce = true;
            check.IsEnabled = true;
            if (latest is null)
            {
                if (this.manual)
                {
                    SetStatus("检查更新失败，请稍后再试");
                }
                return;
            }
            site.Visibility = newer ? Visibility.Visible : Visibility.Collapsed;
            if (newer)
            {
                SetStatus("发现新版本 " + latest);
            }
            else if (this.manual)
            {
                SetStatus("已是最新版本");
            }
            AvailabilityChanged?.Invoke(newer);
        }
    }
}
