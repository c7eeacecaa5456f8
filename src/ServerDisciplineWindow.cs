using Cyvitec.Windows.Models;

namespace Cyvitec.Windows
{
    public sealed partial class ServerDisciplineWindow
    {
        public ServerDisciplineWindow(ManagementSession session, UserModel user, bool ban)
            : base((ban ? "BAN USER · " : "KELUARKAN DARI SERVER · ") + user.DisplayName, session)
        {
            // The seconds array runs parallel to the labels; 0 seconds is sent as a permanent ban.
            var labels = ban
                ? new[] { "1 hari", "3 hari", "7 hari", "30 hari", "Permanen" }
                : new[] { "5 menit", "15 menit", "1 jam", "6 jam", "1 hari" };
            var seconds = ban
                ? new[] { 86400, 259200, 604800, 2592000, 0 }
                : new[] { 300, 900, 3600, 21600, 86400 };
            Label("@" + user.Username);
            var duration = Choice("Durasi", labels, labels[0]);
            var reason = ban ? TextField("Alasan BAN", "", 240, true) : null;
            ActionButton(ban ? "BAN USER" : "KELUARKAN DARI SERVER", () => Perform(ban, user, duration, seconds, reason));
        }
    }
}
