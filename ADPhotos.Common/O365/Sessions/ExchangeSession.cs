using System.Net.Http;

namespace ADPhotos.Common.O365.Sessions
{
    /// <summary>
    /// Holds the open connection to a service: opened on first use, closed by CloseExchangeSession.
    /// </summary>
    public class ExchangeSession
    {
        private HttpClient _client;

        public static ExchangeSession Instance { get; } = new ExchangeSession();

        public HttpClient Client => _client ?? (_client = new HttpClient());

        public void CloseExchangeSession()
        {
            _client?.Dispose();
            _client = null;
        }
    }

    public class O365Session : ExchangeSession
    {
        public new static O365Session Instance { get; } = new O365Session();
    }
}
