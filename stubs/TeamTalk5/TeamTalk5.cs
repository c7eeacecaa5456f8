namespace BearWare
{
    public class TeamTalk5 { }
}
