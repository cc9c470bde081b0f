using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SelveNor.Fta;

/// <summary>
/// HttpClient cache, explicitly created to be not thread safe (we don't know, what else might have been registered to httpClient threads or its Multipart content are not thread safe as well).
/// So we can't use singleton and this class will also help out with the authentication serivce to be instance based
/// </summary>
internal class HttpClientCache : IDisposable
{
    private IApplicationInfo applicationInfo;
    private HttpClient cachedHttpClient;
    private static HttpClientCache instance;
    private string _apiKey;

    [DependencyInjection]
    public IApplicationInfo ApplicationInfo
    {
        // Without injection a default is created once and kept.
        get => applicationInfo ??= new ExecutingAssemblyApplicationInfo();
        set => applicationInfo = value;
    }

    private HttpClient CreateHttpClientInternal()
    {
        return RedirectWithAuthenticationHandler.CreateHttpClient().ExecuteInitialize(InitializeHttpClient);
    }

    public static HttpClientCache Instance
    {
        get => instance ??= new HttpClientCache();
        set => instance = value;
    }

    /// <summary>
    /// Built on first access, then reused until Dispose.
    /// </summary>
    public HttpClient HttpClient => cachedHttpClient ??= CreateHttpClientInternal();

    private void InitializeHttpClient(HttpClient httpClient)
    {
        SetAuthenticationHeader(httpClient);
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        httpClient.DefaultRequestHeaders.Connection.Clear();
        var applicationInfo = ApplicationInfo;
        httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(applicationInfo.AppName, applicationInfo.AppVersion));
        httpClient.DefaultRequestHeaders.ConnectionClose = null;
    }

    private void SetAuthenticationHeader(HttpClient client)
    {
        // The API key is the Basic user name and a fixed "x" the password; a null key concatenates
        // as empty, giving ":x".
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(_apiKey + ":x")));
    }

    public string ApiKey
    {
        get => _apiKey;
        set
        {
            _apiKey = value;
            // Before the client exists, InitializeHttpClient reads _apiKey when it is first built,
            // so the key may be set before or after.
            if (cachedHttpClient != null)
            {
                SetAuthenticationHeader(cachedHttpClient);
            }
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool isDisposing)
    {
        if (isDisposing)
        {
            cachedHttpClient?.Dispose();
            // Clearing the field lets the next HttpClient access build a fresh client instead of
            // returning the disposed one.
            cachedHttpClient = null;
        }
    }
}
