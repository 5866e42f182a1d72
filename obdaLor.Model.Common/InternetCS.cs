namespace obdaLor.Model.Common
{
    /// <summary>
    /// Whether this machine can reach the internet services.
    /// </summary>
    public static class InternetCS
    {
        /// <summary>
        /// A network is up and the content site's name resolves.
        /// </summary>
        public static bool IsConnectedToInternet()
        {
            return Helpers.IsNetworkAvailable && Helpers.CanConnectToRalbevikDotCom;
        }
    }
}
