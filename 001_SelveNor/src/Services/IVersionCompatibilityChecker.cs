namespace SelveNor.Services
{
    /// <summary>
    /// Описывает сервис по нахождению Email клиентов и проверки их совместимости с плагином SelveNor.
    /// </summary>
    public interface IVersionCompatibilityChecker
    {
        /// <summary>
        /// Checks host email plugin associated with SelveNor.
        /// </summary>
        /// <param name="source">environment informdation instance suppoes ised for internal error logging.</param>
        /// <param name="versionInformation">service version that are notified by open source request</param>
        /// <param name="appModule">Application type that requested plugin environmnet</param>
        bool IsCompatible(IEnvironmentInformation source, string versionInformation, AppModule appModule);
    }
}
