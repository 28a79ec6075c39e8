namespace EvvoNia.Crestron.Licensing
{
    /// <summary>What the licence server answered: the HTTP status and the body text.</summary>
    public sealed class LicenseHttpResponse
    {
        public LicenseHttpResponse(int statusCode, string body)
        {
            StatusCode = statusCode;
            Body = body ?? string.Empty;
        }

        public int StatusCode { get; private set; }
        public string Body { get; private set; }
    }
}
