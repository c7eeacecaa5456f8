using System;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows.Services {
    /// <summary>
    /// Google accepted the account, but the backend needs profile data first; Response carries what
    /// RegistrationWindow needs to complete it.
    /// </summary>
    public sealed class GoogleProfileRequiredException : Exception {
        public GoogleProfileRequiredException(LoginResponse response) : base("Profil akun Google perlu dilengkapi.") {
            this.Response = response;
        }
        public LoginResponse Response { get; }
    }
}
