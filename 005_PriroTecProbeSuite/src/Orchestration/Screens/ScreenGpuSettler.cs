using PriroTec.LmStudio.Lifecycle;

namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Ekran başlamadan önce GPU'nun boşalmasını bekler. Yüklü modeller varsa tahliye
/// edilir ve yeniden yoklanır. Yüklü model listesi okunamazsa ya da GPU denemeler
/// boyunca boşalmazsa ekran başlamaz ve bunu bildiren bir not döner.
/// </summary>
public static class ScreenGpuSettler {
    public const int DefaultAttempts = 20;

    public static async Task<CodedNote?> SettleAsync (
        IModelLifecycle lifecycle,
        ScreenSettleDelays? delays = null,
        int attempts = DefaultAttempts, // yoklama sayısı
        CancellationToken ct = default) {
        var wait = delays ?? ScreenSettleDelays.Default;
        for (var attempt = 0; attempt < attempts; attempt++) {
            IReadOnlyList<LmStudio.LmStudioLoadedInstance> loaded;
            try {
                loaded = await lifecycle.ListLoadedAsync(ct);
            } catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return ProbeBlockNotes.GpuUnread(Clip(ex.Message)); }
            if (loaded.Count == 0) {
                await Task.Delay(wait.Grace, ct);
                return null;
            }
            try { await lifecycle.UnloadAllAsync(ct); } catch (OperationCanceledException) { throw; } catch {
                // Tahliye hatası yutulur; boşluk bir sonraki denemede
                // (loaded.Count == 0) kanıtlanır, olmazsa GPU meşgul bildirilir.
            }
            await Task.Delay(wait.BetweenAttempts, ct);
        }
        return ProbeBlockNotes.GpuBusy(attempts);
    }

    private static string Clip (string value) => value.Length > 160 ? value[..160] : value;
}
