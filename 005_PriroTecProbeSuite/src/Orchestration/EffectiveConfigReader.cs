using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriroTec.LmStudio;

namespace PriroTec.ProbeSuite.Orchestration;

/// <summary>
/// Yuklu model instance'inin efektif config'ini okur. Instance kimligiyle eslesen (kimlik yoksa tek yuklu)
/// instance'in efektif config'i doner; eslesme yoksa yukleme config'ine, o da yoksa bos sozluge dusulur.
/// Okuma hatasinda uyari eklenir ve bos sozluk doner.
/// </summary>
public static class EffectiveConfigReader
{
    public static async Task<IReadOnlyDictionary<string, string>> ReadAsync(
        IModelLifecycle lifecycle,
        string? instanceId,
        IReadOnlyDictionary<string, string>? loadFallback,
        List<string> warnings,
        CancellationToken ct = default)
    {
        try
        {
            var loaded = await lifecycle.ListLoadedAsync(ct).ConfigureAwait(false);
            var match = !string.IsNullOrEmpty(instanceId)
                ? loaded.FirstOrDefault(i => string.Equals(i.Id, instanceId, StringComparison.OrdinalIgnoreCase))
                : loaded.Count == 1 ? loaded[0] : null;

            if (match is null)
            {
                if (loaded.Count > 1)
                    warnings.Add($"{loaded.Count} yuklu instance -- efektif config belirsiz, disk config tek kaynak");
                else if (loadFallback is null || loadFallback.Count == 0)
                    warnings.Add("efektif config okunamadi: yuklu instance eslesmedi -- disk config tek kaynak");
            }

            return match?.EffectiveConfig ?? loadFallback ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            warnings.Add($"efektif config okunamadi ({ex.Message}) -- disk config tek kaynak");
            return new Dictionary<string, string>();
        }
    }
}
