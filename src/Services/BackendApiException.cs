using System;
using System.Net;

namespace Cyvitec.Windows.Services {
    /// <summary>
    /// A backend failure whose Message is ready to show to the user, with the HTTP status that
    /// came with it.
    /// </summary>
    public sealed class BackendApiException : Exception {
        public BackendApiException(string message, HttpStatusCode statusCode) : base(message) {
            this.StatusCode = statusCode;
        }
        public HttpStatusCode StatusCode { get; }
    }
}
