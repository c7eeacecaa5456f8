// The line format between this SDK stand-in and the stand-in voice server (stubs/Server), which
// compiles against this file too. One message a line: a verb and its fields, separated by tabs,
// each field escaped so that it holds no tab or line break.
//   client -> server: login cmd nickname username password | join cmd channelId
//                     status cmd mode message | nick cmd nickname | voice 0/1
//                     text cmd type toUserId message more
//   server -> client: ok cmd | error cmd message | me userId | channel new/update/remove <channel>
//                     user loggedin/loggedout/update/joined/left/state <user>
//                     text type fromUserId fromUsername toUserId message more
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("StandInServer")]

namespace BearWare
{
    internal static class Wire
    {
        // A field that is itself an object[] (ChannelFields, UserFields) stands for its items.
        public static string Line(params object[] fields)
        {
            return string.Join("\t", fields.SelectMany(field => field as object[] ?? new[] { field })
                .Select(field => Uri.EscapeDataString(Convert.ToString(field, CultureInfo.InvariantCulture) ?? string.Empty)));
        }

        public static string[] Fields(string line)
        {
            return line.Split('\t').Select(Uri.UnescapeDataString).ToArray();
        }

        public static object[] ChannelFields(Channel channel)
        {
            return new object[] { channel.nChannelID, channel.nParentID, channel.szName, channel.szTopic };
        }

        public static Channel ToChannel(string[] fields, int at)
        {
            return new Channel { nChannelID = int.Parse(fields[at]), nParentID = int.Parse(fields[at + 1]),
                szName = fields[at + 2], szTopic = fields[at + 3] };
        }

        public static object[] UserFields(User user)
        {
            return new object[] { user.nUserID, user.szUsername, user.szNickname, user.nStatusMode, user.szStatusMsg,
                (int)user.uUserType, (int)user.uUserState, user.nChannelID };
        }

        public static User ToUser(string[] fields, int at)
        {
            return new User { nUserID = int.Parse(fields[at]), szUsername = fields[at + 1], szNickname = fields[at + 2],
                nStatusMode = int.Parse(fields[at + 3]), szStatusMsg = fields[at + 4], uUserType = (UserType)int.Parse(fields[at + 5]),
                uUserState = (UserState)int.Parse(fields[at + 6]), nChannelID = int.Parse(fields[at + 7]) };
        }

        public static void Send(TextWriter writer, params object[] fields)
        {
            writer.Write(Line(fields) + "\n");
            writer.Flush();
        }
    }
}
