using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace PriroTec.Conductor.Hosting;

/// <summary>
/// Derlenmiş webui'yi ana servis yüzeyine bağlar: gezinme isteklerini <c>/index.html</c>'e
/// yönlendirir (SPA fallback), <c>/assets</c> altındaki parmak izli dosyaları uzun ömürlü
/// (immutable), geri kalan her şeyi no-cache olarak sunar.
/// </summary>
public static class ConductorDashboard
{
    /// <summary>API yollarının öneki.</summary>
    public const string ApiPrefix = "/conductor";

    private const string IndexPath = "/index.html";

    /// <summary>Vite'ın parmak izli dosyalarının öneki.</summary>
    private const string HashedAssetsPrefix = "/assets/";

    /// <summary>Derlenmiş webui yoksa hiçbir şey bağlamaz.</summary>
    public static WebApplication UseConductorDashboard(this WebApplication app)
    {
        if (!IsBuilt(app.Environment))
        {
            return app;
        }

        IFileProvider webRoot = app.Environment.WebRootFileProvider;
        app.Use((ctx, next) =>
        {
            // SPA yönlendirmesi statik dosya sunumundan ÖNCE yapılır: istemci tarafı bir yol
            // (/projects/...) normalde 404 verirdi, bu yüzden tarayıcı gezinmesi index.html'e çevrilir.
            if (IsDashboardNavigation(ctx.Request, webRoot))
            {
                ctx.Request.Path = IndexPath;
                ctx.SetEndpoint(null);
                ctx.Request.RouteValues.Clear();
            }

            return next(ctx);
        });

        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = file => file.Context.Response.Headers.CacheControl = CacheControlFor(file.Context.Request.Path)
        });
        return app;
    }

    /// <summary><c>/assets</c> altındaki parmak izli dosyalar uzun ömürlü, diğer her şey no-cache.</summary>
    internal static string CacheControlFor(PathString path)
        => path.StartsWithSegments(HashedAssetsPrefix.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            ? "public, max-age=31536000, immutable"
            : "no-cache";

    public static bool IsBuilt(IWebHostEnvironment environment) =>
        environment.WebRootFileProvider.GetFileInfo(IndexPath).Exists;

    /// <summary>Dinlenen adreslerden tarayıcının açacağı yerel adres; önce http bağlamı
    /// seçilir, joker host'lar <c>localhost</c>'a çevrilir.</summary>
    public static Uri? LocalBrowseUri(IEnumerable<string> listenAddresses)
    {
        var bindings = listenAddresses.Select(BindingAddress.Parse).ToList();
        var binding = bindings.FirstOrDefault(a => a.Scheme == Uri.UriSchemeHttp)
            ?? bindings.FirstOrDefault();
        if (binding is null)
        {
            return null;
        }

        var host = binding.Host is "*" or "+" or "0.0.0.0" or "[::]" or "::" ? "localhost" : binding.Host;
        return new UriBuilder(binding.Scheme, host, binding.Port).Uri;
    }

    /// <summary>Alt yolsuz bir GET tarayıcı gezinmesi (<c>Sec-Fetch-Mode: navigate</c>) ve yol
    /// fiziksel bir dosya değilse doğrudur.</summary>
    internal static bool IsDashboardNavigation(HttpRequest request, IFileProvider webRoot) =>
        HttpMethods.IsGet(request.Method)
            && !request.PathBase.HasValue
            && string.Equals(request.Headers["Sec-Fetch-Mode"].ToString(), "navigate", StringComparison.OrdinalIgnoreCase)
            && !webRoot.GetFileInfo(request.Path.Value ?? "/").Exists;
}
